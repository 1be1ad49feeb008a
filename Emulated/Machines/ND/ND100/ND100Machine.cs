using Emulated.HW.Memory;
using Emulated.HW.ND.CPU.ND100;
using Emulated.HW.ND.CPU.NDBUS;
using Emulated.Lib;
using Emulated.MachineConfigurations;
using Emulated.MachineConfigurations.Elements;
using EmulatedMachines.Machine;
using SDL2;
using System;
using System.Collections.Generic;
using System.IO;

namespace Emulated.Machines.ND.ND100
{
    /// <summary>
    /// The ND-100: CpuND100 on ND100Memory with an NDBUS whose devices come from a config of the
    /// machine "ND100" in MachineConfig.json. The console terminal at 0300 octal is joined to the
    /// program's console.
    /// </summary>
    public class ND100Machine : MachineBase
    {
        private const string MachineID = "ND100";

        private ND100Memory mem;
        private NDBusMaster NDBus = new NDBusMaster();
        private NDBusTerminal console;
        private InterruptInfo ii = new InterruptInfo();
        private Registers.STATE lastState;
        private string bootDevice;
        private Dictionary<string, byte> mountUnits = new Dictionary<string, byte>();

        public ND100Machine(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            MachineConfig config = FindConfig(configID);

            int kbytes = config?.Memory > 0 ? config.Memory : 1024;
            mem = new ND100Memory((uint)kbytes * 1024, NDBus);

            CpuND100.CpuType cpuType = ParseEnum(config?.CPU, CpuND100.CpuType.ND100);
            CpuND100.MMSType mmsType = ParseEnum(config?.MMS, CpuND100.MMSType.MMS2);
            CpuND100.FPPType fppType = ParseEnum(config?.FPP, CpuND100.FPPType.FPP32);
            // The CPU first: it switches numbers to octal, which the devices' addresses need.
            cpu = new CpuND100(mem, NDBus, cpuType, mmsType, fppType);
            cpu.OnClockOut += Cpu_OnClockOut;

            AddDevices(config);

            WindowTitle = "ND-100 Emulator";
            ScreenWidth = 200;
            ScreenHeight = 200;
            xFactor = 2;
            yFactor = 2;
        }

        private static MachineConfig FindConfig(string configID)
        {
            MachineInfo info = MachineConfigurator.instance?.GetMachine(MachineID);
            if (info == null || info.Configs.Count == 0)
            {
                Logger.Dbg($"No {MachineID} machine in MachineConfig.json, using the plain ND-100", Logger.LogLevel.Error);
                return null;
            }
            if (string.IsNullOrEmpty(configID))
                return info.Configs[0];

            MachineConfig config = info.GetConfig(configID);
            if (config == null)
                Logger.Dbg($"Unknown {MachineID} config '{configID}', using '{info.Configs[0].ID}'", Logger.LogLevel.Error);
            return config ?? info.Configs[0];
        }

        private static T ParseEnum<T>(string value, T standard) where T : struct
        {
            return Enum.TryParse(value, true, out T result) ? result : standard;
        }

        /// <summary>
        /// The terminal is always there; the config's devices follow, each found by DeviceID in the
        /// machine's device list, whose DeviceType names the controller.
        /// </summary>
        private void AddDevices(MachineConfig config)
        {
            console = new NDBusTerminal(0);
            console.OnTextOutput += Console_OnTextOutput;
            NDBus.AddIODevice(console, "TERMINAL");

            if (config?.Devices == null)
                return;

            MachineInfo info = MachineConfigurator.instance.GetMachine(MachineID);
            foreach (MachineDevices md in config.Devices)
            {
                Device device = info.Devices.Find(d => d.ID == md.DeviceID);
                string deviceType = (device?.DeviceType ?? md.DeviceID).ToUpper();
                byte param = (byte)md.DeviceParam;

                switch (deviceType)
                {
                    case "RTC": NDBus.AddIODevice(new NDBusRTC(param), deviceType); break;
                    case "SMD": NDBus.AddIODevice(new NDBusDiscControllerSMD(ControllerType.ECC_DISC_CONTR, param), deviceType); break;
                    case "HAWK": NDBus.AddIODevice(new NDBusDiscControllerHawk(param), deviceType); break;
                    case "WINCHESTER": NDBus.AddIODevice(new NDBusDiscControllerWinchester(param), deviceType); break;
                    case "SCSI": NDBus.AddIODevice(new NDBusDiscControllerSCSI(param), deviceType); break;
                    case "FLOPPY": NDBus.AddIODevice(new NDBusFloppyPIO(param), deviceType); break;
                    case "FLOPPYDMA": NDBus.AddIODevice(new NDBusFloppyDMA(param), deviceType); break;
                    case "PAPERTAPE": NDBus.AddIODevice(new NDBusPapertapeReader(param), deviceType); break;
                    case "PUNCH": NDBus.AddIODevice(new NDBusPapertapeWriter(param), deviceType); break;
                    case "LINEPRINTER": NDBus.AddIODevice(new NDBusLinePrinter(param), deviceType); break;
                    case "MAGTAPE": NDBus.AddIODevice(new NDBusMagTape(param), deviceType); break;
                    case "HDLC": NDBus.AddIODevice(new NDBusHDLC(param), deviceType); break;
                    case "ETHERNET": NDBus.AddIODevice(new NDBusEthernetII(param), deviceType); break;
                    case "PARITY": NDBus.AddIODevice(new NDBusMemoryParity(param), deviceType); break;
                    case "NORD50":
                        NDBus.AddIODevice(new NDBusNord50(param), deviceType);
                        NDBus.AddIODevice(new NDBusNord50Regs(param), deviceType + "REGS");
                        break;
                    case "RACK": NDBus.AddIODevice(new NDBusRackController(param), deviceType); break;
                    default:
                        Logger.Dbg($"Unknown ND-100 device '{md.DeviceID}'", Logger.LogLevel.Error);
                        continue;
                }

                mountUnits[deviceType] = (byte)md.MountUnit;
                if (!string.IsNullOrEmpty(md.MountFile))
                    AttachDeviceFile(deviceType, md.MountFile);
                if (md.BOOT != 0)
                    bootDevice = deviceType;
            }
        }

