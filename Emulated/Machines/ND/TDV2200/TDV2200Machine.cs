using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.HW.Intel.CPU.i8080;
using Emulated.HW.Intel.PIC;
using Emulated.HW.Intel.PIT;
using Emulated.HW.Intel.PPI.I8255;
using Emulated.HW.Memory;
using Emulated.HW.Peripherals.Serial;
using Emulated.HW.TI.Video.TMS9927;
using Emulated.Machines.ND.TDV2200.ROMChips;
using EmulatedMachines.Machine;

namespace Emulated.Machines.ND.TDV2200;

/// <summary>
/// The Tandberg TDV-2200's own hardware: an 80C85B on TDV2200Memory, the TMS9927 CRT controller
/// drawing the character RAM through the character ROM, an 8253 timer, an 8259 interrupt
/// controller and an 8255 port, all on the 8085's I/O ports (TMS9927 00-0F, 8253 10-13, 8259
/// 20-21, 8255 30-33), and the serial line's states. Every device is clocked with the CPU. The
/// firmware and character ROMs are blank placeholders, so a reset runs NOPs up to the RAM at 0x4000,
/// where a loaded program starts.
/// </summary>
public class TDV2200Machine : MachineBase
{
    private TDV2200Memory mem;
    public TI9927 crtc = new TI9927(0x00, 0x10, "TMS9927");
    public I8253 pit = new I8253(0x10, 0x04, "8253");
    public I8259 pic = new I8259(0x20, 0x02, "8259");
    public I8255PPI ppi = new I8255PPI(0x30, 0x04, "8255");
    public SerialPort serial = new SerialPort();
    private IOMemoryBase[] devices;
    private InterruptInfo ii = new InterruptInfo();
    private int frameCycles;

    public TDV2200Machine(MachineEnvironment env, string configID = "") : base(env, configID)
    {
        mem = new TDV2200Memory();
        cpu = new Cpu8080(mem, Cpu8080.CpuType.CPU80C85B);
        crtc.AttachMemory(new ROM(0, 0x1000, TDV2200Rom.characters, "Character ROM"), mem.CharacterRam, mem.AttributeRam);
        devices = [crtc, pit, pic, ppi];

        cpu.IOPort.OnIOReadEvent += IOPort_OnIOReadEvent;
        cpu.IOPort.OnIOWriteEvent += IOPort_OnIOWriteEvent;
        cpu.OnClockOut += Cpu_OnClockOut;

        WindowTitle = "Tandberg TDV-2200";
        ScreenWidth = 640;
        ScreenHeight = 300;
        xFactor = 1;
        yFactor = 2;
        // A 3 MHz clock at 60 frames a second.
        cpu.ClockSpeed = 3000000;
        cycles_pr_frame = 50000;
    }

    private IOMemoryBase FindDevice(ushort port)
    {
        return devices.FirstOrDefault(d => d.IsMappedAddress((uint)(port & 0xFF)));
    }

    private void IOPort_OnIOReadEvent(object? sender, IOEventArgs e)
    {
        IOMemoryBase dev = FindDevice(e.IOPort);
        if (dev == null)
            return;
        e.IOValue = dev.Read((uint)(e.IOPort & 0xFF));
        e.handled = true;
    }

    private void IOPort_OnIOWriteEvent(object? sender, IOEventArgs e)
    {
        IOMemoryBase dev = FindDevice(e.IOPort);
        if (dev == null)
            return;
        dev.Write((uint)(e.IOPort & 0xFF), (byte)e.IOValue);
        e.handled = true;
    }

    /// <summary>
    /// Every CPU clock clocks the devices; a frame ends every cycles_pr_frame clocks.
    /// </summary>
    private void Cpu_OnClockOut(bool obj)
    {
        ii.Clear();
        foreach (IOMemoryBase dev in devices)
            dev.Clock(ii);
        if (++frameCycles >= cycles_pr_frame)
        {
            frameCycles = 0;
            FlagVSYNC = true;
        }
    }

    public override void Reset()
    {
        mem.Reset();
        foreach (IOMemoryBase dev in devices)
            dev.Reset();
        ((Cpu8080)cpu).regs.ResetRegs();
    }

    /// <summary>
    /// The TMS9927's screen, cut to the window; blank until the controller is programmed.
    /// </summary>
    public override uint[] GetDisplayBuffer()
    {
        uint[] buffer = base.GetDisplayBuffer();
        uint[] screen = crtc.GetScreen();
        if (screen == null)
            return buffer;
        int w = (int)Math.Min(crtc.Width, (uint)ScreenWidth);
        int h = (int)Math.Min(crtc.Height, (uint)ScreenHeight);
        for (int y = 0; y < h; y++)
            Array.Copy(screen, y * crtc.Width, buffer, y * ScreenWidth, w);
        return buffer;
    }
}
