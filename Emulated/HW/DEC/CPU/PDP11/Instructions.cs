/*
 * Runs PDP-11 integer and floating-point instructions for a CpuPDP11 over a shared Registers
 * object. initializeInstructions registers one Instruction per mnemonic, each with a signature, a
 * handler delegate and flags. DecodeOpCode matches a 16-bit opcode against those entries and
 * caches the resulting FetchedInstruction, which the handlers later read through regs.fetched.
 * Integer handlers work on regs.SourceValue and regs.DestinationValue, leave their result in
 * DestinationValue and set the CPU condition codes. Floating-point handlers fetch and store their
 * own operands through the ByMode helpers, compute with multiword arithmetic on regs.FPP
 * accumulators, and set FPS codes through fppPack or fppTest. regs.FPP.precisionLength sets how
 * many words every float helper touches.
 */
using System;
using System.Collections.Generic;
using Emulated.Lib;
using static Emulated.Lib.Logger;

namespace Emulated.HW.DEC.CPU.PDP11;

/// <summary>
/// Holds the opcode table and one handler per registered instruction. An instance is bound to the
/// CPU, register set and memory passed to its constructor, and every handler takes its operands and
/// decoded fields from regs.fetched for the instruction being run.
/// </summary>
public class Instructions
{
    private CpuPDP11 cpu;
    private Registers regs;
    private Emulated.HW.Common.Memory.MachineMemory Memory;
    /// <summary>
    /// Virtual address of the last memory operand read by readFloatByMode. modifyFloat writes back
    /// to it, so ABSF and NEGF must read before they write, and no other float read may come
    /// between the two.
    /// </summary>
    private uint modifyAddress;
    /// <summary>
    /// Used two ways. It is the access flag that MFPD, MTPD and MARK OR into a virtual address (bit
    /// 16). It is also 2^16 when a 16-bit word is turned into a signed value, e.g. 0xFFFE - 65536 =
    /// -2.
    /// </summary>
    private const int D_SPACE = 65536;
    private const int I_SPACE = 0;

    /// <summary>
    /// Bit positions within the PSW. The last three members are masks built from those positions:
    /// PSW_CC = 1|2|4|8 = 0xF, PSW_TBIT = 0x10 and PSW_PM = 3 &lt;&lt; 12 = 0x3000.
    /// </summary>
    internal enum PSWBits
    {
        PSW_V_C = 0,
        PSW_V_V = 1,
        PSW_V_Z = 2,
        PSW_V_N = 3,
        PSW_V_TBIT = 4,
        PSW_V_IPL = 5,
        PSW_V_FPD = 8,
        PSW_V_RS = 11,
        PSW_V_PM = 12,
        PSW_V_CM = 14,
        PSW_CC = (1 << PSW_V_C) | (1 << PSW_V_V) | (1 << PSW_V_Z) | (1 << PSW_V_N),
        PSW_TBIT = (1 << PSW_V_TBIT),
        PSW_PM = (3 << PSW_V_PM)
    }

    /// <summary>
    /// Codes handed to fppTrap. Each call site below picks one: fppDivide passes FEC_DZRO for a
    /// zero divisor exponent, fppPack passes FEC_UNFLO or FEC_OVFLO, and readFloatByVirtual passes
    /// FEC_UNDFV.
    /// </summary>
    public enum FPPExceptionCodes
    {
        FEC_OP = 2,
        FEC_DZRO = 4,
        FEC_ICVT = 6,
        FEC_OVFLO = 8,
        FEC_UNFLO = 10,
        FEC_UNDFV = 12
    }

    /// <summary>
    /// Single-bit masks over the floating status word regs.FPP.FPS. FPS_CC groups the four
    /// condition bits that fppTest, fppCompare, fppTestInt and fppPack rewrite. FPS_RW is the union
    /// of every mask listed above it.
    /// </summary>
    public enum FPPStatusRegiser
    {
        FPS_ER = (1 << 15),
        FPS_ID = (1 << 14),
        FPS_IUV = (1 << 11),
        FPS_IU = (1 << 10),
        FPS_IV = (1 << 9),
        FPS_IC = (1 << 8),
        FPS_D = (1 << 7),
        FPS_L = (1 << 6),
        FPS_T = (1 << 5),
        FPS_N = (1 << 3),
        FPS_Z = (1 << 2),
        FPS_V = (1 << 1),
        FPS_C = (1 << 0),
        /// <summary>
        /// FPS_CC = 1|2|4|8 = 0xF, the same low four bits that fppFlags copies into the CPU codes.
        /// </summary>
        FPS_CC = (FPS_C | FPS_V | FPS_Z | FPS_N),
        FPS_RW = (FPS_ER | FPS_ID | FPS_IUV | FPS_IU | FPS_IV | FPS_IC | FPS_D | FPS_L | FPS_T | FPS_CC)
    }

    /// <summary>
    /// Bit numbers for the same status word. Unnumbered members take the previous value plus one,
    /// so FPS_V_V..FPS_V_N are 1..3, FPS_V_L..FPS_V_IUV are 6..11 and FPS_V_ER is 15. These match
    /// the shifts used in FPPStatusRegiser.
    /// </summary>
    internal enum FPSBits
    {
        FPS_V_C = 0,
        FPS_V_V,
        FPS_V_Z,
        FPS_V_N,
        FPS_V_T = 5,
        FPS_V_L,
        FPS_V_D,
        FPS_V_IC,
        FPS_V_IV,
        FPS_V_IU,
        FPS_V_IUV,
        FPS_V_ID = 14,
        FPS_V_ER
    }
    /// <summary>
    /// Registered as CreateBranchOpCode(0, 0), the neighbour of BR. Like BR, it branches
    /// unconditionally.
    /// </summary>
    public void BR0()//0x0
    {
        DoBranch(true);
    }

    public void BR() //0x1
    {
        DoBranch(true);
    } //always branch

    public void BNE() //0x2
    {
        DoBranch(regs.CC_Z == false);
    }

    public void BEQ() //0x3
    {
        DoBranch(regs.CC_Z == true);
    }

    /// <summary>
    /// Branches on a clear N. These single-flag branches each pass one condition code or its
    /// negation to DoBranch.
    /// </summary>
    public void BPL() //0x80
    {
        DoBranch(regs.CC_N == false);
    }

    public void BMI() //0x81
    {
        DoBranch(regs.CC_N == true);
    }

    public void BVC() //0x84
    {
        DoBranch(regs.CC_V == false);
    }

    public void BVS() //0x85
    {
        DoBranch(regs.CC_V == true);
    }

    public void BCC() //0x86
    {
        DoBranch(regs.CC_C == false);
    }

    public void BCS() //0x87
    {
        DoBranch(regs.CC_C == true);
    }

    /// <summary>
    /// Branches when N and V agree, so N=1 with V=1 still branches while N=1 with V=0 does not.
    /// </summary>
    public void BGE() //0x4
    {
        DoBranch(regs.CC_V == regs.CC_N);
    }

    /// <summary>
    /// Branches when exactly one of N and V is set; bool XOR gives that directly.
    /// </summary>
    public void BLT() //0x5
    {
        DoBranch(regs.CC_V ^ regs.CC_N);
    }

    /// <summary>
    /// Branches only when Z is clear and N equals V. The ternary turns the false result of the
    /// combined test into true.
    /// </summary>
    public void BGT() //0x6
    {
        DoBranch((regs.CC_Z | (regs.CC_N ^ regs.CC_V)) == false ? true : false);
    }

    /// <summary>
    /// Complement of BGT: branches if Z is set or N differs from V.
    /// </summary>
    public void BLE() //0x7
    {
        DoBranch(regs.CC_Z | (regs.CC_N ^ regs.CC_V));
    }

    /// <summary>
    /// Branches only when both C and Z are clear, e.g. after CMP 5,3 (C=0, Z=0).
    /// </summary>
    public void BHI() //0x82
    {
        DoBranch((regs.CC_C | regs.CC_Z) == false);
    }

    /// <summary>
    /// Complement of BHI: any set C or Z branches.
    /// </summary>
    public void BLOS() //0x83
    {
        DoBranch(regs.CC_C | regs.CC_Z);
    }

    /// <summary>
    /// Jumps to the effective address already in regs.DestinationAddressAbsolute, not to the
    /// operand value. A register operand has no address, so it raises an illegal-instruction trap
    /// and leaves PC unchanged. Only the low 16 bits of the address reach PC.
    /// </summary>
    public void JMP() //jmp when not a reg
    {
        if (regs.fetched.DestinationOperand != null && regs.fetched.DestinationOperand.mode == AdressingMode.Register)
        {
            cpu.Trap(CpuPDP11.TRAP_ILL, CpuTrapFlags.Flag.NONE, CpuPDP11.TrapReason.ILLEGAL);
            return;
        }
        regs.PC = (ushort)(regs.DestinationAddressAbsolute & 0xFFFF);
    }

    /// <summary>
    /// Shared by every conditional branch above. When the condition holds it adds
    /// regs.fetched.branch_offset to PC, and the ushort cast wraps the sum, e.g. 0xFFFE + 4 gives
    /// 0x0002. A false condition leaves PC as the fetch left it.
    /// </summary>
    public void DoBranch(bool expression)
    {
        if (expression)
        {
            regs.PC = (ushort)(regs.PC + regs.fetched.branch_offset);
        }
    }

    //condition code operators
    //SEC 1     CC_C
    //SEV 2     CC_V
    //SEZ 4     CC_Z
    //SEN 8     CC_N
    //CCC F     (clear all CC)           All cleared (CC_N, CC_Z, CC_V, CC_C)
    //            NOP 10       (clear none)             None cleared
    //            SCC F        (set all CC)             All set (CC_N, CC_Z, CC_V, CC_C)
    public void CCC() //0xA
    {
        // Each of the low four CCOvalue bits clears one code. CCOvalue 0x5 clears Z and C and
        // leaves N and V; 0 changes nothing.
        if ((regs.fetched.CCOvalue & 0x8) != 0) regs.CC_N = false;  //CLN
        if ((regs.fetched.CCOvalue & 0x4) != 0) regs.CC_Z = false;  //CLZ
        if ((regs.fetched.CCOvalue & 0x2) != 0) regs.CC_V = false;  //CLV
        if ((regs.fetched.CCOvalue & 0x1) != 0) regs.CC_C = false;  //CLC
    }

    public void SCC() //0xB
    {
        // Mirror of CCC with the same bit selection, but the selected codes are set, so 0xF sets
        // all four.
        if ((regs.fetched.CCOvalue & 0x8) != 0) regs.CC_N = true;   //SEN
        if ((regs.fetched.CCOvalue & 0x4) != 0) regs.CC_Z = true;
        if ((regs.fetched.CCOvalue & 0x2) != 0) regs.CC_V = true;
        if ((regs.fetched.CCOvalue & 0x1) != 0) regs.CC_C = true;
    }

    /// <summary>
    /// Keyed by mnemonic, so every registered name must be unique. DecodeOpCode walks its values,
    /// not its keys.
    /// </summary>
    public Dictionary<string, Instruction> InstructionDictionary = new Dictionary<string, Instruction>();

    /// <summary>
    /// Maps each opcode seen so far to its decoded FetchedInstruction. Entries are never removed,
    /// so it holds at most one entry per distinct 16-bit opcode, and the same object is returned on
    /// every later hit.
    /// </summary>
    public Dictionary<ushort, FetchedInstruction> OpCodeCache = new Dictionary<ushort, FetchedInstruction>();

    /// <summary>
    /// Fills the opcode table before returning, so DecodeOpCode works as soon as the object exists.
    /// </summary>
    public Instructions(CpuPDP11 cpupdp, Registers registers, Emulated.HW.Common.Memory.MachineMemory mem)
    {
        cpu = cpupdp;
        regs = registers;
        Memory = mem;
        initializeInstructions();
    }

