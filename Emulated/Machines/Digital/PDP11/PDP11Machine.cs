using Emulated.HW.DEC.CPU.PDP11;
using Emulated.HW.DEC.UniBus;
using Emulated.HW.Memory;
using Emulated.Lib;
using Emulated.MachineConfigurations;
using Emulated.MachineConfigurations.Elements;
using EmulatedMachines.Machine;
using SDL2;

namespace Emulated.Machines.Digital.PDP11
{
    /// <summary>
    /// A PDP-11 (CpuPDP11) on the UNIBUS devices that the chosen config of machine "PDP11" in
    /// MachineConfig.json lists. The DL11 at the console address prints to the program's console
    /// and takes its keys. With no config ID the first config is used.
    /// </summary>
    public class PDP11Machine : MachineBase
    {
        private const string MachineID = "PDP11";
        private const uint BootStart = 0x400; // 002000 octal

        private PDP11Memory mem;
        private CpuPDP11 pdp;
        private UniBusDL11 console;
        private InterruptInfo ii = new InterruptInfo();
        private string bootDevice = "";

        public PDP11Machine(MachineEnvironment env, string configID) : base(env, configID)
        {
            MachineConfig config = GetMachineConfig(configID);

            CpuType cpuType = CpuType.PDP_1170;
            if (!string.IsNullOrEmpty(config?.CPU) && !Enum.TryParse("PDP_" + config.CPU, out cpuType))
                cpuType = CpuType.PDP_1170;
            uint size = config != null && config.Memory > 0 ? (uint)config.Memory * 1024 : RegistersMMU.MAX_MEMORY;

            mem = new PDP11Memory(size);
            pdp = new CpuPDP11(mem, cpuType);
            mem.cpu = pdp;
            cpu = pdp;
            WindowTitle = "DEC PDP-11 Emulator" + (config != null ? " - " + config.ID : "");

            ScreenWidth = 200;
            ScreenHeight = 200;
            xFactor = 2;
            yFactor = 2;

            if (config?.Devices != null)
            {
                foreach (MachineDevices md in config.Devices)
                {
                    UniBusDeviceBase d = CreateDevice(md);
                    if (d == null)
                    {
                        Logger.Dbg("Unknown device '" + md.DeviceID + "' in config " + config.ID);
                        continue;
                    }
                    AddDevice(d, md.DeviceID);
                    if (!string.IsNullOrEmpty(md.MountFile))
                        AttachDeviceFile(DeviceName(md.DeviceID) + md.MountUnit, md.MountFile);
                    if (md.BOOT != 0)
                        bootDevice = DeviceName(md.DeviceID) + md.MountUnit;
                }
            }
            else
            {
                AddDevice(new UniBusDL11(UniBusDL11.TeleTypeBase), "DL11");
                AddDevice(new UniBusKW11L(), "KW11L");
            }

            pdp.OnResetUnibus += mem.Reset;
            pdp.OnClockOut += b => mem.Clock(ii);
            EnableConsoleKeyboard();
        }

        /// <summary>
        /// The config asked for, or (for "" or an unknown ID) the machine's first config; null
        /// when MachineConfig.json has no PDP11 machine.
        /// </summary>
        private static MachineConfig GetMachineConfig(string configID)
        {
            MachineInfo info = MachineConfigurator.instance?.GetMachine(MachineID);
            if (info == null)
                return null;
            MachineConfig config = info.GetConfig(configID);
            if (config == null && !string.IsNullOrEmpty(configID))
                Logger.Dbg("No config '" + configID + "' for " + MachineID + ", using the first one");
            return config ?? info.Configs.FirstOrDefault();
        }

        /// <summary>
        /// DeviceParam, when not 0, is the device's UNIBUS address; the DL11 defaults to the
        /// console address.
        /// </summary>
        private static UniBusDeviceBase CreateDevice(MachineDevices md)
        {
            uint a = (uint)md.DeviceParam;
            switch (md.DeviceID.ToUpper())
            {
                case "DL11": return new UniBusDL11(a != 0 ? a : UniBusDL11.TeleTypeBase);
                case "KW11L": return a != 0 ? new UniBusKW11L(a) : new UniBusKW11L();
                case "KW11P": return a != 0 ? new UniBusKW11P(a) : new UniBusKW11P();
                case "RK11": return a != 0 ? new UniBusRK11(a) : new UniBusRK11();
                case "RL11": return a != 0 ? new UniBusRL11(a) : new UniBusRL11();
                case "RP11": return a != 0 ? new UniBusRP11(a) : new UniBusRP11();
                case "TM11": return a != 0 ? new UniBusTM11(a) : new UniBusTM11();
                case "TU58": return a != 0 ? new UniBusTU58(a) : new UniBusTU58();
                case "PC11": return a != 0 ? new UniBusPC11(a) : new UniBusPC11();
                case "LP11": return a != 0 ? new UniBusLP11(a) : new UniBusLP11();
                case "DZ11": return a != 0 ? new UniBusDZ11(a) : new UniBusDZ11();
                case "DEUNA": return a != 0 ? new UniBusDEUNA(a) : new UniBusDEUNA();
                case "VG11": return a != 0 ? new UniBusVG11(a) : new UniBusVG11();
                case "VT11": return a != 0 ? new UniBusVT11(a) : new UniBusVT11();
                case "CPUMEM": return a != 0 ? new UniBusCpuMem(a) : new UniBusCpuMem();
                default: return null;
            }
        }

