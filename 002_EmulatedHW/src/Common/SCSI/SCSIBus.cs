using Emulated.Lib;

namespace Emulated.HW.Common.SCSI
{
    /// <summary>
    /// Shared bus model: each attached device keeps its own data byte and control lines, and the
    /// bus value is the OR of all of them, so a line reads as asserted while any device drives it.
    /// </summary>
    public class SCSIBus
    {
        // SCSI device
        private const int MAX_DEVICES = 16;
        /// <summary>
        /// Slots are filled in order and never freed, so the reference id returned by AddDevice is
        /// the array index and stays valid.
        /// </summary>
        private deviceData[] devices = new deviceData[MAX_DEVICES];
        private int devCnt = 0;
        // SCSI bus contents
        private byte data = 0;
        private SCSIControl ctrl = 0;
        private string[] phase =
        {
            "dout", "din ", "cmd ", "stat", "4   ", "5   ", "mout", "min "
        };

        /// <summary>
        /// Only slots below devCnt are clocked; a slot whose device reference is null is skipped.
        /// </summary>
        public void Clock()
        {
            for (int i = 0; i < devCnt; i++)
            {
                if (devices[i].dev != null)
                {
                    devices[i].dev.Clock();
                }
            }
        }

        // add SCSI device
        public int AddDevice(SCSIDevice dev)
        {
            // Returns -1 once 16 devices are attached; callers must check it, since the write and
            // wait calls ignore out-of-range ids.
            if (devCnt < MAX_DEVICES)
            {
                int refid = devCnt;
                deviceData d = new deviceData();
                d.dev = dev;
                // A new device starts with S_PHASE_DATA_OUT as its control value, so it adds that
                // value into the combined lines.
                d.ctrl = SCSIControl.S_PHASE_DATA_OUT;
                d.data = 0;
                devices[devCnt] = d;
                devCnt++;
                return refid;
            }
            return -1;
        }

        // get control lines from SCSI bus
        internal uint ControlRead()
        {
            return (uint)ctrl;
        }

        // wait for control lines (blocking)
        internal void ControlWait(int scsi_refid, SCSIControl lines, SCSIControl mask)
        {
            if (scsi_refid >= 0 && scsi_refid < MAX_DEVICES)
            {
                deviceData d = devices[scsi_refid];
                if (d != null)
                {
                    SCSIControl old = d.wait_ctrl;
                    // Only the bits in mask are replaced. For example, old 0b1100, lines 0b0011
                    // and mask 0b0110 give 0b1010.
                    d.wait_ctrl = ((old & (~mask)) | (lines & mask));
                }
            }
        }

        // write control lines over SCSI bus
        internal void ControlWrite(int scsi_refid, SCSIControl lines, SCSIControl mask)
        {
            if (scsi_refid >= 0 && scsi_refid < MAX_DEVICES)
            {
                deviceData d = devices[scsi_refid];
                if (d != null)
                {
                    SCSIControl old = d.ctrl;
                    // Same masked merge as the wait bits, applied to the lines this device drives.
                    d.ctrl = ((old & (~mask)) | (lines & mask));
                }
                // Rebuilding the lines here also notifies other devices whose wait bits cover a
                // changed line.
                regen_ctrl(scsi_refid);
            }
        }

        // get data from SCSI bus
        internal byte DataRead()
        {
            return data;
        }

        // write data to SCSI bus
        internal void DataWrite(int scsi_refid, byte data)
        {
            if (scsi_refid >= 0 && scsi_refid < MAX_DEVICES)
            {
                deviceData d = devices[scsi_refid];
                if (d != null)
                {
                    d.data = data;
                    // The data byte is rebuilt from every device, so a stale nonzero byte from one
                    // device stays ORed in until that device writes 0.
                    regen_data();
                }
            }
        }

        // regenerate data (integrate all devices)
        internal void regen_data()
        {
            data = 0;
            for (int i = 0; i < devCnt; i++)
            {
                data |= devices[i].data;
            }
        }

