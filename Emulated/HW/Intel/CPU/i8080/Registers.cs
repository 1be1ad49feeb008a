/*
 * Holds the 8080-family register file, flags, interrupt pins and per-instruction scratch values,
 * and builds the register view for a debugger display. Flags live as separate booleans; setFlags
 * and getFlags convert them to and from a flag byte using the FLAG_ bit positions, and getFlags
 * picks its layout from CpuType. Interrupt pins map to bits in InterruptPending and InterruptMask.
 * ResetRegs is called from both constructors, so a new instance starts cleared with VF set.
 */
using System;
using Emulated.HW.Common.CPU;
namespace Emulated.HW.Intel.CPU.i8080;

public class Registers : RegistersBase
{
    /// <summary>
    /// Set only by the first constructor; the parameterless one leaves the enum's default value,
    /// which decides the flag layout.
    /// </summary>
    private Cpu8080.CpuType CpuType;
    /// <summary>
    /// Bit positions, not masks; FLAG_C takes the int default of 0 and each is shifted as 1
    /// &lt;&lt; position.
    /// </summary>
    internal int FLAG_C;    /* Bit 0.. 0: Carry */
    internal int FLAG_V = 1; /* Bit 1.. 2: Overflow */
    internal int FLAG_P = 2;        /* Bit 2.. 4: Parity (8080) P V Parity/Overflow (Z80) */
    internal int FLAG_UNUSED_3 = 3;    /* Bit 3.. Unused on 8080, undocumented X Flag on Z80 */
    internal int FLAG_AC= 4;    /* Bit 4.. 4: Half carry (Z80 H) */
    internal int FLAG_UI = 5; /* Bit 5.. Unused on 8080, undocumented Y Flag on Z80 */
    internal int FLAG_Z = 6; /* Bit 6.. 6: Zero */
    internal int FLAG_S = 7; /* Bit 7.. 7: Sign flag */

    public Registers(Cpu8080.CpuType cpuType)
    {
        CpuType = cpuType;
        ResetRegs();
    }

    public Registers()
    {
        ResetRegs();
    }

    public byte A { get; set; }
    public byte B { get; set; }
    public byte C { get; set; }
    public byte D { get; set; }
    public byte E { get; set; }
    public byte H { get; set; }
    public byte L { get; set; }
    public UInt16 SP { get; set; }
    public bool CF { get; set; }
    public bool VF { get; set; }
/*
    z80 P/V is both parity and overflow but no flag to set if it's parity or overflow
    * */
    public bool PF { get; set; }
    /* Half Carry*/
    public bool AC { get; set; }
    public bool UIF { get; set; } /* 8080 only, reserved */
    public bool ZF { get; set; }
    public bool SF { get; set; } /* Sign */

    /// <summary>
    /// Reads each flag bit from its position; bit 3 is not stored. Example: 0xD7 sets S, Z, AC, P,
    /// V and C and clears UIF.
    /// </summary>
    public void setFlags(UInt16 flags)
    {
        SF = (flags & (1 << FLAG_S)) != 0;
        ZF = (flags & (1 << FLAG_Z)) != 0;
        UIF = (flags & (1 << FLAG_UI)) != 0;
        AC = (flags & (1 << FLAG_AC)) != 0;
        PF = (flags & (1 << FLAG_P)) != 0;
        VF = (flags & (1 << FLAG_V)) != 0;
        CF = (flags & (1 << FLAG_C)) != 0;
    }

    
    public byte getFlags()
    {
        int returnvalue = 0;
        // On the 8080 bit 1 always reads 1 and bits 3 and 5 read 0; with only SF and CF set the
        // result is 0x83.
        if (CpuType == Cpu8080.CpuType.Cpu8080)
        {
            returnvalue =
                (SF ? (1 << FLAG_S) : 0) |
                (ZF ? (1 << FLAG_Z) : 0) |
                (AC ? (1 << FLAG_AC) : 0) |
                (PF ? (1 << FLAG_P) : 0) | 
                (1 << FLAG_V)  | /* 8080 bit 1 is constant */
                (CF ? (1 << FLAG_C) : 0);
        } else
        {
            // Other CPU types report UIF in bit 5 and VF in bit 1; bit 3 is always 0.
            returnvalue = (SF ? (1 << FLAG_S) : 0) |
                     (ZF ? (1 << FLAG_Z) : 0) |
                     (UIF ? (1 << FLAG_UI) : 0) |
                     (AC ? (1 << FLAG_AC) : 0) |
                     (PF ? (1 << FLAG_P) : 0) |
                     (VF ? (1 << FLAG_V) : 0) |
                     (CF ? (1 << FLAG_C) : 0);
        }

        return (byte)returnvalue;
    }

    internal string CalculateFlagsAsString()
    {
        // Uppercase marks a set flag and lowercase a clear one: an 8080 with all flags clear shows
        // "szapc", other types add U and V for seven letters.
        if (CpuType == Cpu8080.CpuType.Cpu8080)
            return
                (SF ? "S" : "s") + // Sign flag
                (ZF ? "Z" : "z") + // Zero flag
                (AC ? "A" : "a") + // Auxiliary Carry Flag
                (PF ? "P" : "p") + // Parity
                (CF ? "C" : "c");  // Carry Flag
        else
            return
                (SF ? "S" : "s") + // Sign flag
                (ZF ? "Z" : "z") + // Zero flag
                (UIF ? "U" : "u") +
                (AC ? "A" : "a") + // Auxiliary Carry Flag
                (PF ? "P" : "p") + // Parity
                (VF ? "V" : "v") +
                (CF ? "C" : "c");  // Carry Flag
    }

