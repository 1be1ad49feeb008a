using Emulated.HW.Common.CPU;
using Emulated.HW.Common.IO;
using Emulated.HW.Common.Memory;
using Emulated.HW.Common.SCSI;
using Emulated.HW.Memory;
using Emulated.HW.NCR.SCSI.NCR5380;
using Emulated.HW.Zilog.CPU.Z80;
using Emulated.Lib;
using EmulatedMachines.Machine;

namespace Emulated.Machines.ND.ND100
{
    /// <summary>
    /// The ND 3201 SCSI controller: a Z80 on 64 KB with its firmware at 0x0000 and an NCR 5380 on
    /// I/O ports 0-7 (register n at port n), driving a SCSI bus with a disk (SCSIHDD, id 0) whose
    /// image comes from "Attach".
    /// </summary>
    public class ND3201Machine : MachineBase
    {
        /// <summary>
        /// Blank placeholder: the ND 3201 firmware is not in the repository.
        /// </summary>
        private static readonly byte[] firmware = new byte[0x2000];

        private GenericMachineMemory mem;
        private SCSIBus scsiBus = new SCSIBus();
        private NCR5380SCSI ncr;
        private SCSIHDD hdd;

        public ND3201Machine(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            mem = new GenericMachineMemory(0x10000);
            mem.LoadRom(MemoryType.ROM, firmware);
            WindowTitle = "ND 3201 SCSI Controller";
            cpu = new CpuZ80(mem);
            ncr = new NCR5380SCSI(scsiBus);
            hdd = new SCSIHDD(scsiBus, 0);
            ncr.DeviceReset();

            cpu.OnClockOut += Cpu_OnClockOut;
            cpu.IOPort.OnIOReadEvent += IOPort_OnIOReadEvent;
            cpu.IOPort.OnIOWriteEvent += IOPort_OnIOWriteEvent;

            ScreenWidth = 200;
            ScreenHeight = 200;
            xFactor = 2;
            yFactor = 2;
        }

        private void Cpu_OnClockOut(bool obj)
        {
            ncr.Clock();
        }

        private void IOPort_OnIOReadEvent(object sender, IOEventArgs e)
        {
            if ((e.IOPort & 0xF8) == 0)
            {
                e.IOValue = ncr.ReadRegister((byte)(e.IOPort & 7));
                e.handled = true;
            }
        }

        private void IOPort_OnIOWriteEvent(object sender, IOEventArgs e)
        {
            if ((e.IOPort & 0xF8) == 0)
                ncr.WriteRegister((byte)(e.IOPort & 7), (byte)e.IOValue);
        }

        public override void Reset()
        {
            mem.Reset();
            mem.LoadRom(MemoryType.ROM, firmware);
            ncr.DeviceReset();
            hdd.DeviceReset();
            ((CpuZ80)cpu).Reset();
        }

        /// <summary>
        /// A HALT stops the run with PC on it; running again starts afresh from the given address.
        /// </summary>
        public override uint Run(uint address, int count = 0, bool returnOnVSync = false, bool reserved = false, int reservedValue = -1, bool isStepping = false)
        {
            ((CpuZ80)cpu).regs.IsHalted = false;
            return base.Run(address, count, returnOnVSync, reserved, reservedValue, isStepping);
        }

        /// <summary>
        /// Any device name attaches the image to the disk; a relative name is looked for in the
        /// working folder.
        /// </summary>
        public override void AttachDeviceFile(string device, string fileName)
        {
            IODevice image = new IODevice(Endian.BigEndian);
            if (image.AttachFile(fileName, cache: true, readOnly: false))
                hdd.Image = image;
            else
                Logger.Dbg($"Attach of '{fileName}' failed", Logger.LogLevel.Error);
        }
    }
}