    /// <summary>
    /// Dictionary.Add throws ArgumentException for a name already present. The catch rethrows it
    /// unchanged, so a duplicate mnemonic aborts construction.
    /// </summary>
    void AddToDictionary(Instruction instr)
    {
        try
        {
            InstructionDictionary.Add(instr.OpCodeName, instr);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Formats one line per registered instruction with mask, signature and cycles, then appends a
    /// total. j ends equal to InstructionDictionary.Count.
    /// </summary>
    public List<string> DumpOpCodes()
    {
        int j = 0;
        var returnList = new List<string>();

        foreach (Instruction m in InstructionDictionary.Values)
        {
            var line = $"OpCode: {(m.OpCodeName.PadRight(5, ' '))} Mask: 0x{m.Mask:X4}   Signature: 0x{m.Signature:X4} Cycles:{m.Cycles}";
            returnList.Add(line);
            j++;
        }
        returnList.Add($"Total number of implemented opcodes {j}");
        return returnList;
    }

    /// <summary>
    /// Turns a 16-bit opcode into a FetchedInstruction, or null when no entry matches. Results are
    /// remembered per opcode value.
    /// </summary>
    public FetchedInstruction DecodeOpCode(ushort opcode)
    {
        //Note: not all opcodes are the same length, and the length between CIS and normal
        //opcodes are not the same. Therefore we need to use a mask to decode the instruction,
        //get its length, then advance PC by the amount of bytes we processed.
        //Determine the currect opcode to process
        //first check if its in the cache

        if (OpCodeCache.ContainsKey(opcode))
        {
            // A cached opcode skips the mask scan entirely.
            return OpCodeCache.GetValueOrDefault(opcode);
        }

        // Tries every registered instruction in dictionary enumeration order and takes the first
        // whose masked opcode bits equal its signature. When several entries overlap, that order
        // decides which one wins.
        foreach (Instruction m in InstructionDictionary.Values)
        {
            if ((opcode & m.Mask) == m.Signature)
            {
                //because of the way .NET handles a switch statement with duplicate signatures, we have to exit if we are not equal to zero and the signature is zero. otherwise we get the wrong signatures - see "clear all" v "halt"
                if (m.Signature != 0 || opcode == 0)
                {
                    // The FetchedInstruction is built once per opcode value and cached, so its
                    // decoded fields are reused for every later execution of the same word.
                    FetchedInstruction fetched = new FetchedInstruction(opcode, m);
                    OpCodeCache.Add(opcode, fetched);
                    return fetched;
                }
            }
        }
        // No match returns null, and nothing is cached, so the same unknown word is scanned again
        // next time.
        return null;
    }

    /// <summary>
    /// Builds a branch-class signature from a base value and one extra low bit. (0x040 &lt;&lt; 1)
    /// | 1 = 0x81, the value noted beside BMI, and (0x001 &lt;&lt; 1) | 0 = 0x02 for BNE.
    /// </summary>
    internal ushort CreateBranchOpCode(ushort opcode, byte c)
    {
        return (ushort)((opcode << 1) | c);
    }

    internal void initializeInstructions()
    {
        //opname, type, opcode (Mask is calculated), operation, execCycles, 
        //hasSourceOperand, hasDestinationOperand, generateAddress, is8Bit

        AddToDictionary(new Instruction("HALT", InstrType.NoOperands, (ushort)0, HALT, 2, false, true, true, false));
        AddToDictionary(new Instruction("WAIT", InstrType.NoOperands, (ushort)1, WAIT, 2, false, true, true, false));
        AddToDictionary(new Instruction("RTI", InstrType.NoOperands, (ushort)2, RTI, 4, false, true, true, false));
        AddToDictionary(new Instruction("BPT", InstrType.NoOperands, (ushort)3, BPT, 8, false, true, true, false));
        AddToDictionary(new Instruction("IOT", InstrType.NoOperands, (ushort)4, IOT, 8, false, true, true, false));
        AddToDictionary(new Instruction("RESET", InstrType.NoOperands, (ushort)5, RESET, 255, false, true, true, false));
        AddToDictionary(new Instruction("RTT", InstrType.NoOperands, (ushort)6, RTT, 4, false, true, true, false));
        AddToDictionary(new Instruction("MFPT", InstrType.NoOperands, (ushort)7, MFPT, 2, false, true, true, false));
        AddToDictionary(new Instruction("RTS", InstrType.RegisterOnly, (ushort)0x10, RTS, 4, false, true, true, false));
        AddToDictionary(new Instruction("SPL", InstrType.RegisterOnly, (ushort)0x13, SPL, 4, false, true, true, false));
        AddToDictionary(new Instruction("CCC", InstrType.ConditionCode, (ushort)0x0A, CCC, 2, false, true, true, false));
        AddToDictionary(new Instruction("SCC", InstrType.ConditionCode, (ushort)0x0B, SCC, 2, false, true, true, false));
        AddToDictionary(new Instruction("JMP", InstrType.SingleOperand, (ushort)0x0001, JMP, 1, true, false, false, false));
        AddToDictionary(new Instruction("SWAB", InstrType.SingleOperand, (ushort)0x0003, SWAB, 3, true, true, true, false));
        AddToDictionary(new Instruction("CLR", InstrType.SingleOperand, (ushort)0x0028, CLR, 3, true, true, false, false));
        AddToDictionary(new Instruction("CLRB", InstrType.SingleOperand, (ushort)0x0228, CLRB, 3, true, true, true, true));
        AddToDictionary(new Instruction("COM", InstrType.SingleOperand, (ushort)0x0029, COM, 3, true, true, true, false));
        AddToDictionary(new Instruction("COMB", InstrType.SingleOperand, (ushort)0x0229, COMB, 3, true, true, true, true));
        AddToDictionary(new Instruction("INC", InstrType.SingleOperand, (ushort)0x002A, INC, 3, true, true, true, false));
        AddToDictionary(new Instruction("INCB", InstrType.SingleOperand, (ushort)0x022A, INCB, 3, true, true, true, true));
        AddToDictionary(new Instruction("DEC", InstrType.SingleOperand, (ushort)0x002B, DEC, 3, true, true, true, false));
        AddToDictionary(new Instruction("DECB", InstrType.SingleOperand, (ushort)0x022B, DECB, 3, true, true, true, true));
        AddToDictionary(new Instruction("NEG", InstrType.SingleOperand, (ushort)0x002C, NEG, 3, true, true, true, false));
        AddToDictionary(new Instruction("NEGB", InstrType.SingleOperand, (ushort)0x022C, NEGB, 3, true, true, true, true));
        AddToDictionary(new Instruction("ADC", InstrType.SingleOperand, (ushort)0x002D, ADC, 3, true, true, true, false));
        AddToDictionary(new Instruction("ADCB", InstrType.SingleOperand, (ushort)0x022D, ADCB, 3, true, true, true, true));
        AddToDictionary(new Instruction("SBC", InstrType.SingleOperand, (ushort)0x002E, SBC, 3, true, true, true, false));
        AddToDictionary(new Instruction("SBCB", InstrType.SingleOperand, (ushort)0x022E, SBCB, 3, true, true, true, true));
        AddToDictionary(new Instruction("TST", InstrType.SingleOperand, (ushort)0x002F, TST, 2, true, false, true, false));
        AddToDictionary(new Instruction("TSTB", InstrType.SingleOperand, (ushort)0x022F, TSTB, 2, true, false, true, true));
        AddToDictionary(new Instruction("ROR", InstrType.SingleOperand, (ushort)0x0030, ROR, 3, true, true, true, false));
        AddToDictionary(new Instruction("RORB", InstrType.SingleOperand, (ushort)0x0230, RORB, 3, true, true, true, true));
        AddToDictionary(new Instruction("ROL", InstrType.SingleOperand, (ushort)0x0031, ROL, 3, true, true, true, false));
        AddToDictionary(new Instruction("ROLB", InstrType.SingleOperand, (ushort)0x0231, ROLB, 3, true, true, true, true));
        AddToDictionary(new Instruction("ASR", InstrType.SingleOperand, (ushort)0x0032, ASR, 3, true, true, true, false));
        AddToDictionary(new Instruction("ASRB", InstrType.SingleOperand, (ushort)0x0232, ASRB, 3, true, true, true, true));
        AddToDictionary(new Instruction("ASL", InstrType.SingleOperand, (ushort)0x0033, ASL, 3, true, true, true, false));
        AddToDictionary(new Instruction("ASLB", InstrType.SingleOperand, (ushort)0x0233, ASLB, 3, true, true, true, true));
        AddToDictionary(new Instruction("MARK", InstrType.SingleOperand, (ushort)0x0034, MARK, 5, false, true, true, false));
        AddToDictionary(new Instruction("MFPI", InstrType.MemorySpaces, (ushort)0x0035, MFPI, 5, true, false, false, false));
        AddToDictionary(new Instruction("MTPI", InstrType.MemorySpaces, (ushort)0x0036, MTPI, 5, true, false, false, false));
        AddToDictionary(new Instruction("MFPD", InstrType.MemorySpaces, (ushort)0x0235, MFPD, 5, true, false, false, false));
        AddToDictionary(new Instruction("MTPD", InstrType.MemorySpaces, (ushort)0x0236, MTPD, 5, true, false, false, false));
        AddToDictionary(new Instruction("SXT", InstrType.SingleOperand, (ushort)0x0037, SXT, 3, true, true, true, false));
        // BR and BR0 share base 0 and differ only in the added low bit, 1 versus 0. The pairs
        // below follow the same pattern, with each base holding two opposite conditions.
        AddToDictionary(new Instruction("BR", InstrType.Branching, (ushort)CreateBranchOpCode(0x000, 1), BR, 4, false, true, true, false));
        AddToDictionary(new Instruction("BR0", InstrType.Branching, (ushort)CreateBranchOpCode(0x000, 0), BR0, 4, false, true, true, false));
        AddToDictionary(new Instruction("BNE", InstrType.Branching, (ushort)CreateBranchOpCode(0x001, 0), BNE, 2, false, true, true, false));
        AddToDictionary(new Instruction("BEQ", InstrType.Branching, (ushort)CreateBranchOpCode(0x001, 1), BEQ, 2, false, true, true, false));
        AddToDictionary(new Instruction("BGE", InstrType.Branching, (ushort)CreateBranchOpCode(0x002, 0), BGE, 2, false, true, true, false));
        AddToDictionary(new Instruction("BLT", InstrType.Branching, (ushort)CreateBranchOpCode(0x002, 1), BLT, 2, false, true, true, false));
        AddToDictionary(new Instruction("BGT", InstrType.Branching, (ushort)CreateBranchOpCode(0x003, 0), BGT, 2, false, true, true, false));
        AddToDictionary(new Instruction("BLE", InstrType.Branching, (ushort)CreateBranchOpCode(0x003, 1), BLE, 2, false, true, true, false));
        AddToDictionary(new Instruction("BPL", InstrType.Branching, (ushort)CreateBranchOpCode(0x040, 0), BPL, 2, false, true, true, false));
        AddToDictionary(new Instruction("BMI", InstrType.Branching, (ushort)CreateBranchOpCode(0x040, 1), BMI, 2, false, true, true, false));
        AddToDictionary(new Instruction("BHI", InstrType.Branching, (ushort)CreateBranchOpCode(0x041, 0), BHI, 2, false, true, true, false));
        AddToDictionary(new Instruction("BLOS", InstrType.Branching, (ushort)CreateBranchOpCode(0x041, 1), BLOS, 2, false, true, true, false));
        AddToDictionary(new Instruction("BVC", InstrType.Branching, (ushort)CreateBranchOpCode(0x042, 0), BVC, 2, false, true, true, false));
        AddToDictionary(new Instruction("BVS", InstrType.Branching, (ushort)CreateBranchOpCode(0x042, 1), BVS, 2, false, true, true, false));
        AddToDictionary(new Instruction("BCC", InstrType.Branching, (ushort)CreateBranchOpCode(0x043, 0), BCC, 2, false, true, true, false));
        AddToDictionary(new Instruction("BCS", InstrType.Branching, (ushort)CreateBranchOpCode(0x043, 1), BCS, 2, false, true, true, false));
        // EMT and TRAP are encoded like the branches, from base 0x044 with low bit 0 and 1.
        AddToDictionary(new Instruction("EMT", InstrType.Trap, (ushort)CreateBranchOpCode(0x044, 0), EMT, 8, false, true, true, false));
        AddToDictionary(new Instruction("TRAP", InstrType.Trap, (ushort)CreateBranchOpCode(0x044, 1), TRAP, 8, false, true, true, false));
        AddToDictionary(new Instruction("JSR", InstrType.JumpSubroutine, (ushort)0x0004, JSR, 3, true, false, false, false));
        AddToDictionary(new Instruction("SOB", InstrType.BranchingSOB, (ushort)0x3F, SOB, 5, false, false, true, false));   //6000 / 0x3f if not 0 -(offset *2)
        AddToDictionary(new Instruction("MUL", InstrType.DoubleOperandMultiRegs, (ushort)0x38, MUL, 3, true, false, true, false));
        AddToDictionary(new Instruction("DIV", InstrType.DoubleOperandMultiRegs, (ushort)0x39, DIV, 3, true, false, true, false));
        AddToDictionary(new Instruction("ASH", InstrType.DoubleOperandMultiRegs, (ushort)0x3A, ASH, 3, true, false, true, false));
        AddToDictionary(new Instruction("ASHC", InstrType.DoubleOperandMultiRegs, (ushort)0x3B, ASHC, 3, true, false, true, false));
        AddToDictionary(new Instruction("XOR", InstrType.DoubleOperandMultiRegs, (ushort)0x3C, XOR, 4, true, true, true, false));
        AddToDictionary(new Instruction("MOV", InstrType.DoubleOperand, (ushort)0x0001, MOV, 3, true, true, false, false));
        AddToDictionary(new Instruction("MOVB", InstrType.DoubleOperand, (ushort)0x0009, MOVB, 3, true, true, false, true));//9
        AddToDictionary(new Instruction("CMP", InstrType.DoubleOperand, (ushort)0x0002, CMP, 3, true, false, true, false));
        AddToDictionary(new Instruction("CMPB", InstrType.DoubleOperand, (ushort)0x000A, CMPB, 3, true, false, true, true));
        AddToDictionary(new Instruction("BIT", InstrType.DoubleOperand, (ushort)0x0003, BIT, 3, true, false, true, false));
        AddToDictionary(new Instruction("BITB", InstrType.DoubleOperand, (ushort)0x000B, BITB, 3, true, false, true, true));
        AddToDictionary(new Instruction("BIC", InstrType.DoubleOperand, (ushort)0x0004, BIC, 3, true, true, true, false));
        AddToDictionary(new Instruction("BICB", InstrType.DoubleOperand, (ushort)0x000C, BICB, 3, true, true, true, true));
        AddToDictionary(new Instruction("BIS", InstrType.DoubleOperand, (ushort)0x0005, BIS, 3, true, true, true, false));
        AddToDictionary(new Instruction("BISB", InstrType.DoubleOperand, (ushort)0x000D, BISB, 3, true, true, true, true));
        AddToDictionary(new Instruction("ADD", InstrType.DoubleOperand, (ushort)0x0006, ADD, 3, true, true, true, false));
        AddToDictionary(new Instruction("SUB", InstrType.DoubleOperand, (ushort)0x000E, SUB, 3, true, true, true, false));
        // The floating-point entries reuse small signatures that also occur above, e.g. 0x0001 for
        // JMP, MOV, SETF and LDFPS. Signature values alone do not separate them; the masks that
        // Instruction derives for each entry decide the match.
        AddToDictionary(new Instruction("CFCC", InstrType.FloatingPointNoOperand, (ushort)0x0000, CFCC, 3, false, false, true, false));
        AddToDictionary(new Instruction("SETF", InstrType.FloatingPointNoOperand, (ushort)0x0001, SETF, 3, false, false, true, false));
        AddToDictionary(new Instruction("SETI", InstrType.FloatingPointNoOperand, (ushort)0x0002, SETI, 3, false, false, true, false));
        AddToDictionary(new Instruction("SETD", InstrType.FloatingPointNoOperand, (ushort)0x0009, SETD, 3, false, false, true, false));
        AddToDictionary(new Instruction("SETL", InstrType.FloatingPointNoOperand, (ushort)0x000A, SETL, 3, false, false, true, false));
        AddToDictionary(new Instruction("LDFPS", InstrType.FloatingPointOneOperand, (ushort)0x0001, LDFPS, 3, false, false, true, false, false));
        AddToDictionary(new Instruction("STFPS", InstrType.FloatingPointOneOperand, (ushort)0x0002, STFPS, 3, false, false, true, false, false));
        AddToDictionary(new Instruction("STST", InstrType.FloatingPointOneOperand, (ushort)0x0003, STST, 3, false, false, true, false, false));
        AddToDictionary(new Instruction("CLRF", InstrType.FloatingPointOneOperand, (ushort)0x0004, CLRF, 3, false, false, true, false));
        AddToDictionary(new Instruction("TSTF", InstrType.FloatingPointOneOperand, (ushort)0x0005, TSTF, 3, false, false, true, false));
        AddToDictionary(new Instruction("ABSF", InstrType.FloatingPointOneOperand, (ushort)0x0006, ABSF, 3, false, false, true, false));
        AddToDictionary(new Instruction("NEGF", InstrType.FloatingPointOneOperand, (ushort)0x0007, NEGF, 3, false, false, true, false));
        AddToDictionary(new Instruction("MULF", InstrType.FloatingPointRegisterOperand, (ushort)0x0002, MULF, 3, false, false, true, false));
        AddToDictionary(new Instruction("MODF", InstrType.FloatingPointRegisterOperand, (ushort)0x0003, MODF, 3, false, false, true, false));
        AddToDictionary(new Instruction("ADDF", InstrType.FloatingPointRegisterOperand, (ushort)0x0004, ADDF, 3, false, false, true, false));
        AddToDictionary(new Instruction("LDF", InstrType.FloatingPointRegisterOperand, (ushort)0x0005, LDF, 3, false, false, true, false));
        AddToDictionary(new Instruction("SUBF", InstrType.FloatingPointRegisterOperand, (ushort)0x0006, SUBF, 3, false, false, true, false));
        AddToDictionary(new Instruction("CMPF", InstrType.FloatingPointRegisterOperand, (ushort)0x0007, CMPF, 3, false, false, true, false));
        AddToDictionary(new Instruction("STF", InstrType.FloatingPointRegisterOperand, (ushort)0x0008, STF, 3, false, false, true, false));
        AddToDictionary(new Instruction("DIVF", InstrType.FloatingPointRegisterOperand, (ushort)0x0009, DIVF, 3, false, false, true, false));
        AddToDictionary(new Instruction("STEXP", InstrType.FloatingPointRegisterOperand, (ushort)0x000A, STEXP, 3, false, false, true, false));
        AddToDictionary(new Instruction("STCFI", InstrType.FloatingPointRegisterOperand, (ushort)0x000B, STCFI, 3, false, false, true, false));
        AddToDictionary(new Instruction("STCFD", InstrType.FloatingPointRegisterOperand, (ushort)0x000C, STCFD, 3, false, false, true, false));
        AddToDictionary(new Instruction("LDEXP", InstrType.FloatingPointRegisterOperand, (ushort)0x000D, LDEXP, 3, false, false, true, false));
        AddToDictionary(new Instruction("LDCIF", InstrType.FloatingPointRegisterOperand, (ushort)0x000E, LDCIF, 3, false, false, true, false));
        AddToDictionary(new Instruction("LDCDF", InstrType.FloatingPointRegisterOperand, (ushort)0x000F, LDCDF, 3, false, false, true, false));
    }

    /// <summary>
    /// Sets N from bit 15 and Z from the whole word, and leaves V and C to the caller. Example:
    /// 0x8000 gives N=1, Z=0.
    /// </summary>
    internal void SetNZ(ushort value)
    {
        regs.CC_N = (value & 0x8000) != 0;
        regs.CC_Z = value == 0;
    }

    /// <summary>
    /// Byte form of SetNZ: N comes from bit 7, and Z is set when the byte is 0.
    /// </summary>
    internal void BSetNZ(byte value)
    {
        regs.CC_N = (value & 0x80) != 0;
        regs.CC_Z = value == 0;
    }

    /// <summary>
    /// Copies the source word to the destination value, sets N and Z from it and clears V; C stays
    /// as it was.
    /// </summary>
    public void MOV() // $006
    {
        regs.DestinationValue = regs.SourceValue;
        SetNZ((ushort)regs.DestinationValue);
        regs.CC_V = false;
    }

    /// <summary>
    /// Only the low byte is moved. When the destination is a register and that byte is negative,
    /// the word is sign-extended, so 0x0080 becomes 0xFF80; a memory destination keeps just the
    /// byte.
    /// </summary>
    public void MOVB() // $106
    {
        regs.DestinationValue = (byte)regs.SourceValue;
        if (regs.fetched != null && (regs.DestinationValue & 0x80) != 0 && regs.fetched.DestinationOperand.mode == AdressingMode.Register)
        {
            //005546
            //167 |     NN##      Register            Register                  MOVB   R4,R4
            regs.DestinationValue |= 0xFF00;
        }
        // Flags are judged on the byte even when the register value was widened, so 0xFF80 reports
        // N from 0x80.
        BSetNZ((byte)regs.DestinationValue);
        regs.CC_V = false;
    }

    /// <summary>
    /// Computes source minus destination without storing the result. Example: source 1, destination
    /// 2 gives 0xFFFF, so N=1, Z=0, C=1 (1 &lt; 2 unsigned) and V=0.
    /// </summary>
    public void CMP() // #$006
    {
        //Subtract the SOURCE operand from the DESTINATION
        //operand and affect the condition codes accordingly (but the result is not stored). 
        int tempResult = (regs.SourceValue - regs.DestinationValue) & 0xFFFF;
        // Bit 15 of this term is set only when the operands differ in sign and the result's sign
        // equals the destination's, meaning it differs from the source's sign; that is signed
        // overflow of the subtraction.
        int overflow = ((regs.SourceValue ^ regs.DestinationValue) & (~regs.DestinationValue ^ tempResult));
        SetNZ((ushort)tempResult);
        regs.CC_V = (overflow & 0x8000) != 0;
        // C compares the operands as unsigned values, not the truncated result.
        regs.CC_C = regs.SourceValue < regs.DestinationValue;
    }

    /// <summary>
    /// Byte form of CMP. Both operands are first cut to their low bytes, overwriting
    /// regs.SourceValue and regs.DestinationValue. The same test is then judged at bit 7; e.g. 0x01
    /// - 0x02 = -1 gives N=1 through the byte cast, and C=1.
    /// </summary>
    public void CMPB()
    {
        regs.SourceValue = (byte)regs.SourceValue;
        regs.DestinationValue = (byte)regs.DestinationValue;
        int tempResult = (regs.SourceValue - regs.DestinationValue);
        int overflow = ((regs.SourceValue ^ regs.DestinationValue) & (~regs.DestinationValue ^ tempResult));
        BSetNZ((byte)tempResult);
        regs.CC_V = (overflow & 0x80) != 0;
        regs.CC_C = regs.SourceValue < regs.DestinationValue;
    }

    public void ADD() //# $060 Add source operand to destination operand and place result at destination.
    {
        // The sum is truncated to 16 bits, and C compares the untruncated sum with it. 0xFFFF + 1
        // therefore gives result 0 with C=1 and Z=1.
        ushort result = (ushort)(regs.DestinationValue + regs.SourceValue);
        // Bit 15 is set when both operands share a sign that the result does not, e.g. 0x7FFF + 1
        // = 0x8000 sets V.
        ushort VF = (ushort)(((~(regs.SourceValue ^ regs.DestinationValue)) & (regs.SourceValue ^ result)));
        regs.CC_C = (((long)(uint)regs.DestinationValue + regs.SourceValue) != ((long)result));
        regs.DestinationValue = result;
        SetNZ(result);
        regs.CC_V = (VF & 0x8000) != 0;
    }

    public void SUB() //# $160 
    {
        //Subtract the SOURCE operand from the DESTINATION
        //operand and leave the result in the DESTINATION. 
        ushort result = (ushort)(regs.DestinationValue - regs.SourceValue);
        // V is set when the operands differ in sign and the result keeps the source's sign. 0x8000
        // - 1 = 0x7FFF sets V; C compares the exact difference with the 16-bit result, so 0 - 1
        // gives 0xFFFF with C=1.
        ushort VF = (ushort)((regs.SourceValue ^ regs.DestinationValue) & (~(regs.SourceValue) ^ result));
        regs.CC_C = ((long)(uint)regs.DestinationValue - regs.SourceValue) != ((long)result);
        regs.DestinationValue = result;
        SetNZ(result);
        regs.CC_V = (VF & 0x8000) != 0;
    }

    /// <summary>
    /// ANDs source and destination only to set N and Z, clears V and stores nothing; C is
    /// untouched.
    /// </summary>
    public void BIT()
    {
        ushort result = (ushort)(regs.SourceValue & regs.DestinationValue);
        SetNZ(result);
        regs.CC_V = false;
    }

    /// <summary>
    /// Byte form: flags come from the low byte of the AND.
    /// </summary>
    public void BITB()
    {
        byte result = (byte)(regs.SourceValue & regs.DestinationValue);
        BSetNZ(result);
        regs.CC_V = false;
    }

    /// <summary>
    /// Clears in the destination every bit that is set in the source. Source 0x00FF with
    /// destination 0x1234 gives 0x1200; C is untouched.
    /// </summary>
    public void BIC() //54
    {
        regs.DestinationValue = (ushort)(~regs.SourceValue & regs.DestinationValue);
        SetNZ((ushort)regs.DestinationValue);
        regs.CC_V = false;
    }

    /// <summary>
    /// Byte form. Both values are first reduced to their low bytes, so the stored result has a zero
    /// high byte.
    /// </summary>
    public void BICB()
    {
        regs.SourceValue = (byte)regs.SourceValue;
        regs.DestinationValue = (byte)regs.DestinationValue;
        regs.DestinationValue = (byte)(~regs.SourceValue & regs.DestinationValue);
        BSetNZ((byte)regs.DestinationValue);
        regs.CC_V = false;
    }

    /// <summary>
    /// Sets in the destination every bit set in the source. N and Z follow the word, V is cleared
    /// and C is untouched.
    /// </summary>
    public void BIS() //55
    {
        regs.DestinationValue = (ushort)(regs.SourceValue | regs.DestinationValue);
        SetNZ((ushort)regs.DestinationValue);
        regs.CC_V = false;
    }

    /// <summary>
    /// Only the low bytes are ORed, and the destination's high byte is kept. Destination 0x12F0
    /// with source 0x000F gives 0x12FF.
    /// </summary>
    public void BISB()
    {
        byte result = (byte)(regs.SourceValue | regs.DestinationValue);
        BSetNZ(result);
        regs.CC_V = false;
        regs.DestinationValue = (regs.DestinationValue & 0xFF00) | result;
    }

    /// <summary>
    /// Signed 16x16 multiply. The effective operand (regs.DestinationValue) and regs.R[register]
    /// are sign-extended and multiplied in 32 bits. The high half goes to regs.R[register] and the
    /// low half to regs.R[register | 1]. Example: R2 = 0xFFFE (-2) times 3 gives -6 = 0xFFFFFFFA,
    /// so R2 = 0xFFFF and R3 = 0xFFFA. With an odd register, register | 1 is the same register, so
    /// only the low half remains.
    /// </summary>
    public void MUL()
    {
        int sourceValue = regs.DestinationValue;
        int register = regs.fetched.register_index;
        int destination = regs.R[register];
        if ((sourceValue >> 15 & 1) != 0)
            sourceValue |= unchecked((int)0xFFFF0000);  //sign extend to 32 bits
        if ((destination >> 15 & 1) != 0)
            destination |= unchecked((int)0xFFFF0000);
        // Two values within -32768..32767 cannot overflow an int product, so no wider type is
        // needed.
        int product = destination * sourceValue;
        regs.R[register] = (ushort)(product >> 16);
        regs.R[register | 1] = (ushort)(product & 0xffff);
        regs.CC_N = product < 0;
        regs.CC_Z = product == 0;
        regs.CC_V = false;
        // C reports that the product does not fit in 16 signed bits, e.g. 200 * 200 = 40000 sets
        // C, while -6 does not. V is always cleared.
        regs.CC_C = product > 32767 || product < -32768;
    }

    /// <summary>
    /// Signed 32-by-16 division. The dividend is regs.R[register] (high) joined with
    /// regs.R[register | 1] (low), and the divisor is the effective operand. The quotient goes to
    /// regs.R[register] and the remainder to regs.R[register | 1], carrying the dividend's sign
    /// since C# division truncates toward zero. So 7 / 2 gives 3 and 1, and -7 / 2 gives -3 and -1
    /// (0xFFFF).
    /// </summary>
    public void DIV()
    {
        int register = regs.fetched.register_index;
        int destinationValue = (regs.R[register] << 16) | regs.R[(register | 1)];   //32bit value registers 5 /6
        int sourceValue = regs.DestinationValue;
        int result;

        // Division by zero leaves both registers untouched and reports V, Z and C with N clear.
        if (sourceValue == 0)
        {
            regs.CC_N = false;
            regs.CC_V = regs.CC_Z = regs.CC_C = true;
            return;
        }

        // Dividend int.MinValue with divisor word 0xFFFF (-1 once sign-extended) is answered
        // before dividing, because int.MinValue / -1 throws OverflowException in C#. The registers
        // stay as they were, N is set and V, Z, C are cleared.
        if (destinationValue == -2147483648 && sourceValue == 0xFFFF)   //Div fix for the cpp_dos2.bin file
        {
            regs.CC_N = true;
            regs.CC_V = regs.CC_Z = regs.CC_C = false;
            return;
        }


        //Sign extend to 32 bits
        if ((sourceValue & 0x8000) != 0)
            sourceValue |= unchecked((int)0xFFFF0000);


        // Keeps the dividend negative whenever the high register has bit 15 set.
        if ((regs.R[(register)] & 0x8000) != 0)
            destinationValue|= unchecked((int)0x80000000);

        result = destinationValue / sourceValue;
        regs.CC_N = result < 0;

        // A quotient outside -32768..32767 leaves both registers unchanged, sets V and clears C. N
        // keeps the quotient's sign, and Z is set only when the quotient's low 31 bits are zero.
        if (result > 32767 || result < -32768)
        {
            regs.CC_V = true;
            regs.CC_C = regs.CC_Z = false;

            if ((result & 0x7FFFFFFF) == 0)
                regs.CC_Z = true;

            return;
        }

        regs.R[(register)] = (ushort)(result & 0xffff);
        // The remainder is dividend minus divisor times quotient, taken before any register is
        // overwritten, because destinationValue and sourceValue are local copies.
        regs.R[(register | 1)] = (ushort)((destinationValue - (sourceValue * result)) & 0xffff);
        regs.CC_Z = result == 0;
        regs.CC_V = regs.CC_C = false;
    }

    /// <summary>
    /// A second division routine over the same register pair. It turns both operands into signed
    /// values by subtraction rather than OR-masking, so a divisor word 0xFFFE becomes -2.
    /// </summary>
    public void DIV_JS_VERSION()
    {
        int divider = regs.DestinationValue;
        int register;
        int dividend;
        int quotient;

        // A zero divisor returns at once with N set and V, Z, C cleared, leaving the registers
        // alone.
        if (divider == 0)
        {
            regs.CC_N = true;
            regs.CC_V = regs.CC_Z = regs.CC_C = false;
            return;
        }

        register = regs.fetched.register_index;
        dividend = (regs.R[register] << 16) | regs.R[(register | 1)];

        if ((divider & 0x8000) != 0)
            divider -= D_SPACE; //get signed divider

        // A dividend with bit 31 set is rebuilt as its signed value by subtracting 2^31 from its
        // low 31 bits.
        if ((dividend & 0x80000000) != 0)
            dividend = (int)((dividend & 0x7FFFFFFF) - 0x80000000);    //get signed dividend

        quotient = dividend / divider;

        // An in-range quotient is stored with its remainder, as in DIV. Otherwise the registers
        // are kept and C is set.
        if (quotient >= -32768 && quotient <= 32767)
        {
            regs.R[register] = (ushort)(quotient & 0xffff);
            regs.R[(register | 1)] = (ushort)((dividend - (quotient * divider)) & 0xffff);
            SetNZ((ushort)(quotient >> 16));
            regs.CC_V = regs.CC_C = false;
        }
        else
        {
            SetNZ((ushort)((dividend >> 16 & 0x8000) | (quotient != 0 ? 1 : 0)));

            regs.CC_V = false;
            regs.CC_C = true;

            if ((quotient & 0x7FFFFFFF) == 0)
                regs.CC_Z = true;

            if (divider == -1 && regs.R[register] == 0xfffe)    //extra fix for the cpp_dos2.bin file
                regs.R[register] = regs.R[(register | 1)] = 1;
        }
    }

    /// <summary>
    /// Arithmetic shift of regs.R[register] by the low six bits of the operand, read as a signed
    /// count. Counts 1..31 shift left, and 33..63 shift right by 64 - count, so 62 means right by
    /// 2. The 16-bit result goes back to the same register, N and Z follow it, and C holds the last
    /// bit shifted out.
    /// </summary>
    public void ASH()
    {
        if (regs.DestinationValue < 0)
            return;

        int result = 0;
        int temp_B = 0;
        int count = regs.DestinationValue;

        // Only six bits count, so an operand of 0xFFFE gives 62.
        count &= 63;

        int sourceValue = regs.R[regs.fetched.register_index];
        int sign_bit = (sourceValue >> 15) & 1;
        // The register is sign-extended to 32 bits so that right shifts bring in copies of its
        // sign.
        sourceValue = (sign_bit != 0) ? regs.R[regs.fetched.register_index] | unchecked((int)0xFFFF0000) : regs.R[regs.fetched.register_index];

        if (count == 0)
        {
            result = sourceValue;
            // Count 0 leaves the value as it was and clears V and C; N and Z are still set from it
            // at the end.
            regs.CC_V = regs.CC_C = false;
        }
        else if (count <= 15)
        {
            // temp_B gathers the bits pushed out above bit 15, e.g. 0x4000 shifted by 1 gives
            // result 0x8000 and temp_B 0.
            result = sourceValue << count;
            temp_B = (sourceValue >> (16 - count)) & 0xFFFF;

            // V is set when the pushed-out bits are not all copies of the new bit 15. For 0x4000
            // << 1 the new sign is 1 but temp_B is 0, so V=1, and C, the lowest pushed-out bit, is
            // 0.
            if ((result & 0x8000) != 0)
                regs.CC_V = temp_B != 0xFFFF;
            else
                regs.CC_V = temp_B != 0;

            regs.CC_C = (temp_B & 1) != 0;
        }
        else if (count <= 31)
        {
            // Counts 16..31 push every bit out, so the result is 0 and V is set for any nonzero
            // register.
            result = 0;
            regs.CC_V = sourceValue != 0;
            regs.CC_C = (sourceValue << (count - 16) & 1) != 0;
        }
        else if (count == 32)
        {
            // Count 32 leaves only sign copies: -1 for a negative register and 0 otherwise, with C
            // equal to the sign.
            result = -sign_bit;
            regs.CC_V = false;
            regs.CC_C = sign_bit != 0;
        }
        else
        {
            // Counts 33..63 shift right by 64 - count while filling with the sign. 0x0008 with
            // count 62 gives 0x0002, and C is bit 1 of the original, here 0.
            result = ((sourceValue >> (64 - count)) | ((-sign_bit) << (count - 32)));
            regs.CC_V = false;
            regs.CC_C = ((sourceValue >> (63 - count)) & 1) != 0;
        }

        // Cut back to 16 bits before storing, which drops the sign-extension bits above bit 15.
        result &= 0xFFFF;

        regs.R[regs.fetched.register_index] = (ushort)result;

        SetNZ((ushort)result);
    }

    /// <summary>
    /// Like ASH, but on the 32-bit pair regs.R[register] (high) and regs.R[register | 1] (low).
    /// Example: pair 0x0000:0x8000 shifted left by 1 gives 0x0001:0x0000 with C=0 and V=0. With an
    /// odd register, both reads and both writes use one register, and the low half written last is
    /// what remains.
    /// </summary>
    public void ASHC()
    {
        int count = regs.DestinationValue & 63;
        int result = 0;

        int register = regs.fetched.register_index;
        int r1 = regs.R[register];
        int r2 = 0;

        count &= 63;

        // sign_bit is taken from the high register before the pair is joined, and it drives the
        // sign fill on right shifts.
        int sign_bit = (r1 >> 15) & 1;

        r1 = ((regs.R[register]) << 16) | regs.R[((register) | 1)];

        if (count == 0)
        {
            result = r1;
            regs.CC_V = regs.CC_C = false;
        }
        else if (count <= 31)
        {
            result = (r1 << count);
            // r2 receives the bits pushed out of the top together with sign fill. V is set unless
            // they are all copies of the new bit 31, and C is the last bit pushed out.
            r2 = ((r1 >> (32 - count)) | ((-sign_bit) << count));
            regs.CC_V = r2 != ((result & 0x80000000) != 0 ? -1 : 0);    //set for V if high bit changes; use -1 because all high bits change if neg!
            regs.CC_C = (r2 & 1) != 0;
        }
        else if (count == 32)
        {
            // Count 32 leaves only sign copies in both words, with C equal to the sign.
            result = -sign_bit;
            regs.CC_V = false;
            regs.CC_C = sign_bit != 0;
        }
        else
        {
            // Counts 33..63 are right shifts by 64 - count with sign fill. Count 63 shifts right
            // by 1, and C gets original bit 0.
            result = (r1 >> (64 - count)) | ((-sign_bit) << (count - 32));
            regs.CC_V = false;
            regs.CC_C = ((r1 >> (63 - count)) & 1) != 0;
        }

        // The 32-bit result is split back into the pair. N comes from bit 15 of the new high word,
        // and Z needs both halves zero.
        r2 = regs.R[register] = (ushort)((result >> 16) & 0xffff);
        result = regs.R[register | 1] = (ushort)(result & 0xffff);
        regs.CC_N = ((r2 >> 15) & 1) != 0;
        regs.CC_Z = (result | r2) == 0;
    }

    /// <summary>
    /// XORs the word in regs.R[register] into the effective operand and leaves the result in
    /// regs.DestinationValue. V is cleared and C is untouched.
    /// </summary>
    public void XOR()
    {
        int register = regs.fetched.register_index;
        int result = regs.R[register];
        regs.DestinationValue = (result ^ regs.DestinationValue);
        SetNZ((ushort)regs.DestinationValue);
        regs.CC_V = false;
    }

    /// <summary>
    /// Copies the four floating condition bits of FPS into the CPU condition codes.
    /// </summary>
    public void CFCC() //0xE8
    {
        fppFlags();
    }

    /// <summary>
    /// Clears FPS_D and sets precisionLength to 2, the word count every later float helper uses.
    /// SETD does the reverse with 4, so both settings always change together.
    /// </summary>
    public void SETF() //0xE8+1
    {
        regs.FPP.FPS = (ushort)(regs.FPP.FPS & ~(ushort)FPPStatusRegiser.FPS_D);
        regs.FPP.precisionLength = 2;
    }

    /// <summary>
    /// Clears FPS_L only. fppLDCIF and fppSTCFI read FPS_L to choose between one-word and two-word
    /// integers.
    /// </summary>
    public void SETI() //0xE8+2
    {
        regs.FPP.FPS = (ushort)(regs.FPP.FPS & ~(ushort)FPPStatusRegiser.FPS_L);
    }

    public void LDUP()
    {
        fppTrap((int)FPPExceptionCodes.FEC_OP);
    }

    public void SETD() //0xE8+9
    {
        regs.FPP.FPS = (ushort)(regs.FPP.FPS | (ushort)FPPStatusRegiser.FPS_D);
        regs.FPP.precisionLength = 4;
    }

    public void SETL() //0xE8+10
    {
        regs.FPP.FPS = (ushort)(regs.FPP.FPS | (ushort)FPPStatusRegiser.FPS_L);
    }

    /// <summary>
    /// Loads FPS from the operand word with the bits outside 0xCFFF cleared. precisionLength is
    /// then derived from the loaded FPS_D so the two agree: FPS_D clear gives 2 words, set gives 4.
    /// </summary>
    public void LDFPS()
    {
        int src = readWordByMode();
        regs.FPP.FPS = (ushort)(src & 0xCFFF);
        if ((regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_D) == 0)
        {
            regs.FPP.precisionLength = 2;
        }
        else
        {
            regs.FPP.precisionLength = 4;
        }
    }

    /// <summary>
    /// Stores FPS to a register or memory word through writeWordByMode.
    /// </summary>
    public void STFPS()
    {
        writeWordByMode(regs.FPP.FPS);
    }

    /// <summary>
    /// A register destination receives only FEC. A memory destination gets FEC and then FEA in the
    /// next word, with incrementVirtual wrapping the address inside its 16-bit range.
    /// </summary>
    public void STST()
    {
        if (regs.fetched.DestinationOperand.mode == AdressingMode.Register)
        {
            regs.R[regs.fetched.DestinationOperand.register_addr] = regs.FPP.FEC;
        }
        else
        {
            var address = (uint)cpu.CalculateAbsoluteAddress(false, 32 | 4);
            cpu.WriteWordByVirtualAddress(address, regs.FPP.FEC);
            address = incrementVirtual(address);
            cpu.WriteWordByVirtualAddress(address, regs.FPP.FEA);
        }
    }

    /// <summary>
    /// Zeros the scratch accumulator to precisionLength words and stores it. FPS codes are updated
    /// only when the store did not trap.
    /// </summary>
    public void CLRF()
    {
        fppZero(regs.FPP.scratch);
        if (writeFloatByMode(regs.FPP.scratch))
        {
            fppTest(regs.FPP.scratch);
        }
    }

    /// <summary>
    /// Reads the operand into scratch and sets FPS N and Z from it; nothing is written back.
    /// </summary>
    public void TSTF()
    {
        readFloatByMode(regs.FPP.scratch);
        fppTest(regs.FPP.scratch);
    }

    /// <summary>
    /// A zero exponent turns the whole value into zero, clearing any sign bit; otherwise only the
    /// sign bit is cleared. The result goes back to the same accumulator, or to the address
    /// remembered by readFloatByMode.
    /// </summary>
    public void ABSF()
    {
        readFloatByMode(regs.FPP.scratch);
        if ((regs.FPP.scratch.fnum[0] & RegistersFPP.FPPexpMask) == 0)
        {
            fppZero(regs.FPP.scratch);
        }
        else
        {
            regs.FPP.scratch.fnum[0] = (ushort)(regs.FPP.scratch.fnum[0] & ~RegistersFPP.FPPsignMask);
        }
        if (modifyFloat(regs.FPP.scratch))
        {
            fppTest(regs.FPP.scratch);
        }
    }


    /// <summary>
    /// Same flow as ABSF, but the sign bit is flipped. A zero-exponent value comes out as positive
    /// zero.
    /// </summary>
    public void NEGF()
    {
        readFloatByMode(regs.FPP.scratch);
        if ((regs.FPP.scratch.fnum[0] & RegistersFPP.FPPexpMask) == 0)
        {
            fppZero(regs.FPP.scratch);
        }
        else
        {
            regs.FPP.scratch.fnum[0] = (ushort)(regs.FPP.scratch.fnum[0] ^ RegistersFPP.FPPsignMask);
        }
        if (modifyFloat(regs.FPP.scratch))
        {
            fppTest(regs.FPP.scratch);
        }
    }

    /// <summary>
    /// Multiplies accumulator regs.fetched.fac by the operand in place. Nothing happens when the
    /// operand read trapped.
    /// </summary>
    public void MULF()
    {
        if (readFloatByMode(regs.FPP.scratch))
        {
            fppMultiply(regs.FPP.AC[regs.fetched.fac], regs.FPP.scratch);
        }
    }

    /// <summary>
    /// When fac is even, the integer part goes to the next accumulator (fac 0 pairs with 1) and the
    /// fraction stays in fac. When fac is odd, only the fraction is kept.
    /// </summary>
    public void MODF()
    {
        FPPNumber whole;
        if (readFloatByMode(regs.FPP.scratch))
        {
            if ((regs.fetched.fac & 1) != 0)
            {
                fppMODF(regs.FPP.AC[regs.fetched.fac], null, regs.FPP.scratch);
            }
            else
            {
                whole = regs.FPP.AC[regs.fetched.fac + 1];
                fppMODF(regs.FPP.AC[regs.fetched.fac], whole, regs.FPP.scratch);
            }
        }
    }

    /// <summary>
    /// Adds the operand into accumulator fac in place, once the read succeeded.
    /// </summary>
    public void ADDF()
    {
        if (readFloatByMode(regs.FPP.scratch))
        {
            fppAdd(regs.FPP.AC[regs.fetched.fac], regs.FPP.scratch);
        }
    }

    /// <summary>
    /// Reads the operand straight into accumulator fac, then sets FPS N and Z from it if the read
    /// succeeded.
    /// </summary>
    public void LDF()
    {
        FPPNumber result = regs.FPP.AC[regs.fetched.fac];
        if (readFloatByMode(result))
        {
            fppTest(result);
        }
    }

    /// <summary>
    /// Subtraction is addition with scratch's sign bit flipped, so AC - x is computed as AC + (-x).
    /// </summary>
    public void SUBF()
    {
        if (readFloatByMode(regs.FPP.scratch))
        {
            regs.FPP.scratch.fnum[0] = (ushort)(regs.FPP.scratch.fnum[0] ^ RegistersFPP.FPPsignMask);
            fppAdd(regs.FPP.AC[regs.fetched.fac], regs.FPP.scratch);
        }
    }

    /// <summary>
    /// Compares the operand (scratch) against the accumulator and sets FPS codes only. Neither
    /// value changes, and the CPU codes are left alone.
    /// </summary>
    public void CMPF()
    {
        if (readFloatByMode(regs.FPP.scratch))
        {
            fppCompare(regs.FPP.scratch, regs.FPP.AC[regs.fetched.fac]);
        }
    }

    /// <summary>
    /// Stores accumulator fac to a register or memory operand without touching FPS codes.
    /// </summary>
    public void STF()
    {
        writeFloatByMode(regs.FPP.AC[regs.fetched.fac]);
    }

    /// <summary>
    /// Divides accumulator fac by the operand in place; fppDivide traps on a zero divisor.
    /// </summary>
    public void DIVF()
    {
        ushort expo = (ushort)regs.FPP.AC[regs.fetched.fac].fnum[0];
        if (readFloatByMode(regs.FPP.scratch))
        {
            fppDivide(regs.FPP.AC[regs.fetched.fac], regs.FPP.scratch);
        }
    }

    /// <summary>
    /// Writes the unbiased exponent as a signed word, so a stored exponent of FPPexpBias + 3 gives
    /// 3. It then sets FPS N and Z from that value and copies them to the CPU codes.
    /// </summary>
    public void STEXP()
    {
        int result = ((regs.FPP.AC[regs.fetched.fac].fnum[0] & RegistersFPP.FPPexpMask) >> RegistersFPP.FPPexpShift) - RegistersFPP.FPPexpBias;
        writeWordByMode((ushort)result);
        fppTestInt(result);
        fppFlags();
    }

    /// <summary>
    /// Converts accumulator fac to an integer and stores it; see fppSTCFI.
    /// </summary>
    public void STCFI()
    {
        fppSTCFI(regs.FPP.AC[regs.fetched.fac]);
    }

    /// <summary>
    /// Stores the accumulator in the other precision. precisionLength is flipped with 6 - length (2
    /// becomes 4, 4 becomes 2) for the write and flipped back afterwards. flag records whether
    /// codes still need setting.
    /// </summary>
    public void STCFD()
    {
        int flag = 1;
        fppCopy(regs.FPP.scratch, regs.FPP.AC[regs.fetched.fac]);
        regs.FPP.precisionLength = 6 - regs.FPP.precisionLength;  //update to destination
        //Test to see if double to float
        if (regs.FPP.precisionLength == 4)
        {
            // Widening a float to double: the two extra low words are zeroed.
            regs.FPP.scratch.fnum[2] = regs.FPP.scratch.fnum[3] = 0;
        }
        else if ((regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_T) == 0 && (regs.FPP.scratch.fnum[2] & 0x8000) != 0)
        {
            // Narrowing with rounding on (FPS_T clear) rounds up when the top dropped bit is set.
            // fppIncrement already sets FPS codes through fppPack, so flag = 0 skips the later
            // fppTest.
            fppIncrement(regs.FPP.scratch);
            flag = 0;
        }
        //Write the floating point
        if (writeFloatByMode(regs.FPP.scratch) && flag != 0)
        {
            fppTest(regs.FPP.scratch);
        }
        //Restore the access
        regs.FPP.precisionLength = 6 - regs.FPP.precisionLength;  //back to source
    }

    /// <summary>
    /// Reads a signed exponent word and installs it in accumulator fac; see fppLDEXP.
    /// </summary>
    public void LDEXP()
    {
        int numExp = readWordByMode();
        fppLDEXP(regs.FPP.AC[regs.fetched.fac], numExp);
    }

    /// <summary>
    /// Loads an integer operand into accumulator fac as a floating value; see fppLDCIF.
    /// </summary>
    public void LDCIF()
    {
        fppLDCIF(regs.FPP.AC[regs.fetched.fac]);
    }

    /// <summary>
    /// Loads a value of the other precision into accumulator fac. precisionLength is flipped before
    /// the read so the operand's word count is used, then flipped back on both success and failure.
    /// </summary>
    public void LDCDF()
    {
        var result = regs.FPP.AC[regs.fetched.fac];
        regs.FPP.precisionLength = 6 - regs.FPP.precisionLength;
        if (readFloatByMode(result))
        {
            //Restore access
            regs.FPP.precisionLength = 6 - regs.FPP.precisionLength;
            // After the restore, 4 means the source was a float read into a double.
            if (regs.FPP.precisionLength == 4)
            {
                // Clear the extra words of the double result and test it.
                result.fnum[2] = result.fnum[3] = 0;
                fppTest(result);
            }
            else if ((regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_T) == 0 && (result.fnum[2] & 0x8000) != 0)
            {
                // The source was a double narrowed to float. Round up when truncation is off and
                // the top dropped bit is set; fppIncrement sets the FPS codes itself.
                fppIncrement(result);
            }
            else
            {
                fppTest(result);
            }
            // The two low words are cleared after either path, leaving a float-length value.
            result.fnum[2] = result.fnum[3] = 0;
        }
        else
        {
            // A failed read still restores precisionLength, so the next instruction sees the
            // original precision.
            regs.FPP.precisionLength = 6 - regs.FPP.precisionLength;
        }
    }

    /// <summary>
    /// Copies FPS bits 3..0 into CPU N, Z, V and C. It is used after operations whose FPS codes
    /// must also show in the CPU codes.
    /// </summary>
    private void fppFlags()
    {
        regs.CC_N = ((regs.FPP.FPS >> 3) & 1) != 0;
        regs.CC_Z = ((regs.FPP.FPS >> 2) & 1) != 0;
        regs.CC_V = ((regs.FPP.FPS >> 1) & 1) != 0;
        regs.CC_C = ((regs.FPP.FPS >> 0) & 1) != 0;
    }

    /// <summary>
    /// Advances a virtual address by one word, keeping bit 16 and wrapping the low 16 bits. 0x1FFFE
    /// becomes 0x10000, and 0x0FFFE becomes 0x00000.
    /// </summary>
    private uint incrementVirtual(uint virtualAddress)
    {
        return ((virtualAddress & 0x10000) | ((virtualAddress + 2) & 0xffff));
    }

    /// <summary>
    /// Clears only the first precisionLength words, so a single-precision zero leaves any higher
    /// words as they were.
    /// </summary>
    private void fppZero(FPPNumber number)
    {
        for (int i = regs.FPP.precisionLength - 1; i >= 0; i--)
        {
            number.fnum[i] = 0;
        }
    }

    /// <summary>
    /// Copies precisionLength words from operand into number; the destination comes first in the
    /// argument list.
    /// </summary>
    private void fppCopy(FPPNumber number, FPPNumber operand)
    {
        for (int i = regs.FPP.precisionLength - 1; i >= 0; i--)
        {
            number.fnum[i] = operand.fnum[i];
        }
    }

    /// <summary>
    /// Clears the four FPS condition bits, then sets Z when the exponent field is zero, ignoring
    /// fraction bits, and N when the sign bit is set.
    /// </summary>
    private void fppTest(FPPNumber number)
    {
        regs.FPP.FPS = (ushort)(regs.FPP.FPS & (~((ushort)FPPStatusRegiser.FPS_C | (ushort)FPPStatusRegiser.FPS_V | (ushort)FPPStatusRegiser.FPS_Z | (ushort)FPPStatusRegiser.FPS_N)));
        if ((number.fnum[0] & RegistersFPP.FPPexpMask) == 0)
        {
            regs.FPP.FPS = (ushort)(regs.FPP.FPS | (ushort)FPPStatusRegiser.FPS_Z);
        }
        if ((number.fnum[0] & RegistersFPP.FPPsignMask) != 0)
        {
            regs.FPP.FPS = (ushort)(regs.FPP.FPS | (ushort)FPPStatusRegiser.FPS_N);
        }
    }

    /// <summary>
    /// Compares src1 with src2 and sets FPS Z when they are equal, or N when src1 is smaller. Two
    /// values whose exponents are both zero compare equal whatever their other bits. With different
    /// signs compare starts at 1, and the sign test below flips it, so a negative src1 against a
    /// positive src2 gives N.
    /// </summary>
    private void fppCompare(FPPNumber src1, FPPNumber src2)
    {
        int i;
        int compare = 0;
        regs.FPP.FPS = (ushort)(regs.FPP.FPS & (~((ushort)FPPStatusRegiser.FPS_C | (ushort)FPPStatusRegiser.FPS_V | (ushort)FPPStatusRegiser.FPS_Z | (ushort)FPPStatusRegiser.FPS_N)));
        if (((src1.fnum[0] | src2.fnum[0]) & RegistersFPP.FPPexpMask) != 0)
        {
            if (((src1.fnum[0] ^ src2.fnum[0]) & RegistersFPP.FPPsignMask) != 0)
            {//Signs are different
                compare = 1;
            }
            else
            {
                // Same signs: compare the exponent-and-fraction word first, then the remaining
                // words in order, stopping at the first difference. The magnitude difference is
                // negated afterwards when both values are negative.
                compare = (src1.fnum[0] & ~RegistersFPP.FPPsignMask) - (src2.fnum[0] & ~RegistersFPP.FPPsignMask);
                if (compare == 0)
                {
                    for (i = 1; i < regs.FPP.precisionLength; i++)
                    {
                        compare = src1.fnum[i] - src2.fnum[i];
                        if (compare != 0)
                            break;
                    }
                }
            }
        }
        if (compare == 0)
        {
            regs.FPP.FPS = (ushort)(regs.FPP.FPS | (ushort)FPPStatusRegiser.FPS_Z);
            return;
        }
        if ((src1.fnum[0] & RegistersFPP.FPPsignMask) != 0)
        {
            compare = -compare;
        }
        if (compare < 0)
        {
            regs.FPP.FPS = (ushort)(regs.FPP.FPS | (ushort)FPPStatusRegiser.FPS_N);
        }
    }

    /// <summary>
    /// Integer version of fppTest. It clears the four codes and sets N for a negative operand or Z
    /// for zero.
    /// </summary>
    private void fppTestInt(int operand)
    {
        regs.FPP.FPS = (ushort)(regs.FPP.FPS & ~((ushort)FPPStatusRegiser.FPS_C | (ushort)FPPStatusRegiser.FPS_V | (ushort)FPPStatusRegiser.FPS_Z | (ushort)FPPStatusRegiser.FPS_N));
        if (operand < 0)
        {
            regs.FPP.FPS = (ushort)(regs.FPP.FPS | (ushort)FPPStatusRegiser.FPS_N);
        }
        if (operand == 0)
        {
            regs.FPP.FPS = (ushort)(regs.FPP.FPS | (ushort)FPPStatusRegiser.FPS_Z);
        }
    }

    /// <summary>
    /// Delegates to cpu.fppTrap. Every call in this class discards the returned value.
    /// </summary>
    private bool fppTrap(int code)
    {
        return cpu.fppTrap(code);
    }

    /// <summary>
    /// Stores a 16-bit value into the register operand or, for other modes, at the address from
    /// cpu.CalculateAbsoluteAddress. data is masked to 16 bits first.
    /// </summary>
    private void writeWordByMode(int data)
    {
        data &= 65535;
        if (regs.fetched.DestinationOperand.mode == AdressingMode.Register)
        {
            regs.R[regs.fetched.DestinationOperand.register_addr] = (ushort)data;
        }
        else
        {
            int address = cpu.CalculateAbsoluteAddress(false, 32 | 2);
            cpu.WriteWordByVirtualAddress((uint)address, (ushort)data);
        }
    }

    /// <summary>
    /// Fetches a 16-bit operand from a register or from memory, computing the address like
    /// writeWordByMode but with a different access argument.
    /// </summary>
    private int readWordByMode()
    {
        int src;
        if (regs.fetched.DestinationOperand.mode == AdressingMode.Register)
        {
            src = regs.R[regs.fetched.DestinationOperand.register_addr];
        }
        else
        {
            var address = (uint)cpu.CalculateAbsoluteAddress(false, 16 | 2);
            src = cpu.ReadWordByVirtualAddress(address);
        }
        return src;
    }

    /// <summary>
    /// Writes modeLength words, so the word count follows the last getFloatVirtualByMode call
    /// rather than precisionLength.
    /// </summary>
    private void writeFloatByVirtual(uint virtualAddress, FPPNumber number)
    {
        for (uint i = 0; i < regs.FPP.modeLength; i++)
        {
            cpu.WriteWordByVirtualAddress(virtualAddress, (ushort)number.fnum[i]);
            virtualAddress = incrementVirtual(virtualAddress);
        }
    }

    /// <summary>
    /// Reads modeLength words and zero-fills up to precisionLength, so an immediate operand of one
    /// word has its low words cleared.
    /// </summary>
    private bool readFloatByVirtual(FPPNumber number, uint virtualAddress)
    {
        uint i = 0;
        for (; i < regs.FPP.modeLength; i++)
        {
            number.fnum[i] = cpu.ReadWordByVirtualAddress(virtualAddress);
            virtualAddress = incrementVirtual(virtualAddress);
        }
        while (i < regs.FPP.precisionLength)
        {
            number.fnum[i++] = 0;
        }
        // A value with the sign set and a zero exponent traps with FEC_UNDFV when FPS_IUV is
        // enabled. It returns false after the words have already been stored in number.
        if ((number.fnum[0] & RegistersFPP.FPPsignMask) != 0 && ((number.fnum[0] & RegistersFPP.FPPexpMask) == 0) && (regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_IUV) != 0)
        {
            fppTrap((int)FPPExceptionCodes.FEC_UNDFV);
            return false;
        }
        return true;
    }

    /// <summary>
    /// An immediate operand supplies one word whatever the precision; other modes supply
    /// precisionLength words.
    /// </summary>
    private uint getFloatVirtualByMode()
    {
        if (regs.fetched.DestinationOperand.mode == AdressingMode.Immediate)
        {
            regs.FPP.modeLength = 1;
        }
        else
        {
            regs.FPP.modeLength = regs.FPP.precisionLength;
        }
        // The size passed is modeLength * 2 bytes, e.g. 8 for a double.
        return (uint)cpu.CalculateAbsoluteAddress(false, regs.FPP.modeLength << 1);
    }

    /// <summary>
    /// In register mode the operand is accumulator register_addr. Numbers 6 and 7 have no
    /// accumulator here, so they raise FEC_OP and return false, and callers then skip their FPS
    /// update.
    /// </summary>
    private bool writeFloatByMode(FPPNumber number)
    {
        if (regs.fetched.DestinationOperand.mode == AdressingMode.Register)
        {
            if (regs.fetched.DestinationOperand.register_addr < 6)
            {
                fppCopy(regs.FPP.AC[regs.fetched.DestinationOperand.register_addr], number);
            }
            else
            {
                fppTrap((int)FPPExceptionCodes.FEC_OP);
                return false;
            }
        }
        else
        {
            uint address = getFloatVirtualByMode();
            writeFloatByVirtual(address, number);
        }
        return true;
    }

    /// <summary>
    /// Mirror of writeFloatByMode for reads. A memory read also records its address in
    /// modifyAddress for a following modifyFloat.
    /// </summary>
    private bool readFloatByMode(FPPNumber number)
    {
        uint virtualAddress;
        bool success = true;
        if (regs.fetched.DestinationOperand.mode == AdressingMode.Register)
        {
            if (regs.fetched.DestinationOperand.register_addr < 6)
            {
                fppCopy(number, regs.FPP.AC[regs.fetched.DestinationOperand.register_addr]);
            }
            else
            {
                fppTrap((int)FPPExceptionCodes.FEC_OP);
                return false;
            }
        }
        else
        {
            virtualAddress = getFloatVirtualByMode();
            success = readFloatByVirtual(number, virtualAddress);
            modifyAddress = virtualAddress;
        }
        return success;
    }

    /// <summary>
    /// Writes a read-modify-write result back to where readFloatByMode found it, without computing
    /// the address again. The register path repeats the accumulator checks.
    /// </summary>
    private bool modifyFloat(FPPNumber number)
    {
        if (regs.fetched.DestinationOperand.mode == AdressingMode.Register)
        {
            if (regs.fetched.DestinationOperand.register_addr < 6)
            {
                fppCopy(regs.FPP.AC[regs.fetched.DestinationOperand.register_addr], number);
            }
            else
            {
                fppTrap((int)FPPExceptionCodes.FEC_OP);
                return false;
            }
        }
        else
        {
            writeFloatByVirtual(modifyAddress, number);
        }
        return true;
    }

    /// <summary>
    /// Multiplies number by operand in place. The biased exponents are summed less one bias, both
    /// fractions get their hidden bit, and the words are multiplied schoolbook style into
    /// regs.FPP.result, with the partial product of words i and j landing at index i + j. The
    /// product is then rounded unless FPS_T is set, moved back into number and packed. Operand's
    /// first word is also left holding its hidden bit in place of sign and exponent.
    /// </summary>
    private void fppMultiply(FPPNumber number, FPPNumber operand)
    {
        try
        {
            int i;
            int j;
            int result;
            int expoNumber = (number.fnum[0] & RegistersFPP.FPPexpMask) >> RegistersFPP.FPPexpShift;
            int expoOperand = (operand.fnum[0] & RegistersFPP.FPPexpMask) >> RegistersFPP.FPPexpShift;

            //Trap for zero times zero
            if (expoOperand == 0 || expoNumber == 0)
            {
                // A zero on either side gives an exact zero with Z set, skipping the multiply.
                fppZero(number);
                fppTest(number);
                return;
            }
            //Zero the scratch register for the result
            for (i = regs.FPP.result.Length - 1; i >= 0; i--)
            {
                regs.FPP.result[i] = 0;
            }
            // Product sign is the XOR of the two sign bits: negative times negative gives
            // positive.
            int signResult = (number.fnum[0] ^ operand.fnum[0]) & RegistersFPP.FPPsignMask;
            expoNumber += expoOperand - RegistersFPP.FPPexpBias;
            number.fnum[0] = (ushort)((number.fnum[0] & RegistersFPP.FPPfractionMask) | RegistersFPP.FPPhiddenMask);
            operand.fnum[0] = (ushort)((operand.fnum[0] & RegistersFPP.FPPfractionMask) | RegistersFPP.FPPhiddenMask);
            for (i = regs.FPP.precisionLength - 1; i >= 0; i--)
            {
                result = 0;
                for (j = regs.FPP.precisionLength - 1; j >= 0; j--)
                {
                    // result carries into the next higher index. After the inner loop j is -1, so
                    // a leftover carry lands at index i - 1.
                    result += number.fnum[i] * operand.fnum[j] + regs.FPP.result[i + j];
                    regs.FPP.result[i + j] = (ushort)(result & RegistersFPP.FPPwordMask);
                    result = (result >> RegistersFPP.FPPwordBits) & RegistersFPP.FPPwordMask;
                }
                if (result != 0)
                {
                    regs.FPP.result[i + j] = (ushort)(regs.FPP.result[i + j] + result);
                }
            }
            //Round
            if ((regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_T) == 0)
            {
                // Rounding adds one unit just below the last kept bit. Its position depends on
                // whether the product needs the 8-bit or the 7-bit shift below, hence
                // 0x0080/0x0100 versus 0x0040/0x0080.
                if ((regs.FPP.result[0] & 0x8000) != 0)
                {
                    if ((regs.FPP.result[regs.FPP.precisionLength - 1] & 0x0080) != 0)
                    {
                        fppAddSmall(regs.FPP.result, 0x0100);
                    }
                }
                else
                {
                    if ((regs.FPP.result[regs.FPP.precisionLength - 1] & 0x0040) != 0)
                    {
                        fppAddSmall(regs.FPP.result, 0x0080);
                    }
                }
            }
            //Normalize
            if ((regs.FPP.result[0] & 0x8000) != 0)
            {
                // A product with its top bit set is moved right by 8 bits.
                fppCopyRightShift(number.fnum, regs.FPP.result, 8);
            }
            else
            {
                fppCopyRightShift(number.fnum, regs.FPP.result, 7);
                // A product without its top bit set is one bit short, so it is shifted one bit
                // less and the exponent drops by one.
                expoNumber--;
            }
            fppPack(number, expoNumber, signResult);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Divides number by operand in place by long division, one quotient word per pass. Each
    /// quotient word is estimated from the top remainder words divided by the operand's top two
    /// words and capped at the largest word value. The estimate is then multiplied back and
    /// subtracted; if that leaves a borrow, the estimate is lowered by one and the operand added
    /// back.
    /// </summary>
    private void fppDivide(FPPNumber number, FPPNumber operand)
    {
        try
        {
            // A zero divisor exponent traps with FEC_DZRO and leaves number unchanged.
            if (((operand.fnum[0] & RegistersFPP.FPPexpMask) >> RegistersFPP.FPPexpShift) == 0)
            {
                fppTrap((int)FPPExceptionCodes.FEC_DZRO);
                return;
            }

            int count;
            int word;
            int scratch;
            int quotient;

            int numberExponent = (number.fnum[0] & RegistersFPP.FPPexpMask) >> RegistersFPP.FPPexpShift;

            // Zero divided by anything gives zero with Z set.
            if (numberExponent == 0)
            {
                fppZero(number);
                fppTest(number);
                return;
            }

            int numberSign = (number.fnum[0] ^ operand.fnum[0]) & RegistersFPP.FPPsignMask;

            // The biased exponents subtract, with the bias added back so the result stays biased.
            numberExponent -= ((operand.fnum[0] & RegistersFPP.FPPexpMask) >> RegistersFPP.FPPexpShift) - RegistersFPP.FPPexpBias;

            number.fnum[0] = (ushort)((number.fnum[0] & RegistersFPP.FPPfractionMask) | RegistersFPP.FPPhiddenMask);
            operand.fnum[0] = (ushort)((operand.fnum[0] & RegistersFPP.FPPfractionMask) | RegistersFPP.FPPhiddenMask);
            for (count = regs.FPP.result.Length - 1; count >= 0; count--)
            {
                regs.FPP.result[count] = 0;
            }


            // If the dividend fraction is smaller than the divisor's, it is shifted one bit
            // further so the first quotient word is normalised; otherwise the exponent rises by
            // one.
            if (fppCompareWords(number, operand) < 0)
            {
                fppCopyShiftLeft(regs.FPP.result, number.fnum, 8);
            }
            else
            {
                fppCopyShiftLeft(regs.FPP.result, number.fnum, 7);
                numberExponent++;
            }


            long scratch2 = ((long)operand.fnum[0] * (long)RegistersFPP.FPPwordBase) + operand.fnum[1];
            quotient = (int)Math.Floor((float)((regs.FPP.result[0] * (long)RegistersFPP.FPPwordBase + regs.FPP.result[1]) / scratch2));

            for (word = 0; word < regs.FPP.precisionLength; word++)
            {
                if (word > 0)
                {
                    quotient = (int)Math.Floor((float)((((regs.FPP.result[word - 1] * RegistersFPP.FPPwordBase) + regs.FPP.result[word]) * (long)RegistersFPP.FPPwordBase + regs.FPP.result[word + 1]) / scratch2));
                }

                if (quotient >= RegistersFPP.FPPwordBase)
                {
                    quotient = (ushort)(RegistersFPP.FPPwordBase - 1);
                }

                scratch = 0;

                for (count = regs.FPP.precisionLength - 1; count >= 0; count--)
                {
                    // Subtracts quotient times operand from the remainder words, propagating a
                    // signed borrow in scratch.
                    scratch += regs.FPP.result[word + count] - quotient * operand.fnum[count];
                    regs.FPP.result[word + count] = scratch & RegistersFPP.FPPwordMask;
                    scratch = (int)Math.Floor((float)((scratch - regs.FPP.result[word + count]) / RegistersFPP.FPPwordBase));
                }

                if (scratch != 0)
                {
                    // A leftover borrow means the estimate was one too large, so it is lowered and
                    // the operand added back once.
                    if (word == 0 || (regs.FPP.result[word - 1] += scratch) != 0)
                    {
                        quotient--;
                        scratch = 0;
                        for (count = regs.FPP.precisionLength - 1; count >= 0; count--)
                        {
                            scratch += regs.FPP.result[word + count] + operand.fnum[count];
                            regs.FPP.result[word + count] = (ushort)(scratch & RegistersFPP.FPPwordMask);
                            scratch = (scratch >> RegistersFPP.FPPwordBits) & RegistersFPP.FPPwordMask;
                        }
                    }
                }
                number.fnum[word] = (ushort)quotient;
            }

            //Round
            if ((regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_T) == 0)
            {
                // Rounding estimates one more quotient word from the final remainder and adds one
                // unit when that word's top bit is set.
                quotient = (int)Math.Floor((float)((((regs.FPP.result[word - 1] * RegistersFPP.FPPwordBase) + regs.FPP.result[word]) * (long)RegistersFPP.FPPwordBase + regs.FPP.result[word + 1]) / scratch2));
                if (quotient >= RegistersFPP.FPPwordBase)
                {
                    quotient = (ushort)(RegistersFPP.FPPwordBase - 1);
                }

                if ((quotient & 0x8000) != 0)
                {
                    fppAddSmall(number.fnum, 1);
                }
            }


            fppPack(number, numberExponent, numberSign);
        }
        catch (Exception)
        {
        }

    }

    /// <summary>
    /// Multiplies like fppMultiply, then splits the product at the binary point given by the
    /// exponent. The integer part goes to whole when it is not null, and the fraction is
    /// renormalised into number; both are packed with the product's sign.
    /// </summary>
    private void fppMODF(FPPNumber number, FPPNumber whole, FPPNumber operand)
    {
        int i;
        int j;
        int result;

        int expoNumber = (number.fnum[0] & RegistersFPP.FPPexpMask) >> RegistersFPP.FPPexpShift;
        int expoOperand = (operand.fnum[0] & RegistersFPP.FPPexpMask) >> RegistersFPP.FPPexpShift;

        // A zero on either side clears the fraction, sets its codes and clears whole too.
        if (expoOperand == 0 || expoNumber == 0)
        {
            fppZero(number);
            fppTest(number);
            if (whole != null) fppZero(whole);
            return;
        }

        for (i = regs.FPP.result.Length - 1; i >= 0; i--)
        {
            regs.FPP.result[i] = 0;
        }

        int signNumber = (number.fnum[0] ^ operand.fnum[0]) & RegistersFPP.FPPsignMask;

        expoNumber += expoOperand - RegistersFPP.FPPexpBias;
        number.fnum[0] = (ushort)((number.fnum[0] & RegistersFPP.FPPfractionMask) | RegistersFPP.FPPhiddenMask);
        operand.fnum[0] = (ushort)((operand.fnum[0] & RegistersFPP.FPPfractionMask) | RegistersFPP.FPPhiddenMask);

        for (i = regs.FPP.precisionLength - 1; i >= 0; i--)
        {
            result = 0;
            for (j = regs.FPP.precisionLength - 1; j >= 0; j--)
            {
                result += number.fnum[i] * operand.fnum[j] + regs.FPP.result[i + j];
                regs.FPP.result[i + j] = (ushort)(result & RegistersFPP.FPPwordMask);
                result = (result >> RegistersFPP.FPPwordBits) & RegistersFPP.FPPwordMask;
            }
            if (result != 0)
            {
                regs.FPP.result[i + j] = (ushort)(regs.FPP.result[i + j] + result);
            }
        }

        //Handle rounding
        if ((regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_T) == 0)
        {
            // Rounding applies only when the integer part has fewer than 8 bits. The rounding bit
            // moves right one place per integer bit, e.g. 3 integer bits test 0x10 and add 0x20 in
            // the last word.
            i = expoNumber - RegistersFPP.FPPexpBias;
            if (i < 8)
            {
                if (i <= 0)
                {
                    // For a value below 1, the position depends only on whether the product's top
                    // bit is set.
                    i = (regs.FPP.result[0] & 0x8000) == 0 ? 1 : 0;
                }
                if ((regs.FPP.result[regs.FPP.precisionLength - 1] & (0x80 >> i)) != 0)
                {
                    fppAddSmall(regs.FPP.result, (ushort)(0x100 >> i));
                }
            }
        }

        //Handle whole, if any exists
        if ((regs.FPP.result[0] & 0x8000) != 0)
        {
            // i is 1 when the product lacks its top bit. That one-bit shortfall is subtracted from
            // the exponent for both parts.
            i = 0;
        }
        else
        {
            i = 1;
        }

        if (whole != null)
        {
            // There is no integer part when the adjusted exponent is at or below the bias, i.e.
            // the product is below 1.
            if (((expoNumber - i) <= RegistersFPP.FPPexpBias))
            {
                fppZero(whole);
            }
            else
            {
                // Copies exactly the integer bits, counted from the product's leading bit, into
                // whole, then packs them.
                fppCopyRightBits(whole, regs.FPP.result, 8 - i, expoNumber - RegistersFPP.FPPexpBias);
                fppPack(whole, expoNumber - i, signNumber);
            }
        }

        // An exponent of 256 or more makes every product bit part of the integer. The fraction
        // becomes zero, and FPS reports Z and V.
        if ((expoNumber - i) >= 256)
        {
            fppZero(number);
            regs.FPP.FPS = (ushort)((regs.FPP.FPS & ~(ushort)FPPStatusRegiser.FPS_CC) | (ushort)FPPStatusRegiser.FPS_Z | (ushort)FPPStatusRegiser.FPS_V);
            return;
        }

        //Handle fractional part
        if ((expoNumber - i) > RegistersFPP.FPPexpBias)
        {
            // Finds the first set bit after the integer bits; its position becomes the normalising
            // shift.
            i = fppFindNormal(regs.FPP.result, expoNumber - RegistersFPP.FPPexpBias);
        }

        // No set bit, or one beyond the last stored bit, gives a zero fraction.
        if (i < 0 || i >= (10 + (regs.FPP.precisionLength - 1) * RegistersFPP.FPPwordBits))
        {
            fppZero(number);
            fppTest(number);
            return;
        }

        // Shifts so the found bit sits at index 8 counted from the top of the first word, the same
        // place multiply normalisation produces. The exponent is reduced by the same i.
        if (i != 8)
        {
            if (i < 8)
            {
                fppCopyRightShift(number.fnum, regs.FPP.result, 8 - i);
            }
            else
            {
                fppCopyShiftLeft(number.fnum, regs.FPP.result, (i - 8));
            }
        }
        expoNumber -= i;
        fppPack(number, expoNumber, signNumber);

    }

    /// <summary>
    /// Converts a signed integer to floating form. A register gives one word; memory gives one word
    /// or, with FPS_L set and a non-immediate mode, two words. The integer is placed in the top of
    /// a 32-bit int, reduced to its magnitude if negative, and shifted until normalised while mask
    /// counts down from the integer's bit width. It is then packed with exponent mask + FPPexpBias.
    /// </summary>
    private void fppLDCIF(FPPNumber number)
    {
        int expo;
        int result;
        int scratch;
        int mask = RegistersFPP.FPPwordBits;
        int size = 2;

        scratch = 0;  //Quiet warnings
        if (regs.fetched.DestinationOperand.mode == AdressingMode.Register)
        {
            result = regs.R[regs.fetched.DestinationOperand.register_addr] << RegistersFPP.FPPwordBits;
        }
        else
        {
            size = 2;
            if (((regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_L) != 0) && (regs.fetched.DestinationOperand.mode != AdressingMode.Immediate))
            {
                size = 4;
            }
            uint address = (uint)cpu.CalculateAbsoluteAddress(false, 16 | size);
            scratch = cpu.ReadWordByVirtualAddress(address);
            result = scratch << RegistersFPP.FPPwordBits;
            if (size == 4)
            {
                mask = 32;
                address = incrementVirtual(address);
                scratch = cpu.ReadWordByVirtualAddress(address);
                result |= scratch;
            }
        }
        // The conversion runs only when scratch is not negative; in register mode scratch stays 0.
        if (scratch >= 0)
        {
            fppZero(number);
            // Integer zero gives floating zero with Z set and no packing.
            if (result == 0)
            {
                fppTest(number);
                return;
            }
            expo = 0;
            if ((result & (long)0x80000000) != 0)
            {
                // Negative values become magnitudes. The most negative value keeps only bit 31
                // set, since it has no positive counterpart.
                result = (int)(0x80000000 - (result & 0x7fffffff));
                expo = RegistersFPP.FPPsignMask;
            }
            // With the top byte empty the value fits in the first two words. It is shifted until
            // bit 23 is set, each shift lowering mask by one, after mask first drops by 8 for the
            // skipped byte.
            if ((result & 0xFF000000) == 0)
            {
                mask -= 8;
                while ((result & 0xFF800000) == 0)
                {
                    result <<= 1;
                    mask--;
                }
                number.fnum[0] = (ushort)(result >> RegistersFPP.FPPwordBits);
                number.fnum[1] = (ushort)(result & RegistersFPP.FPPwordMask);
            }
            else
            {
                //Normalize
                while ((result & 0x80000000) == 0)
                {
                    // Larger values are shifted until bit 31 is set, each shift lowering mask by
                    // one.
                    result <<= 1;
                    mask--;
                }
                //Round
                if (regs.FPP.precisionLength == 2 && (regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_T) == 0)
                {
                    // Single precision with rounding on: when bit 7, the first bit dropped, is
                    // set, half a unit is added after a one-bit right shift. If that carries into
                    // bit 31 the exponent grows; otherwise the shift is undone.
                    if ((result & 128) != 0)
                    {
                        if (((result = (int)((uint)result >> 1) + 128) & 0x80000000) == 0)
                        {
                            result <<= 1;
                        }
                        else
                        {
                            mask++;
                        }
                    }
                }
                //Set value
                number.fnum[0] = (ushort)(result >> 8 + 16);
                // fnum[0] above uses result >> 24, since + binds tighter than >>. The three words
                // take bits 31..24, 23..8 and 7..0 of result, the last moved up by 8.
                number.fnum[1] = (ushort)((result >> 8) & RegistersFPP.FPPwordMask);
                number.fnum[2] = (ushort)((result << 8) & RegistersFPP.FPPwordMask);
            }
            //Pack
            fppPack(number, mask + RegistersFPP.FPPexpBias, expo);
        }

    }

    /// <summary>
    /// Converts number to a signed integer of one word, or two when FPS_L is set and the mode is
    /// not immediate. The mantissa with its hidden bit is placed at the top of a 32-bit value and
    /// shifted right by the integer width minus the unbiased exponent. A non-positive shift means
    /// the value does not fit and gives 0 with C and Z, plus an FEC_ICVT trap when FPS_IC is set,
    /// except for exactly the most negative integer.
    /// </summary>
    private void fppSTCFI(FPPNumber number)
    {
        int expo;
        int flags = 0;
        uint result = 0u;
        int size = 1;

        if ((regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_L) != 0 && regs.fetched.DestinationOperand.mode != AdressingMode.Immediate)
        {
            size = 2;
        }
        expo = ((number.fnum[0] & RegistersFPP.FPPexpMask) >> RegistersFPP.FPPexpShift) - RegistersFPP.FPPexpBias;
        // An exponent at or below the bias means a magnitude below 1, so the result is 0 with Z.
        if (expo <= 0)
        {
            result = 0;
            flags |= (int)FPPStatusRegiser.FPS_Z;
        }
        else
        {
            // The hidden bit and the fraction are lined up with bit 31 as the leading one; a
            // double contributes a few more bits from its third word.
            result = (uint)(((number.fnum[0] & RegistersFPP.FPPfractionMask | RegistersFPP.FPPhiddenMask) << 24) | number.fnum[1] << 8);
            if (regs.FPP.precisionLength > 2)
            {
                result |= (uint)(number.fnum[2] >> 8);
            }
            expo = (size * RegistersFPP.FPPwordBits) - expo;
            if (expo > 0)
            {
                result >>= expo;
                // For one-word results the bits below the top word are dropped, truncating toward
                // zero.
                if (size == 1)
                {
                    result &= 0xFFFF0000u;
                }
                if ((number.fnum[0] & RegistersFPP.FPPsignMask) != 0)
                {
                    // Negation as 2^31 minus the magnitude, with bit 31 forced, gives the
                    // two's-complement form. Magnitude 0x00010000 becomes 0xFFFF0000, which is -1
                    // in the top word.
                    result = ((uint)2147483648 - result) | (uint)2147483648;
                    flags |= (int)FPPStatusRegiser.FPS_N;
                }
            }
            else
            {
                if (size == 1)
                {
                    result &= 0xFFFF0000u;
                }

                // A shift of exactly 0 with a negative sign and an empty magnitude is the most
                // negative integer, which exists only as a negative value.
                if (expo == 0 && ((number.fnum[0] & RegistersFPP.FPPsignMask) != 0) && (result & 0x7fffffff) == 0)
                {
                    result = (uint)2147483648;
                    flags |= (int)FPPStatusRegiser.FPS_N;
                }
                else
                {
                    result = 0;
                    if ((regs.FPP.FPS & (int)FPPStatusRegiser.FPS_IC) != 0)
                    {
                        fppTrap((int)FPPExceptionCodes.FEC_ICVT);
                    }
                    flags |= (int)FPPStatusRegiser.FPS_C | (int)FPPStatusRegiser.FPS_Z;
                }
            }
        }

        //Update FPP status and set registers for testing
        if (regs.fetched.DestinationOperand.mode == AdressingMode.Register)
        {
            // A register receives only the top word. FPS codes are replaced by the collected flags
            // and copied to the CPU codes.
            regs.R[regs.fetched.DestinationOperand.register_addr] = (ushort)(result >> RegistersFPP.FPPwordBits);
            regs.FPP.FPS = (ushort)((regs.FPP.FPS & ~(ushort)FPPStatusRegiser.FPS_CC) | flags);
            fppFlags();
            return;
        }

        // Memory gets the top word first and, for two-word results, the low word at the next
        // address.
        var virtualAddress = (uint)cpu.CalculateAbsoluteAddress(false, (32 | (size << 1)));
        cpu.WriteWordByVirtualAddress(virtualAddress, (ushort)((result >> RegistersFPP.FPPwordBits) & RegistersFPP.FPPwordMask));
        if (size > 1)
        {
            virtualAddress = incrementVirtual(virtualAddress);
            cpu.WriteWordByVirtualAddress(virtualAddress, (ushort)(result & RegistersFPP.FPPwordMask));
        }
        regs.FPP.FPS = (ushort)((regs.FPP.FPS & ~(ushort)FPPStatusRegiser.FPS_CC) | flags);
        fppFlags();
    }

    /// <summary>
    /// Returns the position, counted from the top of number[0], of the first set bit at or after
    /// start. It returns -1 when none remains within precisionLength words; e.g. a first set bit
    /// three places past start returns start + 3.
    /// </summary>
    private int fppFindNormal(int[] number, int start)
    {
        int word;
        int bit;
        word = (int)Math.Floor((float)(start / RegistersFPP.FPPwordBits));
        bit = start % RegistersFPP.FPPwordBits;
        for (; word < regs.FPP.precisionLength; word++)
        {
            int scratch = number[word] << bit;
            scratch &= RegistersFPP.FPPwordMask;
            if (scratch != 0)
            {
                while ((scratch & 0x8000) == 0)
                {
                    scratch <<= 1;
                    bit++;
                }
                return ((word * RegistersFPP.FPPwordBits) + bit);
            }
            bit = 0;
        }
        return -1;
    }

    /// <summary>
    /// Copies end bits of source, starting shift bits from the top of source[0], into number
    /// left-aligned. Bits past the end are masked off, and whole words past it are zeroed; fppMODF
    /// uses it to pull out the integer part.
    /// </summary>
    private void fppCopyRightBits(FPPNumber number, int[] source, int shift, int end)
    {
        int i;
        int word;
        int bit;
        int scratch;
        scratch = 0;
        word = (int)Math.Floor((float)(shift / RegistersFPP.FPPwordBits));
        bit = shift % RegistersFPP.FPPwordBits;
        end += shift;
        for (i = 0; i < regs.FPP.precisionLength; i++)
        {
            if (end <= 0)
            {
                number.fnum[i] = 0;
            }
            else
            {
                if (word < regs.FPP.precisionLength)
                {
                    scratch |= source[word++];
                }
                end -= RegistersFPP.FPPwordBits;
                if (end < 0)
                {
                    scratch &= RegistersFPP.FPPwordMask << (bit - end);
                }
                number.fnum[i] = (ushort)((scratch >> bit) & RegistersFPP.FPPwordMask);
                scratch <<= RegistersFPP.FPPwordBits;
            }
        }
    }

    /// <summary>
    /// Adds operand to number in place. Zeros are handled first. Otherwise both fractions get their
    /// hidden bit, and the one with the smaller exponent is shifted right to align, with the bit
    /// shifted out kept as a guard bit unless FPS_T is set. Same signs add and renormalise right on
    /// carry; opposite signs subtract the smaller magnitude from the larger, take the larger's sign
    /// and renormalise left.
    /// </summary>
    private void fppAdd(FPPNumber number, FPPNumber operand)
    {
        int numberSign;
        int operandSign;
        int guardBit = 0;
        int numberExponent = (number.fnum[0] & RegistersFPP.FPPexpMask) >> RegistersFPP.FPPexpShift;
        int operandExponent = (operand.fnum[0] & RegistersFPP.FPPexpMask) >> RegistersFPP.FPPexpShift;

        //Trap for add of zero
        if (operandExponent == 0)
        {
            // Adding zero leaves number as it is, except that a zero number is fully cleared.
            if (numberExponent == 0)
            {
                fppZero(number);
            }
            fppTest(number);
            return;
        }
        // A zero number takes the operand unchanged.
        if (numberExponent == 0)
        {
            fppCopy(number, operand);
            fppTest(number);
            return;
        }
        // Signs are saved before the first words are overwritten with hidden-bit fractions.
        numberSign = number.fnum[0] & RegistersFPP.FPPsignMask;
        operandSign = operand.fnum[0] & RegistersFPP.FPPsignMask;
        number.fnum[0] = (ushort)((number.fnum[0] & RegistersFPP.FPPfractionMask) | RegistersFPP.FPPhiddenMask);
        operand.fnum[0] = (ushort)((operand.fnum[0] & RegistersFPP.FPPfractionMask) | RegistersFPP.FPPhiddenMask);

        if ((numberSign ^ operandSign) == 0)
        {
            //Same signs
            if (numberExponent != operandExponent)
            {
                // The smaller-exponent value is shifted right by the exponent gap, and the result
                // takes the larger exponent.
                if (numberExponent < operandExponent)
                {
                    guardBit = fppShiftRight(number, operandExponent - numberExponent);
                    numberExponent = operandExponent;
                }
                else
                {
                    guardBit = fppShiftRight(operand, numberExponent - operandExponent);
                }
                if ((regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_T) != 0)
                {
                    guardBit = 0;
                }
            }
            fppAddWords(number, operand, guardBit);
            // A carry into the top byte of the first word means the sum outgrew its field. Round
            // on the bit about to be lost, shift right by one and raise the exponent.
            if ((number.fnum[0] & 0xff00) != 0)
            {
                if ((regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_T) == 0 && (number.fnum[regs.FPP.precisionLength - 1] & 1) != 0)
                {
                    fppAddSmall(number.fnum, 1);
                }
                fppShiftRight(number, 1);
                numberExponent++;
            }
        }
        else
        {
            //Opposite signs
            int compare;
            //Equalize exponents
            if (numberExponent == operandExponent)
            {
                // Equal exponents: compare the fractions directly. Exact cancellation gives zero
                // with Z set.
                compare = fppCompareWords(number, operand);
                if (compare == 0)
                {
                    fppZero(number);
                    fppTest(number);
                    return;
                }
            }
            else
            {
                // Unequal exponents already decide which magnitude is larger, so compare is set
                // without comparing words.
                if (numberExponent < operandExponent)
                {
                    guardBit = fppShiftRight(number, operandExponent - numberExponent);
                    numberExponent = operandExponent;
                    compare = -1;
                }
                else
                {
                    guardBit = fppShiftRight(operand, numberExponent - operandExponent);
                    compare = 1;
                }
                if ((regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_T) != 0)
                {
                    guardBit = 0;
                }
            }
            // compare < 0 means operand is larger, so it becomes the minuend and the result takes
            // its sign; operand is overwritten in the process.
            if (compare < 0)
            {
                fppSubtractWords(operand, number, guardBit);
                fppCopy(number, operand);
                numberSign = operandSign;
            }
            else
            {
                fppSubtractWords(number, operand, guardBit);
            }
            //Renormalize
            if ((number.fnum[0] & RegistersFPP.FPPhiddenMask) == 0)
            {
                // Subtraction may clear the hidden bit. Locate the first set bit from index 9 on,
                // shift it up to index 8 and lower the exponent by the same amount; finding none
                // leaves a zero exponent.
                int i = fppFindNormal(number.fnum, 9);
                if (i < 0)
                {
                    numberExponent = 0;
                }
                else
                {
                    fppShiftLeft(number, i - 8);
                    numberExponent -= (i - 8);
                }
            }
        }
        // fppPack rebuilds sign and exponent and sets the FPS codes, including underflow or
        // overflow handling.
        fppPack(number, numberExponent, numberSign);
    }

    /// <summary>
    /// Adds small to the last word and ripples the carry toward word 0, stopping early once no
    /// carry remains. It returns any carry out of word 0.
    /// </summary>
    private int fppAddSmall(int[] number, int small)
    {
        int i;
        int result = small;
        for (i = regs.FPP.precisionLength - 1; result != 0 && i >= 0; i--)
        {
            result += number[i];
            number[i] = (ushort)(result & RegistersFPP.FPPwordMask);
            result >>= RegistersFPP.FPPwordBits;
        }
        return result;
    }

    /// <summary>
    /// Adds operand into number word by word from the last, with guardBit as the initial carry-in.
    /// </summary>
    private void fppAddWords(FPPNumber number, FPPNumber operand, int guardBit)
    {
        int i;
        int result = guardBit;
        for (i = regs.FPP.precisionLength - 1; i >= 0; i--)
        {
            result += number.fnum[i] + operand.fnum[i];
            number.fnum[i] = (ushort)(result & RegistersFPP.FPPwordMask);
            result >>= RegistersFPP.FPPwordBits;
        }
    }

    /// <summary>
    /// Subtracts operand and a borrow-in (guardBit) from number. Masking the shifted difference to
    /// one bit turns a negative word difference into a borrow of 1.
    /// </summary>
    private void fppSubtractWords(FPPNumber number, FPPNumber operand, int guardBit)
    {
        int i;
        int result = guardBit;
        for (i = regs.FPP.precisionLength - 1; i >= 0; i--)
        {
            result = number.fnum[i] - operand.fnum[i] - result;
            number.fnum[i] = (ushort)(result & RegistersFPP.FPPwordMask);
            result = (result >> RegistersFPP.FPPwordBits) & 0x0001;
        }
    }

    /// <summary>
    /// Adds one unit in the last word. The hidden bit is restored first; a carry into the top byte
    /// raises the exponent and shifts right, and fppPack rebuilds sign and exponent and sets the
    /// FPS codes. A zero input is cleared and then incremented with exponent 0.
    /// </summary>
    private void fppIncrement(FPPNumber number)
    {
        int exponent;
        int sign = 0;
        exponent = (number.fnum[0] & RegistersFPP.FPPexpMask) >> RegistersFPP.FPPexpShift;
        if (exponent == 0)
        {
            fppZero(number);
        }
        else
        {
            sign = number.fnum[0] & RegistersFPP.FPPsignMask;
            number.fnum[0] = (ushort)((number.fnum[0] & RegistersFPP.FPPfractionMask) | RegistersFPP.FPPhiddenMask);
        }
        fppAddSmall(number.fnum, 1);
        if ((number.fnum[0] & 0xff00) != 0)
        {
            exponent++;
            fppShiftRight(number, 1);
        }
        fppPack(number, exponent, sign);
    }

    /// <summary>
    /// Replaces the exponent while keeping sign and fraction. The word is read as signed (0xFFFF
    /// gives -1) and biased before fppPack, which handles out-of-range results.
    /// </summary>
    private void fppLDEXP(FPPNumber number, int numberExp)
    {
        int signNumber = number.fnum[0] & RegistersFPP.FPPsignMask;
        number.fnum[0] = (ushort)((number.fnum[0] & RegistersFPP.FPPfractionMask) | RegistersFPP.FPPhiddenMask);
        if ((numberExp & 0x8000) != 0)
        {
            numberExp -= D_SPACE;
        }
        numberExp += RegistersFPP.FPPexpBias;
        fppPack(number, numberExp, signNumber);
    }

    /// <summary>
    /// Rebuilds the first word from sign, exponent and fraction, then replaces the FPS codes. An
    /// exponent of 0 or below is underflow: with FPS_IU set it traps and keeps the low 8 exponent
    /// bits, otherwise the value becomes zero with Z. An exponent of 256 or more is overflow,
    /// handled the same way with FPS_IV, and always adds V. For example, 256 without FPS_IV gives
    /// zero with Z and V.
    /// </summary>
    private void fppPack(FPPNumber number, int numberExp, int numberSign)
    {
        int flags = 0;
        if (numberExp <= 0)
        {
            numberExp &= 0xff;
            if ((regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_IU) != 0)
            {
                fppTrap((int)FPPExceptionCodes.FEC_UNFLO);
                if (numberExp == 0)
                {
                    flags |= (int)FPPStatusRegiser.FPS_Z;
                }
            }
            else
            {
                fppZero(number);
                numberSign = 0;
                numberExp = 0;
                flags |= (int)FPPStatusRegiser.FPS_Z;
            }
        }
        else if (numberExp >= 256)
        {
            numberExp &= 0xff;
            if ((regs.FPP.FPS & (ushort)FPPStatusRegiser.FPS_IV) != 0)
            {
                fppTrap((int)FPPExceptionCodes.FEC_OVFLO);
                if (numberExp == 0)
                {
                    flags |= (int)FPPStatusRegiser.FPS_Z;
                }
            }
            else
            {
                fppZero(number);
                numberSign = 0;
                numberExp = 0;
                flags |= (int)FPPStatusRegiser.FPS_Z;
            }
            flags |= (int)FPPStatusRegiser.FPS_V;
        }
        // Only the fraction bits of the old first word survive; sign and exponent come from the
        // arguments.
        number.fnum[0] = (ushort)(numberSign | (numberExp << RegistersFPP.FPPexpShift) | (number.fnum[0] & RegistersFPP.FPPfractionMask));
        if (numberSign != 0)
        {
            flags |= (int)FPPStatusRegiser.FPS_N;
        }
        regs.FPP.FPS = (ushort)((regs.FPP.FPS & ~(ushort)FPPStatusRegiser.FPS_CC) | flags);
    }

    /// <summary>
    /// Shifts number right by shift bits across precisionLength words and returns the last bit
    /// shifted out, which callers use as a guard bit. A shift of 0 or less changes nothing and
    /// returns 0.
    /// </summary>
    private int fppShiftRight(FPPNumber number, int shift)
    {
        int i;
        int word;
        int bit;
        int guardBit = 0;
        long result = 0;
        if (shift > 0)
        {
            // word is where the source words start after dropping whole words; the remaining
            // part-word shift is handled by bit.
            word = regs.FPP.precisionLength - (int)Math.Floor((float)(shift / RegistersFPP.FPPwordBits));
            bit = shift % RegistersFPP.FPPwordBits;
            if (bit == 0)
            {
                if (word >= 0)
                {
                    guardBit = number.fnum[word] >> RegistersFPP.FPPwordBits - 1;
                }
            }
            else
            {
                if (word > 0)
                {
                    guardBit = number.fnum[--word] >> (bit - 1);
                    result = guardBit >> 1;
                }
                bit = RegistersFPP.FPPwordBits - bit;
            }
            for (i = regs.FPP.precisionLength - 1; i >= 0; i--)
            {
                if (word > 0)
                {
                    result |= (ushort)number.fnum[--word] << bit;
                }
                number.fnum[i] = (ushort)(result & RegistersFPP.FPPwordMask);
                result >>= RegistersFPP.FPPwordBits;
            }
        }
        return guardBit & 1;
    }

    /// <summary>
    /// Shifts number left by shift bits, filling with zeros from beyond the last word.
    /// </summary>
    private void fppShiftLeft(FPPNumber number, int shift)
    {
        int i;
        int word;
        int bit;
        long result = 0;

        word = (int)Math.Floor((float)(shift / RegistersFPP.FPPwordBits));
        bit = RegistersFPP.FPPwordBits - shift % RegistersFPP.FPPwordBits;
        if (word < regs.FPP.precisionLength)
        {
            result = number.fnum[word++];
        }
        for (i = 0; i < regs.FPP.precisionLength; i++)
        {
            result <<= RegistersFPP.FPPwordBits;
            if (word < regs.FPP.precisionLength)
            {
                result |= (ushort)number.fnum[word++];
            }
            number.fnum[i] = (ushort)((result >> bit) & RegistersFPP.FPPwordMask);
        }
    }

    /// <summary>
    /// Same as fppShiftLeft, but reads source and writes number, so fppDivide can load the
    /// remainder buffer already shifted.
    /// </summary>
    private void fppCopyShiftLeft(int[] number, int[] source, int shift)
    {
        int i;
        int word;
        int bit;
        long result = 0;
        word = (int)Math.Floor((float)(shift / RegistersFPP.FPPwordBits));
        bit = RegistersFPP.FPPwordBits - shift % RegistersFPP.FPPwordBits;
        if (word < regs.FPP.precisionLength)
        {
            result = source[word++];
        }
        for (i = 0; i < regs.FPP.precisionLength; i++)
        {
            result <<= RegistersFPP.FPPwordBits;
            if (word < regs.FPP.precisionLength)
            {
                result |= (ushort)source[word++];
            }
            number[i] = (ushort)((result >> bit) & RegistersFPP.FPPwordMask);
        }
    }

    /// <summary>
    /// Copies source into number shifted right by shift bits, skipping whole words first and then
    /// shifting the leftover bits. fppMultiply uses it to move the product into place.
    /// </summary>
    private void fppCopyRightShift(int[] number, int[] source, int shift)
    {
        int i;
        int word;
        long result = 0;
        word = (int)Math.Floor((float)(shift / RegistersFPP.FPPwordBits));
        shift %= RegistersFPP.FPPwordBits;
        for (i = 0; i < regs.FPP.precisionLength; i++)
        {
            if (word < regs.FPP.precisionLength)
            {
                result |= (ushort)source[word++];
            }
            number[i] = (ushort)((result >> shift) & RegistersFPP.FPPwordMask);
            result <<= RegistersFPP.FPPwordBits;
        }
    }

    /// <summary>
    /// Returns the first non-zero word difference, positive when number is larger, or 0 when all
    /// precisionLength words match.
    /// </summary>
    private int fppCompareWords(FPPNumber number, FPPNumber operand)
    {
        int i;
        int result = 0;
        for (i = 0; i < regs.FPP.precisionLength; i++)
        {
            result = number.fnum[i] - operand.fnum[i];
            if (result != 0)
                break;
        }
        return result;
    }
    /// <summary>
    /// Reads the operand as the previous mode sees it. For register 6 in register mode, when the
    /// previous mode differs from the active one, that mode's saved stack pointer in
    /// regs.MMU.StackPointer is used. For memory, the address is ORed with the access flag and read
    /// while PSW_UsePreviousMode is in force, then the current mode is restored.
    /// </summary>
    private int readDataFromPrevSpace(int access)
    {
        int src = 0;
        if (regs.fetched.DestinationOperand.mode == AdressingMode.Register)
        {
            if (regs.fetched.DestinationOperand.register_addr == 6 && (regs.PSW_pm != regs.ActiveMMUMode))
            {
                src = regs.MMU.StackPointer[(int)regs.PSW_pm];
            }
            else
            {
                src = regs.R[regs.fetched.DestinationOperand.register_addr];
            }
        }
        else
        {
            var absoluteVirtual = regs.DestinationAddressAbsolute;
            // A negative address skips the read, and the method returns 0.
            if (absoluteVirtual >= 0)
            {
                // Without D_SPACE the address is cut to 16 bits unless the top four PSW bits are
                // all set.
                if ((access & D_SPACE) == 0)
                {
                    if ((regs.PSW & 0xF000) != 0xF000)
                    {
                        absoluteVirtual &= 0xffff;
                    }
                }
                regs.PSW_UsePreviousMode();
                src = cpu.ReadWordByVirtualAddress((uint)(absoluteVirtual | access));
                regs.PSW_RestoreCurrentMode();
            }
        }
        return src;
    }

    /// <summary>
    /// Pushes the previous-mode word onto the current stack after setting N and Z and clearing V.
    /// MFPD differs only in passing D_SPACE.
    /// </summary>
    public void MFPI()
    {
        ushort result = (ushort)readDataFromPrevSpace(0);
        SetNZ(result);
        regs.CC_V = false;
        cpu.PushStackWord(result);
    }

    public void MFPD()
    {
        ushort result = (ushort)readDataFromPrevSpace(D_SPACE);
        SetNZ(result);
        regs.CC_V = false;
        cpu.PushStackWord(result);
    }

    /// <summary>
    /// Writes data where the previous mode's operand lives, mirroring readDataFromPrevSpace. For
    /// non-register modes on register 6, the address is first recomputed with
    /// cpu.CalculateAbsoluteAddress.
    /// </summary>
    private void writeDataToPrevSpace(int access, ushort data)
    {
        if (regs.fetched.DestinationOperand.register_addr == 6 && regs.fetched.DestinationOperand.mode != AdressingMode.Register)
        {
            regs.DestinationAddressAbsolute = cpu.CalculateAbsoluteAddress(false, 0);
        }
        var absoluteVirtual = regs.DestinationAddressAbsolute;
        if (regs.fetched.DestinationOperand.mode == AdressingMode.Register)
        {
            if (regs.fetched.DestinationOperand.register_addr == 6 && (regs.PSW_pm != regs.ActiveMMUMode))
            {
                regs.MMU.StackPointer[(int)regs.PSW_pm] = data;
            }
            else
            {
                regs.R[regs.fetched.DestinationOperand.register_addr] = data;
            }
        }
        else
        {
            regs.PSW_UsePreviousMode();
            // Without D_SPACE the address is cut to 16 bits before the write.
            if ((access & D_SPACE) == 0)
            {
                absoluteVirtual &= 0xffff;
            }
            cpu.WriteWordByVirtualAddress((uint)absoluteVirtual, data);
            regs.PSW_RestoreCurrentMode();
        }
    }

    /// <summary>
    /// Pops the data from the current stack, sets N and Z from it and clears V, then writes it into
    /// the previous mode's space. MTPD differs only in passing D_SPACE.
    /// </summary>
    public void MTPI()
    {
        ushort data = (ushort)cpu.PopStackWord();
        regs.MMU.updateMMR1((ushort)22);

        SetNZ(data);
        regs.CC_V = false;
        writeDataToPrevSpace(0, data);

    }
    public void MTPD()
    {
        ushort data = (ushort)cpu.PopStackWord();
        regs.MMU.updateMMR1((ushort)22);
        SetNZ(data);
        regs.CC_V = false;
        writeDataToPrevSpace(D_SPACE, data);
    }

    public void MTPS()
    {
    }

    //Integer halt, wait and reset
    public void HALT()
    {
        // Allowed only when ActiveMMUMode is 0. In any other mode, CPUError gets the illegal-halt
        // bit and a bus trap is raised instead of halting.
        if (regs.ActiveMMUMode != 0)
        {
            regs.CPUError |= Registers.CPUError_IllegalHalt;
            cpu.Trap(CpuPDP11.TRAP_BUS, CpuTrapFlags.Flag.NONE, CpuPDP11.TrapReason.HALT);
            return;
        }
        // A permitted halt logs the instruction count, sets runState to HALT and prints the CPU
        // trace.
        Logger.Dbg($"CPU Halted after {regs.TotalInstructionsExecuted} ticks", Logger.LogLevel.Fatal);
        regs.runState = Registers.STATE.HALT;
        cpu.PrintCpuTrace();
    }

    /// <summary>
    /// Enters WAIT unless cpu.interruptWaitRelease() returns true, and never replaces a HALT state.
    /// </summary>
    public void WAIT()
    {
        if (!cpu.interruptWaitRelease())
        {
            if (regs.runState != Registers.STATE.HALT)
            {
                regs.runState = Registers.STATE.WAIT;
            }
        }
    }

    /// <summary>
    /// Acts only in ActiveMMUMode 0, where it resets the I/O page and devices, clears pending
    /// interrupts and marks runState RESET unless halted. In other modes it does nothing.
    /// </summary>
    public void RESET()
    {
        if (regs.ActiveMMUMode == 0)
        {
            regs.ResetIoPage();
            cpu.ResetUnibusDevices();
            cpu.ClearInterruptQueue();
            if (regs.runState != Registers.STATE.HALT)
            {
                regs.runState = Registers.STATE.RESET;
            }
        }
    }
    /// <summary>
    /// Places the configured cpuConfig.MFPT value in R0 when the configuration supports it;
    /// otherwise raises an illegal-instruction trap.
    /// </summary>
    public void MFPT()
    {
        if (regs.cpuConfig.HasMFPT)
        {
            regs.R[0] = regs.cpuConfig.MFPT;
            return;
        }
        cpu.Trap(CpuPDP11.TRAP_ILL, CpuTrapFlags.Flag.NONE, CpuPDP11.TrapReason.ILLEGAL);
    }

    //operand types
    private void CLR() // 050
    {
        // Always leaves Z set and N, V, C cleared.
        regs.CC_N = regs.CC_V = regs.CC_C = false;
        regs.CC_Z = true;
        regs.DestinationValue = 0;
    }

    /// <summary>
    /// Clears only the low byte and keeps the destination's high byte.
    /// </summary>
    private void CLRB() // 1050
    {
        regs.CC_N = regs.CC_V = regs.CC_C = false;
        regs.CC_Z = true;
        regs.DestinationValue = regs.DestinationValue & 0xFF00;
    }

    /// <summary>
    /// Complements the operand word, always setting C and clearing V, e.g. 0x00FF becomes 0xFF00
    /// with N=1.
    /// </summary>
    private void COM() // #051
    {
        regs.DestinationValue = (regs.SourceValue ^ 0xFFFF);
        SetNZ((ushort)regs.DestinationValue);
        regs.CC_V = false;
        regs.CC_C = true;
    }

    /// <summary>
    /// Complements the low byte of regs.SourceValue; the stored word keeps the source's high byte.
    /// </summary>
    private void COMB()
    {
        byte result = (byte)(regs.SourceValue ^ 0xFF);
        BSetNZ(result);
        regs.CC_V = false;
        regs.CC_C = true;
        regs.DestinationValue = (regs.SourceValue & 0xFF00) | result;
    }

    /// <summary>
    /// V is decided before incrementing, since only 0x7FFF overflows, to 0x8000. C is unchanged.
    /// </summary>
    private void INC() //# $052
    {
        regs.CC_V = regs.DestinationValue == 0x7FFF;
        regs.DestinationValue = (ushort)(regs.DestinationValue + 1);
        SetNZ((ushort)regs.DestinationValue);
    }

    /// <summary>
    /// Works on the low byte, setting V when it wraps from 0x7F to 0x80; the high byte is kept.
    /// </summary>
    private void INCB() //$1052
    {
        var tempDV = (byte)(regs.DestinationValue & 0xFF);
        tempDV++;
        BSetNZ(tempDV);
        regs.CC_V = tempDV == 0x80;
        regs.DestinationValue = (regs.DestinationValue & 0xFF00) | tempDV;
    }

    /// <summary>
    /// V is set only for 0x8000, which becomes 0x7FFF; C is unchanged.
    /// </summary>
    private void DEC() //#$053
    {
        regs.CC_V = regs.DestinationValue == 0x8000;
        regs.DestinationValue = (ushort)(regs.DestinationValue - 1);
        SetNZ((ushort)regs.DestinationValue);
    }

    /// <summary>
    /// V is set when the byte goes from 0x80 to 0x7F; the high byte is kept.
    /// </summary>
    private void DECB()
    {
        var tempDV = (byte)(regs.DestinationValue & 0xFF);
        tempDV--;
        BSetNZ(tempDV);
        regs.CC_V = tempDV == 0x7F;
        regs.DestinationValue = (regs.DestinationValue & 0xFF00) | tempDV;
    }

    /// <summary>
    /// Two's-complement negation. 0x8000 has no positive counterpart, so it is left as is with V
    /// set. C is set for every nonzero result, e.g. 1 becomes 0xFFFF with N=1 and C=1.
    /// </summary>
    private void NEG() // #$054
    {
        if (regs.DestinationValue != 0x8000)
        {
            regs.DestinationValue = (ushort)(-regs.DestinationValue);
        }
        SetNZ((ushort)regs.DestinationValue);
        regs.CC_V = regs.DestinationValue == 0x8000;
        regs.CC_C = regs.DestinationValue != 0;
    }

    /// <summary>
    /// Byte form with 0x80 as the unchanged case. The byte cast gives the stored value a zero high
    /// byte.
    /// </summary>
    private void NEGB()
    {
        if (regs.DestinationValue != 0x80)
        {
            regs.DestinationValue = (byte)(-regs.DestinationValue);
        }
        BSetNZ((byte)regs.DestinationValue);
        regs.CC_V = regs.DestinationValue == 0x80;
        regs.CC_C = (regs.DestinationValue != 0);
    }

    /// <summary>
    /// Sets N and Z from the operand, clears V and C, and leaves regs.DestinationValue as it was.
    /// </summary>
    private void TST() //$057
    {
        SetNZ((ushort)regs.DestinationValue);
        regs.CC_C = regs.CC_V = false;
    }
    private void TSTB() //$57
    {
        BSetNZ((byte)regs.DestinationValue);
        regs.CC_C = regs.CC_V = false;
    }

    /// <summary>
    /// Shifts right with bit 15 copied back in. C takes old bit 0, and V is N XOR C after the
    /// shift, e.g. 0x8001 gives 0xC000 with C=1, N=1, V=0.
    /// </summary>
    private void ASR() //#$062
    {
        regs.CC_C = (regs.DestinationValue & 1) != 0;
        bool sign = (regs.DestinationValue & 0x8000) != 0;
        regs.DestinationValue = (ushort)(regs.DestinationValue >> 1);
        if (sign)
        {
            regs.DestinationValue |= 0x8000;
        }
        SetNZ((ushort)regs.DestinationValue);
        regs.CC_V = regs.CC_N ^ regs.CC_C;
    }

    /// <summary>
    /// Byte form: bit 7 is replicated, and the byte cast drops the high byte.
    /// </summary>
    private void ASRB()
    {
        regs.CC_C = (regs.DestinationValue & 1) != 0;
        bool sign = (regs.DestinationValue & 0x80) != 0;
        regs.DestinationValue = (byte)(regs.DestinationValue >> 1);
        if (sign)
        {
            regs.DestinationValue |= 0x80;
        }
        BSetNZ((byte)regs.DestinationValue);
        regs.CC_V = regs.CC_N ^ regs.CC_C;
    }

    /// <summary>
    /// V = N XOR C shows whether the sign changed, e.g. 0x4000 gives 0x8000 with C=0, N=1, V=1.
    /// </summary>
    private void ASL() //# $063
    {
        regs.CC_C = (regs.DestinationValue & 0x8000) != 0; //highest bit is the carry bit.
        regs.DestinationValue = (ushort)(regs.DestinationValue << 1);
        SetNZ((ushort)regs.DestinationValue);
        regs.CC_V = regs.CC_N ^ regs.CC_C;
    }

    private void ASLB()
    {
        regs.CC_C = (regs.DestinationValue & 0x80) != 0; //highest bit is the carry bit.
        regs.DestinationValue = (byte)(regs.DestinationValue << 1);
        BSetNZ((byte)regs.DestinationValue);
        regs.CC_V = regs.CC_N ^ regs.CC_C;
    }

    /// <summary>
    /// Rotates through C: old C enters bit 15, and old bit 0 becomes C. Example: 0x0001 with C=0
    /// gives 0x0000 with C=1, Z=1, V=1.
    /// </summary>
    private void ROR()
    {
        bool temp = (regs.DestinationValue & 1) != 0;
        regs.DestinationValue = (ushort)(regs.DestinationValue >> 1);
        if (regs.CC_C)
        {
            regs.DestinationValue |= 0x8000;
        }
        regs.CC_C = temp;
        SetNZ((ushort)regs.DestinationValue);
        regs.CC_V = regs.CC_N ^ regs.CC_C;
    }

    /// <summary>
    /// Byte rotate through C using bit 7; the destination's high byte is kept.
    /// </summary>
    private void RORB()
    {
        byte result = (byte)(regs.DestinationValue);
        result >>= 1;
        if (regs.CC_C)
        {
            result |= 0x80;
        }
        regs.CC_C = (regs.DestinationValue & 1) != 0;
        BSetNZ(result);
        regs.CC_V = regs.CC_N ^ regs.CC_C;
        regs.DestinationValue = (regs.DestinationValue & 0xFF00) | result;
    }

    /// <summary>
    /// Old C enters bit 0, and old bit 15 becomes C, e.g. 0x8000 with C=1 gives 0x0001 with C=1,
    /// N=0, V=1.
    /// </summary>
    private void ROL()
    {
        bool temp = (regs.DestinationValue & 0x8000) != 0;
        regs.DestinationValue = (ushort)(regs.DestinationValue << 1);
        if (regs.CC_C)
        {
            regs.DestinationValue |= 1;
        }
        regs.CC_C = temp;
        SetNZ((ushort)regs.DestinationValue);
        regs.CC_V = regs.CC_N ^ regs.CC_C;
    }

    /// <summary>
    /// Byte rotate left through C; old bit 7 becomes C, and the high byte is kept.
    /// </summary>
    private void ROLB()
    {
        byte result = (byte)(regs.DestinationValue);
        result <<= 1;
        if (regs.CC_C)
        {
            result |= 1;
        }
        regs.CC_C = ((regs.DestinationValue & 0x80) != 0);
        BSetNZ(result);
        regs.CC_V = regs.CC_N ^ regs.CC_C;
        regs.DestinationValue = (regs.DestinationValue & 0xFF00) | result;
    }

    /// <summary>
    /// Exchanges the bytes and sets N and Z from the new low byte, e.g. 0x1234 gives 0x3412 with N
    /// and Z taken from 0x12. V and C are cleared.
    /// </summary>
    private void SWAB() //#$003
    {
        byte low = (byte)(regs.DestinationValue & 0x00FF);
        byte high = (byte)(regs.DestinationValue >> 8 & 255);
        regs.DestinationValue = (ushort)((low << 8) | high);
        BSetNZ(high);
        regs.CC_V = false;
        regs.CC_C = false;
    }

    /// <summary>
    /// Adds the carry. With C=1, 0xFFFF wraps to zero keeping C=1, and 0x7FFF becomes 0x8000 with
    /// V=1. With C=0 the value is unchanged and C and V end cleared.
    /// </summary>
    private void ADC()
    {
        bool temp = regs.CC_C;
        regs.CC_C = regs.DestinationValue == 0xFFFF && temp;
        regs.CC_V = regs.DestinationValue == 0x7FFF && temp;
        if (temp)
        {
            regs.DestinationValue++;
        }
        SetNZ((ushort)regs.DestinationValue);
    }

    /// <summary>
    /// Byte form: a carry wraps 0xFF to 0 with C set, and turns 0x7F into 0x80 with V set.
    /// </summary>
    private void ADCB()
    {
        bool temp = regs.CC_C;
        regs.CC_C = regs.DestinationValue == 0xFF && temp;
        regs.CC_V = regs.DestinationValue == 0x7F && temp;
        if (temp)
        {
            regs.DestinationValue = (byte)(regs.DestinationValue + 1);
        }
        BSetNZ((byte)regs.DestinationValue);
    }

    /// <summary>
    /// Subtracts the carry. C stays set only when a borrow passes through 0, and V is set for an
    /// operand of 0x8000.
    /// </summary>
    private void SBC()
    {
        bool temp = regs.CC_C;
        regs.CC_C = regs.DestinationValue == 0 && temp;
        regs.CC_V = regs.DestinationValue == 0x8000; //10000
        if (temp)
        {
            regs.DestinationValue--;
        }
        SetNZ((ushort)regs.DestinationValue);
    }

    /// <summary>
    /// Byte form of SBC, with 0x80 as the V case.
    /// </summary>
    private void SBCB()
    {
        bool temp = regs.CC_C;
        regs.CC_C = regs.DestinationValue == 0 && temp;
        regs.CC_V = regs.DestinationValue == 0x80;
        if (temp)
        {
            regs.DestinationValue = (byte)(regs.DestinationValue - 1);
        }
        BSetNZ((byte)regs.DestinationValue);
    }

    /// <summary>
    /// Fills the destination with the current N: 0xFFFF when set, 0 otherwise. Z becomes the
    /// inverse of N, while N and C stay.
    /// </summary>
    private void SXT()
    {
        regs.DestinationValue = 0;
        if (regs.CC_N)
        {
            regs.DestinationValue = 0xFFFF;
        }
        regs.CC_Z = !regs.CC_N;
        regs.CC_V = false;
    }

    private void CSM()
    {
    }

    private void TSTSET()
    {
    }

    private void WRTLCK()
    {
    }

    /// <summary>
    /// Register mode has no address and traps. Otherwise the old value of the linkage register is
    /// pushed, the register receives the current PC, and PC jumps to the destination address. With
    /// register_index 5, for example, R5 is saved on the stack and then holds the return address.
    /// </summary>
    public void JSR()
    {
        if (regs.fetched.DestinationOperand != null && regs.fetched.DestinationOperand.mode == AdressingMode.Register)
        {
            cpu.Trap(CpuPDP11.TRAP_ILL, CpuTrapFlags.Flag.NONE, CpuPDP11.TrapReason.ILLEGAL);
            return;
        }
        cpu.PushStackWord(regs.R[(int)regs.fetched.register_index]);
        regs.R[regs.fetched.register_index] = (ushort)regs.PC;
        regs.PC = (ushort)(regs.DestinationAddressAbsolute);
    }

    public void RTS()
    {
        //use by popping from the stack and storing into the pc
        //RTS only changes the program relates items

        regs.PC = regs.R[(int)regs.fetched.register_index];
        // Order matters: PC is taken from the register before the register is refilled from the
        // stack.
        regs.R[(int)regs.fetched.register_index] = (ushort)cpu.PopStackWord();
    }

    /// <summary>
    /// Only in ActiveMMUMode 0: the priority comes from register_index, and a delayed IRQ check is
    /// armed. In other modes nothing changes.
    /// </summary>
    public void SPL()
    {
        if (regs.ActiveMMUMode == 0)
        {
            regs.setPSWPriority(regs.fetched.register_index);
            regs.TrapFlags.SetDelayedIRQ();
        }
    }

    /// <summary>
    /// Uses the low six opcode bits as a word count, so address = R7 + 2 * count, wrapped to 16
    /// bits. The word read there with D_SPACE becomes R5, R7 takes the old R5, and R6 points just
    /// past the word read. Example: low bits 3 with R7 = 0x1000 reads 0x1006 and sets R6 to 0x1008.
    /// </summary>
    public void MARK()
    {
        ushort count = (ushort)((regs.fetched.OpCode & 63) << 1);
        uint address = ((uint)(regs.R[7]) + (uint)count) & 65535;
        int fetchValue = cpu.ReadWordByVirtualAddress(address | (uint)D_SPACE);
        // A negative read result leaves every register unchanged.
        if (fetchValue >= 0)
        {
            regs.R[7] = regs.R[5];
            regs.R[5] = (ushort)fetchValue;
            regs.R[6] = (ushort)((address + 2) & 65535);
        }
    }

    /// <summary>
    /// Decrements the register and, while it is nonzero, moves PC back by branch_offset; reaching
    /// zero falls through.
    /// </summary>
    public void SOB()
    {
        regs.R[(int)regs.fetched.register_index] = (ushort)(regs.R[(int)regs.fetched.register_index] - 1);
        if (regs.R[(int)regs.fetched.register_index] != 0)
        {
            regs.PC = (ushort)(regs.PC - regs.fetched.branch_offset);
        }
    }

    /// <summary>
    /// EMT, TRAP, BPT and IOT each raise one fixed trap through cpu.Trap and change nothing else
    /// here.
    /// </summary>
    public void EMT()
    {
        cpu.Trap(CpuPDP11.TRAP_EMT, CpuTrapFlags.Flag.NONE, CpuPDP11.TrapReason.UNKNOWN);
    }

    public void TRAP()
    {
        cpu.Trap(CpuPDP11.TRAP_TRAP, CpuTrapFlags.Flag.NONE, CpuPDP11.TrapReason.UNKNOWN);
    }

    public void BPT()
    {
        cpu.Trap(CpuPDP11.TRAP_TRC, CpuTrapFlags.Flag.NONE, CpuPDP11.TrapReason.TRACE);
    }

    public void IOT()
    {
        cpu.Trap(CpuPDP11.TRAP_IOT, CpuTrapFlags.Flag.NONE, CpuPDP11.TrapReason.UNKNOWN);
    }

    public void RTI()
    {
        ExecuteReturn(true);
    }

    public void RTT()
    {
        ExecuteReturn(false);
    }
    /// <summary>
    /// Pops PC first, then PSW, and masks the PSW with 0xF8FF. Outside ActiveMMUMode 0, only the
    /// bits in 0xF81F come from the stack, and the rest are kept from the current PSW. TRAP_TF is
    /// cleared, and only RTI sets it again when the restored PSW has tracing enabled.
    /// </summary>
    private void ExecuteReturn(bool isRTI)
    {
        int newPC = cpu.PopStackWord();
        int newPSW = cpu.PopStackWord();
        newPSW &= 0xF8FF;
        if (regs.ActiveMMUMode != 0)
        {
            newPSW = (ushort)((newPSW & 0xF81F) | (regs.PSW & 0xF8E0));
        }
        regs.writePC((ushort)newPC);
        regs.setPSW((ushort)newPSW);
        regs.TrapFlags.TRAP_TF = false;
        if (isRTI && regs.PSW_TraceTrapEnabled)
        {
            regs.TrapFlags.TRAP_TF = true;
        }
    }
}
