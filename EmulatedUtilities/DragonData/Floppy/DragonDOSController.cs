/*
 * Emulates a bus-mapped floppy controller built from four WD2797 chip objects, one per drive.
 * Offsets 0–3 go to the currently selected chip, and offset 8 is a control register. Writes to
 * offset 8 pass through DragonDOSHWControl, which selects the current drive and stores the motor,
 * density, precomp and NMI-enable bits in a shared State object. Every chip reports interrupts
 * through one callback that only sets flags. Clock advances the current chip, turns a pending data
 * request into FIRQ and a pending interrupt into NMI when enabled, and clears both flags.
 */
using Emulated.HW.Memory;
using Emulated.HW.WesternDigital.Floppy.FD179X;
using Emulated.Lib;

namespace EmulatedUtilities.DragonData.Floppy;

/// <summary>
/// Handles the emulation of the DragonDOS floppy disk controller
/// It can attach and detach disk image files per drive and exposes the controller registers
/// in form of a local memory. All data pulled from the connected floppy will be read via the memory.
/// A data request raises a FIRQ, a controller interrupt raises an NMI if NMI is enabled.
/// </summary>
public class DragonDOSController : IOMemoryBase
{
    #region Constructor

    /// <summary>
    /// Class constructor
    /// </summary>
    /// <param name="start_address">The start address of this peripheral in Bus space</param>
    /// <param name="length">The size of the memory used for communication with WD179x</param>
    /// <param name="name"> The name of the device</param>
    public DragonDOSController(uint start_address, uint length, string name = "DragonDOSController")
        : base(start_address, length, name)
    {
        // State must exist before Reset runs below, because DragonDOSHWControl writes into it.
        this.state = new State();
        this.drives = new WD17XXFDC[this.maxDrives];
        for (byte i = 0; i < this.maxDrives; i++)
        {
            // Each chip gets a four-byte window starting at 0, matching the relative offsets 0–3
            // that Read and Write forward to it.
            this.drives[i] = new WD17XXFDC(0, 4, "WD279x-" + i, ChipType.WD2797);
            this.drives[i].Reset();
            // All chips share one handler, so the flags do not record which drive raised them.
            this.drives[i].OnIrqtRequest += DragonDOSController_OnIrqtRequest;
            this.drives[i].SetReady(true);
        }
        // Reset below selects drive 0 again through a zero control byte.
        this.currentDrive = this.drives[0];
        Reset();
    }
    #endregion

    #region PeripheralIO
    private State state;
    private WD17XXFDC[] drives;
    private WD17XXFDC? currentDrive;
    private byte controlRegister = 0;

    /// <summary>
    /// Set by the chip callback and consumed and cleared in Clock.
    /// </summary>
    private bool FlagInterrupt = false;
    private bool FlagDataRequest = false;

    /// <summary>
    /// The two drive-select bits of the control byte give 0–3, so this size covers every value they
    /// can encode.
    /// </summary>
    private readonly byte maxDrives = 4;
    #endregion

    #region Methods
    // Peripheral Methods

    public override bool AttachDeviceFile(int deviceID, string fname, bool copyToMemory = true, bool writeProtect = false, byte[]? data = null)
    {
        if (string.IsNullOrEmpty(fname))
        {
            // No file
            return false;
        }
        if (deviceID < 0 || deviceID >= this.maxDrives)
        {
            return false;
        }
        // The old image is removed first, so a failed insert leaves the drive empty rather than
        // holding the previous disk.
        this.drives[deviceID].RemoveFloppy();
        return this.drives[deviceID].InsertFloppyFile(fname, copyToMemory, writeProtect, data);

    }
    public override void DeattachDeviceFile(int deviceID)
    {
        if (deviceID < 0 || deviceID >= this.maxDrives)
        {
            return;
        }
        this.drives[deviceID].RemoveFloppy();
     }

    /// <summary>
    /// Records the interrupt line's level only; turning it into a CPU interrupt happens in Clock.
    /// </summary>
    private void DragonDOSController_OnIrqtRequest(InterruptType it, bool value)
    {
        switch (it)
        {
            case InterruptType.Interrupt:
                this.FlagInterrupt = value;
                break;
            case InterruptType.DataRequest:
                this.FlagDataRequest = value;
                break;
        }
    }

    public override void Clock(InterruptInfo ii)
    {
        if (this.currentDrive != null)
        {
            // Only the selected chip is clocked, so the other drives do not advance while
            // unselected.
            this.currentDrive.Clock(ii);
            if (this.FlagDataRequest == true)
            {
                ii.FIRQ = true;
                // Cleared after raising FIRQ, so each data request asserts FIRQ in one Clock call.
                this.FlagDataRequest = false;
            }
            if (this.FlagInterrupt == true)
            {
                // With NMI disabled the pending interrupt is dropped, not kept for later.
                if (state.nmi_enable == true)
                {
                    ii.NMI = true;
                }
                this.FlagInterrupt = false;
            }
        }
    }