        private void Console_OnTextOutput(ushort terminalId, char c)
        {
            Logger.Dbg(c.ToString(), Logger.LogLevel.LOGALWAYS, true);
        }

        /// <summary>
        /// The bus runs one clock with the CPU. A run that leaves RUN (WAIT with interrupts off,
        /// OPCOM) stops, so the debugger gets the machine back.
        /// </summary>
        private void Cpu_OnClockOut(bool obj)
        {
            ii.Clear();
            mem.Clock(ii);

            Registers regs = ((CpuND100)cpu).regs;
            if (lastState == Registers.STATE.RUN && regs.runState != Registers.STATE.RUN)
                regs.CpuStopped = true;
            lastState = regs.runState;
        }

        /// <summary>
        /// The master clear leaves the CPU in OPCOM; memory and the devices with their files stay.
        /// </summary>
        public override void Reset()
        {
            cpu.SetIrqFlag(HW.Common.CPU.IrqType.RESET);
        }

        /// <summary>
        /// The debugger's Run, Step and Boot start the CPU at address, as OPCOM's "address!" does;
        /// the EMU window's frames (returnOnVSync) go on in the state the machine is in.
        /// </summary>
        public override uint Run(uint address, int count = 0, bool returnOnVSync = false, bool reserved = false, int reservedValue = -1, bool isStepping = false)
        {
            Registers regs = ((CpuND100)cpu).regs;
            if (!returnOnVSync)
                regs.runState = Registers.STATE.RUN;
            lastState = regs.runState;
            return base.Run(address, count, returnOnVSync, reserved, reservedValue, isStepping);
        }

        /// <summary>
        /// After the master clear a config with a BOOT device loads its bootstrap and runs it from
        /// 0; otherwise the machine waits in OPCOM.
        /// </summary>
        public override uint ResetRun(int cyclesPerFrame, int reservedValue)
        {
            Reset();
            int count = cyclesPerFrame > 0 ? cyclesPerFrame : 0;
            if (bootDevice != null && LoadBootStrapperFromDevice(bootDevice) >= 0)
                return Run(0, count);
            return Run(cpu.CpuRegisters.PC, count, true);
        }

        public override void HookConsole()
        {
            EnableConsoleKeyboard();
        }

        public override void AddKeyboardChar(char key)
        {
            console.AddInput(key);
        }

        public override void SDLKeyDown(SDL.SDL_Keysym key)
        {
            base.SDLKeyDown(key);
            // Text input brings the printable keys; these two come only as key presses.
            if (key.sym == SDL.SDL_Keycode.SDLK_RETURN)
                AddKeyboardChar('\r');
            else if (key.sym == SDL.SDL_Keycode.SDLK_ESCAPE)
                AddKeyboardChar((char)27);
        }

        /// <summary>
        /// A relative file name is looked for in the working folder, then beside the program.
        /// </summary>
        public override void AttachDeviceFile(string device, string fileName)
        {
            string deviceType = device.ToUpper();
            if (!File.Exists(fileName))
                fileName = Path.Combine(AppContext.BaseDirectory, fileName);
            mountUnits.TryGetValue(deviceType, out byte unit);
            if (!NDBus.Attach(deviceType, unit, fileName))
                Logger.Dbg($"Attach of '{fileName}' to {deviceType} failed", Logger.LogLevel.Error);
        }

        /// <summary>
        /// Reads the bootstrap (0x800 words) to address 0; the start address is 0, or -1 when the
        /// device has nothing to read.
        /// </summary>
        public override int LoadBootStrapperFromDevice(string device)
        {
            string deviceType = device.ToUpper();
            mountUnits.TryGetValue(deviceType, out byte unit);
            return NDBus.ReadBootStrap(deviceType, unit) < 0 ? -1 : 0;
        }
    }
}
