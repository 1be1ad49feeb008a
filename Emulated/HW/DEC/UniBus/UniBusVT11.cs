/*
 * Models a VT11 graphic display processor as a UniBus device with registers dpc, dsr, lightPenY
 * and lightPenX, by default eight units long from VT11_ADDRESS. Accesses follow the same path as
 * UniBusVG11: map the address to a register, log when Information is enabled, call GenerateTrap(4,
 * 16, address), then read or write through the base class.
 */
using System;

using Emulated.Lib;

namespace Emulated.HW.DEC.UniBus
{
    public class UniBusVT11 : UniBusDeviceBase
    {
        enum Register
        {
            dpc = 0,
            dsr = 1,
            lightPenY = 2,
            lightPenX = 3
        };

        private const int VT11_ADDRESS = 0x3FF400;
        public UniBusVT11(uint start_address = VT11_ADDRESS, uint length = 8, string name = "VT11 Graphic Display Processor") : base(start_address, length, name, 7)
        {
            InterruptPriority = 5;
            InterruptVector = 0x2000;       
            // Calling Reset here makes a new device start with cleared registers, the same state a
            // later Reset restores.
            Reset();   
        }

        public override uint ReadW(uint address)
        {
            Register register = (Register)MapAddressToRegister(address);
            GenerateTrap(4, 16, address);
            if (Lib.Logger.IsLogEnabled(Lib.Logger.LogLevel.Information))
            {
                Lib.Logger.Log($"{MemoryName}: Read from {register}", Lib.Logger.LogLevel.Information);
            }
            return ReadRegisterW((uint)register);
        }



        /// <summary>
        /// Returns the base WriteRegisterW result. The trap call runs after logging and before the
        /// write.
        /// </summary>
        public override bool WriteW(UInt32 address, UInt16 value)
        {

            Register register = (Register)MapAddressToRegister(address);
            if (Lib.Logger.IsLogEnabled(Lib.Logger.LogLevel.Information))
            {
                Lib.Logger.Log($"{MemoryName}: Write to {register} value {Lib.Numeric.Num2Str(value)}", Lib.Logger.LogLevel.Information);
            }
            GenerateTrap(4, 16, address);
            return(WriteRegisterW((uint)register, value));
        }

        /// <summary>
        /// Clears the registers through the base class. The interrupt priority and vector set in
        /// the constructor are not changed here.
        /// </summary>
        public override void Reset()
        {
            ClearRegisters();
        }
    }
}
