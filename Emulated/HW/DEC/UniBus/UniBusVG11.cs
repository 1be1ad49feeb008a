/*
 * Models a VG11 display as a UniBus device with three word registers, placed by default at
 * VG11_ADDRESS with a length of six. Reads and writes map the bus address to a register and log
 * the access when Information logging is on. They also call GenerateTrap(4, 16, address) and then
 * use the base-class register store.
 */
using System;
using Emulated.Lib;

namespace Emulated.HW.DEC.UniBus
{
    public class UniBusVG11 : UniBusDeviceBase
    {
        internal enum Register {
            FIRST=0,
            SECOND=1,         
            THIRD=2
        };
        private const int VG11_ADDRESS = 0x3FEFC0;
        public UniBusVG11(uint start_address = VG11_ADDRESS, uint length = 6, string name = "VG11 Display") : base(start_address, length, name, 0)
        {
            InterruptVector = 0xFFFF; // VG11
            InterruptPriority = 5; 
        }

        /// <summary>
        /// Reset leaves register contents as they are, unlike UniBusVT11, which clears them.
        /// </summary>
        public override void Reset()
        {
        }

        public override uint ReadW(uint address)
        {
            Register register = (Register)MapAddressToRegister(address);
            // In a read, the trap call comes before logging. In WriteW it comes after logging but
            // before the register write.
            GenerateTrap(4, 16, address);
            if (Lib.Logger.IsLogEnabled(Lib.Logger.LogLevel.Information))
            {
                Lib.Logger.Log($"{MemoryName}: Read from {register}", Lib.Logger.LogLevel.Information);
            }
            // The returned value is whatever the base class holds for that register index.
            return ReadRegisterW((uint)register);
        }



        public override bool WriteW(uint address, UInt16 value)
        {

            Register register = (Register)MapAddressToRegister(address);
            if (Lib.Logger.IsLogEnabled(Lib.Logger.LogLevel.Information))
            {
                Lib.Logger.Log($"{MemoryName}: Write to {register} value {Lib.Numeric.Num2Str(value)}", Lib.Logger.LogLevel.Information);
            }
            GenerateTrap(4, 16, address);
            return(WriteRegisterW((uint)register, value));
        }


    }
}