        private void AddDevice(UniBusDeviceBase d, string id)
        {
            d.OnInterrupt += pdp.Interrupt;
            d.OnTrap += (vector, error, address, source) =>
            {
                pdp.regs.CPUError |= error;
                pdp.Trap(vector, CpuTrapFlags.Flag.NONE, CpuPDP11.TrapReason.FAULT, address);
            };
            d.OnReadWordByVirtualAddress += (uint address, out int data) =>
                data = address + 1 < mem.Size ? mem.ReadMemory32W(address) : -1;
            d.OnWriteWordByVirtualAddress += (address, data) =>
            {
                if (address + 1 < mem.Size)
                    mem.WriteMemory32W(address, (ushort)data);
            };
            d.OnMapUniBus += (address, write) => pdp.mapUnibus(address);

            if (d is UniBusDL11 dl && dl.UniBusAddressBase == UniBusDL11.TeleTypeBase)
            {
                console = dl;
                dl.OnTextOutput += (unit, c) => Logger.DbgC(c);
            }
            if (d is UniBusLP11 lp)
                lp.OnLinePrint += c => Logger.DbgC(c);
            if (d is UniBusCpuMem cm)
                cm.AttachCPU(pdp);

            devices[DeviceName(id)] = d;
            mem.devices.Add(d);
        }

        /// <summary>
        /// Devices are named by the letters of their DeviceID (RK11 -> RK, TU58 -> TU); Attach and
        /// Boot take that name with the unit number, e.g. RK0.
        /// </summary>
        private Dictionary<string, UniBusDeviceBase> devices = new Dictionary<string, UniBusDeviceBase>(StringComparer.OrdinalIgnoreCase);

        private static string DeviceName(string id)
        {
            return new string(id.TakeWhile(char.IsLetter).ToArray()).ToUpper();
        }

        private UniBusDeviceBase FindDevice(string device, out byte unit)
        {
            string digits = new string(device.SkipWhile(char.IsLetter).ToArray());
            unit = 0;
            if (digits.Length > 0 && !byte.TryParse(digits, out unit))
                return null;
            devices.TryGetValue(DeviceName(device), out UniBusDeviceBase d);
            return d;
        }

        public override void AttachDeviceFile(string device, string fileName)
        {
            UniBusDeviceBase d = FindDevice(device, out byte unit);
            if (d == null)
            {
                base.AttachDeviceFile(device, fileName);
                return;
            }
            string path = File.Exists(fileName) ? fileName : Path.Combine(AppContext.BaseDirectory, fileName);
            if (d.AttachFile(unit, path, false))
                Logger.Dbg($"Attached '{fileName}' to {device.ToUpper()} ({d.MemoryName} unit {unit})");
            else
                Logger.Dbg($"Failed to attach '{fileName}' to {device.ToUpper()}");
        }

        /// <summary>
        /// Writes a bootstrap at 002000 that does what a boot ROM does: reads block 0 of the unit
        /// to address 0 and jumps there with the unit in R0. The RK11 is the device that has one.
        /// </summary>
        public override int LoadBootStrapperFromDevice(string device)
        {
            UniBusDeviceBase d = FindDevice(device, out byte unit);
            if (d == null)
                return base.LoadBootStrapperFromDevice(device);
            if (d is not UniBusRK11)
            {
                Logger.Dbg("No bootstrap for device '" + device + "'");
                return -1;
            }

            ushort rkda = (ushort)(0x3FFF0A & 0xFFFF); // 177412
            ushort[] boot =
            {
                0x15C0, unit,                   // MOV #unit, R0
                0x15C1, rkda,                   // MOV #RKDA, R1
                0x15C9, (ushort)(unit << 13),   // MOV #unit<<13, (R1)   drive, block 0
                0x0A21,                         // CLR -(R1)             RKBA = 0
                0x15E1, 0xFF00,                 // MOV #-256., -(R1)     RKWC: one block
                0x15E1, 0x0005,                 // MOV #5, -(R1)         RKCS: READ + GO
                0x8BC9,                         // TSTB (R1)             wait for RDY
                0x80FE,                         // BPL .-2
                0x0A07,                         // CLR PC
            };
            for (int i = 0; i < boot.Length; i++)
                mem.WriteMemory32W(BootStart + (uint)i * 2, boot[i]);
            Logger.Dbg($"Boot {device.ToUpper()}: bootstrap at {Numeric.Num2Str(BootStart, 4)}");
            return (int)BootStart;
        }

        public override void Reset()
        {
            base.Reset();
            mem.Reset();
        }

        /// <summary>
        /// A run from the debugger starts the CPU like the console's START switch, so a HALT
        /// before does not stop it at once; the window's frame loop only continues it.
        /// </summary>
        public override uint Run(uint address, int count = 0, bool returnOnVSync = false, bool reserved = false, int reservedValue = -1, bool isStepping = false)
        {
            if (!returnOnVSync)
                pdp.regs.ClearHalt();
            return base.Run(address, count, returnOnVSync, reserved, reservedValue, isStepping);
        }

        /// <summary>
        /// With a BOOT device in the config the machine starts by booting it.
        /// </summary>
        public override uint ResetRun(int cyclesPerFrame, int reservedValue)
        {
            if (string.IsNullOrEmpty(bootDevice))
                return base.ResetRun(cyclesPerFrame, reservedValue);
            Reset();
            int entry = LoadBootStrapperFromDevice(bootDevice);
            return Run(entry >= 0 ? (uint)entry : pdp.regs.PC, cyclesPerFrame > 0 ? cyclesPerFrame : 0, cyclesPerFrame > 0);
        }

        public override void AddKeyboardChar(char key)
        {
            console?.key_pressed(key, true);
        }

        public override void SDLKeyDown(SDL.SDL_Keysym key)
        {
            console?.key_pressed((int)key.sym, true);
        }

        public override void SDLKeyUp(SDL.SDL_Keysym key)
        {
            console?.key_pressed((int)key.sym, false);
        }
    }
}