    /// <summary>
    /// Null when the base reference is empty or holds another type.
    /// </summary>
    public FetchedInstruction? fetched => fetchedInstructionRef as FetchedInstruction;
    public int FetchedValue = 0;
    public string FetchedName = String.Empty;

    public int StoredValue = 0;

    public int AddressAbsolute=0 ;
    public int AddressRelative=0 ;




    /// <summary>
    /// Resets the per-instruction scratch values, including the fetched instruction reference.
    /// </summary>
    public void ClearExecutingTempRegs()
    {
        fetchedInstructionRef = null;
        AddressAbsolute = 0;
        AddressRelative = 0;
        FetchedValue = 0;
        FetchedName = string.Empty;
        StoredValue = 0;
    }

    public bool IsHalted { get; set; }

    public enum InterruptPin
    {
        RST5_5 = 0,
        RST6_5 = 1,
        RST7_5 = 2,
        TRAP = 3,
        INTR = 4
    }

    /// <summary>
    /// Pins map to bits in enum order: RST5_5 is 1, RST6_5 is 2, RST7_5 is 4, TRAP is 8 and INTR is
    /// 16.
    /// </summary>
    private int PinToBitmask(InterruptPin pin) => 1 << (int)pin;
    public bool IsInterruptPending(InterruptPin pin) => (PinToBitmask(pin) & InterruptPending) != 0;
    public void SetInterruptPending(InterruptPin pin) => InterruptPending |= PinToBitmask(pin);
    /* RST7.5 requires that the flag can only be cleared internally so allow isInternal param for this */
    internal void ClearInterruptPending(InterruptPin pin, bool isInternal = false)
    {
        // External callers can't clear RST7_5; only a call with isInternal true removes it, while
        // other pins clear on any call.
        if (pin == InterruptPin.RST7_5 && isInternal == false)
            return;

        InterruptPending &= ~PinToBitmask(pin);
    }
    /// <summary>
    /// TRAP is never reported as masked, and SetInterruptMask ignores it, so its mask bit stays
    /// untouched.
    /// </summary>
    public bool IsInterruptMasked(InterruptPin pin) => pin != InterruptPin.TRAP && (PinToBitmask(pin) & InterruptMask) != 0;
    public void SetInterruptMask(InterruptPin pin, bool setMask)
    {
        if (pin == InterruptPin.TRAP) return; // non maskable

        if (setMask)
        {
            InterruptMask |= PinToBitmask(pin);
        }
        else
        {
            InterruptMask &= ~PinToBitmask(pin);
        }
    }

    public int InterruptMask { get; set; }
    public int InterruptPending { get; set; }



    public bool InterruptEnable { get; set; }
    public byte INTR_Opcode { get; set; }  // opcode instruction on data bus 


    public void ResetRegs()
    {
        A = 0;
        B = 0;
        C = 0;
        D = 0;
        E = 0;
        H = 0;
        L = 0;
        PC = 0;
        // Clearing all flags also clears VF, so it is set again afterwards to match the 8080's
        // fixed bit 1.
        setFlags(0);
        VF = true;
        InterruptPending = 0;
        InterruptEnable = false;
        INTR_Opcode = 0;
        IsHalted = false;
        ClearAllIrqFlags();
        Cycles = 0;
        TotalInstructionsExecuted = 0;
        Crashed = false;
        CpuStopped = false;
        ClearExecutingTempRegs();
        
    }

    /// <summary>
    /// Cached between calls so the debugger view is built once and then only refreshed.
    /// </summary>
    RegisterInfo? registerInfo = null;
    public override RegisterInfo GetRegisterInfo()
    {
        RegisterDetail? reg = null;

        // Create the struct the first time in
        if (registerInfo == null)
        {
            registerInfo = new RegisterInfo();
            registerInfo.Flags = CalculateFlagsAsString();


            registerInfo.AddRegister(new RegisterDetail("PC", PC, ""));
            registerInfo.AddRegister(new RegisterDetail("SP", SP, ""));
            // An empty entry placed between SP and A.
            registerInfo.AddRegister(new RegisterDetail());
            registerInfo.AddRegister(new RegisterDetail("A", A, ""));
            registerInfo.AddRegister(new RegisterDetail("B", B, ""));
            registerInfo.AddRegister(new RegisterDetail("C", C, ""));
            registerInfo.AddRegister(new RegisterDetail("D", D, ""));
            registerInfo.AddRegister(new RegisterDetail("E", E, ""));

            registerInfo.AddRegister(new RegisterDetail("H", H, ""));
            registerInfo.AddRegister(new RegisterDetail("L", L, ""));


        }
        // Second run around just update the values of the struct
        else
        {
            // Flags are rebuilt each call; register values are refreshed by name, and a name that
            // lookup doesn't find is skipped.
            registerInfo.Flags = CalculateFlagsAsString();


            reg = registerInfo.GetRegisterByName("PC");
            if (reg != null) reg.registerValue = PC;

            reg = registerInfo.GetRegisterByName("SP");
            if (reg != null) reg.registerValue = SP;

            reg = registerInfo.GetRegisterByName("A");
            if (reg != null) reg.registerValue = A;

            reg = registerInfo.GetRegisterByName("B");
            if (reg != null) reg.registerValue = B;

            reg = registerInfo.GetRegisterByName("C");
            if (reg != null) reg.registerValue = C;

            reg = registerInfo.GetRegisterByName("D");
            if (reg != null) reg.registerValue = D;

            reg = registerInfo.GetRegisterByName("E");
            if (reg != null) reg.registerValue = E;

            reg = registerInfo.GetRegisterByName("H");
            if (reg != null) reg.registerValue = H;

            reg = registerInfo.GetRegisterByName("L");
            if (reg != null) reg.registerValue = L;


        }

        // Both paths return the same cached instance, so callers see it change on later calls.
        return registerInfo;
    }
}