        // regenerate control lines (integrate all devices)
        internal void regen_ctrl(int refid)
        {
            SCSIControl old = ctrl;
            // Starts from S_PHASE_DATA_OUT rather than 0, so that value is always part of the
            // result before the device values are ORed in.
            ctrl = SCSIControl.S_PHASE_DATA_OUT;
            for (int i = 0; i < devCnt; i++)
            {
                ctrl |= devices[i].ctrl;
            }
            // The low 3 bits of the control value index the 8-entry phase name table; the single
            // letters show which lines are asserted.
            string ctnames = $"ctrl {(((ctrl & SCSIControl.S_RST) > 0)?'R':'.')}{(((ctrl & SCSIControl.S_ATN) > 0) ? 'A' : '.')}{(((ctrl & SCSIControl.S_ACK) > 0) ? 'K' : '.')}{(((ctrl & SCSIControl.S_REQ) > 0) ? 'Q' : '.')}{(((ctrl & SCSIControl.S_SEL) > 0) ? 'S' : '.')}{(((ctrl & SCSIControl.S_BSY) > 0) ? 'B' : '.')}{(((ctrl & SCSIControl.S_MSG) > 0) ? 'M' : '.')}{(((ctrl & SCSIControl.S_CTL) > 0) ? 'C' : '.')}{(((ctrl & SCSIControl.S_INP) > 0) ? 'I' : '.')} Phase[{phase[(uint)ctrl & 7]}] Data[0x{data:X4}]" ;
            Log(ctnames);
            for (int i = 0; i < devCnt; i++)
            {
                if ((devices[i]!=null) && (devices[i].ctrl != 0))
                {
                    Log($"device {i} = {(((devices[i].ctrl & SCSIControl.S_RST) > 0) ? 'R' : '.')}{(((devices[i].ctrl & SCSIControl.S_ATN) > 0) ? 'A' : '.')}{(((devices[i].ctrl & SCSIControl.S_ACK) > 0) ? 'K' : '.')}{(((devices[i].ctrl & SCSIControl.S_REQ) > 0) ? 'Q' : '.')}{(((devices[i].ctrl & SCSIControl.S_SEL) > 0) ? 'S' : '.')}{(((devices[i].ctrl & SCSIControl.S_BSY) > 0) ? 'B' : '.')}{(((devices[i].ctrl & SCSIControl.S_MSG) > 0) ? 'M' : '.')}{(((devices[i].ctrl & SCSIControl.S_CTL) > 0) ? 'C' : '.')}{(((devices[i].ctrl & SCSIControl.S_INP) > 0) ? 'I' : '.')}");
                }
            }
            // The XOR keeps only the lines that changed. For example, old 0x05 and new 0x07 give
            // 0x02, so only devices waiting on that bit are notified.
            uint xor = (uint)old ^ (uint)ctrl;
            if (xor != 0)
            {
                for (int i = 0; i < devCnt; i++)
                {
                    // The device whose write caused the change is not notified about its own
                    // lines.
                    if (i != refid)
                    {
                        if ((devices[i].wait_ctrl & (SCSIControl)xor) != 0)
                        {
                            devices[i].dev.scsi_ctrl_changed();
                        }
                    }
                }
            }
        }

        public void Log(string message)
        {
            Logger.Log("scsi_bus: " + message, Logger.LogLevel.Info);
        }
    }

    /// <summary>
    /// Base class for bus devices. Until ConnectToBus runs, the bus is null and both ids are -1.
    /// </summary>
    public abstract class SCSIDevice
    {
        internal int scsi_refid;
        internal int scsi_id;
        internal SCSIBus scsi_bus;

        public abstract void DeviceStart();
        public abstract void DeviceReset();

        public abstract void scsi_ctrl_changed();

        protected SCSIDevice()
        {
            scsi_bus = null;
            scsi_refid = -1;
            scsi_id = -1;
        }

        public void ConnectToBus(SCSIBus bus, int refid, int default_scsi_id)
        {
            scsi_bus = bus;
            scsi_refid = refid;
            scsi_id = default_scsi_id;
        }

        internal virtual void Clock()
        {
        }

        public void Log(string message)
        {
            Logger.Log($"         => {device_name}: {message}", Logger.LogLevel.Info);
        }

        public string device_name = "SCSI";

    }

    public class HDDRegisters
    {
        public int refid = -1;
        public int scsi_id = -1;

        public int scsi_ctrl = 0;

        public void DeviceReset()
        {
            scsi_ctrl = 0;
        }
    }
    public class SCSIHDD : SCSIDevice
    {
        private HDDRegisters regs;

        /// <summary>
        /// Registers with the bus first so the reference id is known before ConnectToBus and the
        /// reset write lines under it.
        /// </summary>
        public SCSIHDD(SCSIBus bus, int default_scsi_id)
        {
            device_name = $"SCSI-HDD [{default_scsi_id}]";
            regs = new HDDRegisters();
            regs.scsi_id = default_scsi_id;
            // If the bus is full this stores -1, and later bus calls for this device are ignored.
            regs.refid = bus.AddDevice(this);
            ConnectToBus(bus, regs.refid, default_scsi_id);
            DeviceReset();
        }

        public override void DeviceReset()
        {
            regs.DeviceReset();
            // Clears this device's data and control contribution, then waits on every line so any
            // change to the bus triggers scsi_ctrl_changed.
            this.scsi_bus?.DataWrite(scsi_refid, 0);
            this.scsi_bus?.ControlWrite(scsi_refid, SCSIControl.S_PHASE_DATA_OUT, SCSIControl.S_ALL);
            regs.scsi_ctrl = 0;
            this.scsi_bus?.ControlWait(scsi_refid, SCSIControl.S_ALL, SCSIControl.S_ALL);
        }

        public override void DeviceStart()
        {
            Log("Device start"); 
        }

        public override void scsi_ctrl_changed()
        {
            uint lines = scsi_bus.ControlRead();
            Log($"SCSI control changed: 0x{lines:X4}");
        }

        internal override void Clock()
        {
        }
    }
}