    public override byte Read(uint address)
    {
        // Converts the bus address to an offset, e.g. StartAddress 0xFF40 and address 0xFF48 give
        // 8; an address below the start wraps to a large value and reaches the unknown branch.
        ushort addr = (ushort)(address - this.StartAddress);
        if (this.currentDrive == null)
        {
            return 0xFF;
        }
        if (addr <= 3)
        {
            return this.currentDrive.Read((uint)addr);
        }
        else if (addr == 0x8)
        {
            Logger.Log("DragonDOS - Read Hardware Control Register!!");
            return this.controlRegister;
        }
        else
        {
            Logger.Log($"DragonDOS - UNKNOWN read {address:X4}/{addr}");
        }

        return 0xFF;
    }

    private void DragonDOSHWControl(byte control_byte)
    {
        this.controlRegister = control_byte;
        string bit;
      
        // XOR with the previous byte isolates changed bits, e.g. old 0x05 and new 0x24 give 0x21,
        // so drive select is logged but motor is not.
        if (control_byte != this.state.old_config)
        {
            Logger.LogC("DragonDOS: Write to FF48: ");
        }

        if (((control_byte ^ this.state.old_config) & 0X03) != 0)
        {
            Logger.LogC($"DRIVE SELECT {control_byte & 0X03}, ");
        }

        if (((control_byte ^ this.state.old_config) & 0X04) != 0)
        {
            bit = (control_byte & 0x04) != 0 ? "ON" : "OFF";
            Logger.LogC($"MOTOR {bit}, ");
        }

        if (((control_byte ^ this.state.old_config) & 0x08) != 0)
        {
            bit = (control_byte & 0x08) != 0 ? "SINGLE" : "DOUBLE";
            Logger.LogC($"DENSITY {bit}, ");
        }

        if (((control_byte ^ this.state.old_config) & 0x10) != 0)
        {
            bit = (control_byte & 0x10) != 0 ? "ON" : "OFF";
            Logger.LogC($"PRECOMP {bit}, ");
        }

        // The NMI state is logged on every write, changed or not.
        bit = (control_byte & 0x20) != 0 ? "ENABLED" : "DISABLED";
        Logger.LogC($"NMI {bit}, ");

        Logger.Log("");
        // Stored after the comparisons so the next write compares against this byte.
        this.state.old_config = control_byte;
        this.state.drive_select = control_byte & 0x03;
        if (this.state.drive_select < this.maxDrives)
        {
            this.currentDrive = this.drives[this.state.drive_select];
        }
        else
        {
            this.state.drive_select = 0;
            this.currentDrive = this.drives[0];
        }
        this.state.motor_enable = (control_byte & 0x04) != 0;
        this.state.density = (control_byte & 0x08) != 0;
        this.state.precomp_enable = (control_byte & 0x10) != 0;
        this.state.nmi_enable = (control_byte & 0x20) != 0;

    }

    public override void Reset()
    {
        for (byte i = 0; i < this.maxDrives; i++)
        {
            this.drives[i].Reset();
        }
        this.state.old_config = 0;
        // With old_config 0 and a zero byte, no change bits are set, so only the NMI line is
        // logged; drive 0 is selected and every State flag becomes false.
        DragonDOSHWControl(this.state.old_config);
    }

    public override void Write(uint address, byte value)
    {
        ushort addr = (ushort)(address - this.StartAddress);
        if (this.currentDrive == null)
        {
            return;
        }
        // The same offset map as Read: 0–3 go to the chip and 8 to the control register.
        if (addr <= 3)
        {
            this.currentDrive.Write(addr, value);
        }
        else if (addr == 0x8)
        {
            DragonDOSHWControl(value);
        }
        else
        {
            Logger.Log($"DragonDOS - UNKNOWN write {address:X4}/{addr} 0x{value:X2}");
        }
    }
    #endregion
}

/// <summary>
/// Class to indicate current & internal state of the hw emulation:
/// what drive is selected, do we have precomp, what's the density 
/// and do we enable NMI?
/// </summary>
class State
{
    public State() { }
    internal int drive_select;
    internal bool density;
    internal bool precomp_enable;
    internal bool motor_enable;
    internal bool nmi_enable;
    /// <summary>
    /// The previous control byte, used by DragonDOSHWControl to detect which bits changed.
    /// </summary>
    internal byte old_config;
}
