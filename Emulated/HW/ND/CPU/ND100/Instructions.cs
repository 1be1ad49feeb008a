/*
 * Executes the instruction set of an emulated ND100-family processor on a shared register model.
 * The constructor registers Instruction entries for the base set plus the extensions the
 * configured CPU type has. It then expands them into a 65536-slot table, so FindInstruction maps
 * any 16-bit word to its entry, or to null, with one array index. Each handler works on the
 * decoded fields in regs.fetched and on the current register set, reaching memory, interrupts and
 * level switching through the CPU object and device I/O through the port bus. Several handlers
 * move PC or P themselves to skip words, to return past inline parameters or to jump. The nested
 * DecimalOperand class reads BCD or ASCII decimal fields described by an address and a descriptor
 * word, does the arithmetic in double, and writes the result back as packed digits or characters.
 */
using Emulated.HW.Common.Memory;
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.ND100
{
    using System;
    using System.Collections.Generic;
    using Emulated.HW.Common.CPU;

    // https://en.wikipedia.org/wiki/Binary-coded_decimal

    public class Instructions
    {
        /// <summary>
        /// Emulated CPU shared by every handler. Virtual and physical memory access, interrupt
        /// requests, the Z-interrupt check, symbol lookup, decoding for EXR and level switching all
        /// go through it.
        /// </summary>
        private CpuND100 cpu;
        /// <summary>
        /// Shared register model. currentRegisters is the register set of the running level,
        /// generalRegisters holds every level's set for the interlevel instructions, and fetched
        /// carries the fields of the instruction being executed, which handlers read as already
        /// decoded.
        /// </summary>
        private Registers regs;
        private MachineMemory Memory;
        /// <summary>
        /// Port bus used by IOX and IOXT: an even port address reads a word into A, an odd one
        /// writes A out.
        /// </summary>
        private IOPorts Ports;

        private const double MIN32_float = 9.99999999999e-76;
        private const double MAX32_float = 9.99999999999e+76;

        /// <summary>
        /// Stack-frame header offsets used by INIT, ENTR, LEAVE and ELEAV. The frame base register
        /// B points 128 words past the start of the header, so the six words B-128 through B-123
        /// hold the link, the previous B, the next free address, the stack maximum, a reserved word
        /// and the error code. With B = 0x1080 the link word is at 0x1000 and the error code at
        /// 0x1005.
        /// </summary>
        private readonly int SF_LINK = 128;
        private readonly int SF_PREVB = 127;
        private readonly int SF_STP = 126;
        private readonly int SF_SMAX = 125;
        private readonly int SF_RESERVED = 124;
        private readonly int SF_ERRORCODE = 123;
        /// <summary>
        /// Number of header words per frame. INIT and ENTR add it to the allocated or argument size
        /// when they compute where the next frame starts.
        /// </summary>
        private readonly int SF_FRAME_SIZE = 6;

        /// <summary>
        /// Registered instructions keyed by their OpCode value; adding the same key twice throws.
        /// It is the source for the lookup table and for DumpOpCodes.
        /// </summary>
        public Dictionary<ushort, Instruction> InstructionDictionary = new Dictionary<ushort, Instruction>();
        /// <summary>
        /// Decode table indexed by the full instruction word. Slots whose word matches no
        /// registered pattern stay null.
        /// </summary>
        public Instruction[] OpCodeArray = new Instruction[65536];

        /// <summary>
        /// Sixteen entries, so every 4-bit index that VERSN takes from A bits 8-11 selects one of
        /// them.
        /// </summary>
        private static byte[] installation_number = { 1, 4, 0, 1, 7, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        /// <summary>
        /// Returned unchanged in T by VERSN.
        /// </summary>
        private static int microcode_version = 1800;
        /// <summary>
        /// VERSN shifts this left by four into A. Because it is below 4096 it fills bits 4-15 and
        /// leaves bits 0-3 for the ALD value.
        /// </summary>
        private static int print_version = 2060;

        /// <summary>
        /// Order matters here. The references must be stored before initializeInstructions, which
        /// reads cpu.cpuType, and the dictionary must be complete before initializeCachedArray
        /// scans it.
        /// </summary>
        public Instructions(CpuND100 ndcpu, Registers registers, MachineMemory mem, IOPorts ports)
        {
            this.cpu = ndcpu;
            this.regs = registers;
            this.Memory = mem;
            this.Ports = ports;
            this.initializeInstructions();
            initializeCachedArray();
        }

        /// <summary>
        /// Fills every slot of OpCodeArray by testing each registered instruction's mask and
        /// signature against the slot's word. Construction therefore costs 65536 times the number
        /// of instructions, but lookups afterwards need no search.
        /// </summary>
        private void initializeCachedArray()
        {
            for (int i = 0; i <= 0xffff; i++)
            {
                // For each word, the first entry that the dictionary enumeration yields with
                // matching masked bits wins and the inner loop stops; later matching entries are
                // never consulted for that word.
                foreach (Instruction instr in this.InstructionDictionary.Values)
                {
                    // A word matches when the bits selected by Mask equal Signature, so bits
                    // outside the mask, such as operand fields, may take any value.
                    if ((i & instr.Mask) == instr.Signature)
                    {
                        this.OpCodeArray[i] = instr;
                        break;
                    }
                }
            }

        }

        /// <summary>
        /// Builds the dictionary for the configured model. Every model gets the base, floating
        /// conversion, shift, skip, argument, bit, system-control and physical-reference groups.
        /// ND100CE, ND100CX and ND110CX add the decimal, extended byte and stack instructions.
        /// ND100CX and ND110CX add the CX group, ND110 and ND110CX add VERSN, and only ND110CX gets
        /// the logical-device group.
        /// </summary>
        internal void initializeInstructions()
        {
            bool isNd110 = false;
            // Only ND110 and ND110CX set isNd110; any other model leaves it false and so gets no
            // VERSN entry.
            switch (cpu.cpuType)
            {
                case CpuND100.CpuType.ND100:
                case CpuND100.CpuType.ND100CE:
                case CpuND100.CpuType.ND100CX:
                case CpuND100.CpuType.ND10:
                    break;
                case CpuND100.CpuType.ND110:
                case CpuND100.CpuType.ND110CX:
                    isNd110 = true;
                    break;
            }

            // ----------------------------------------------------
            //
            // Basic ND100 instructions (TRM 2210 or PLM Vol I)
            //
            // ----------------------------------------------------
            AddToDictionary(new Instruction("STZ", STZ, "0000000", InstrType.MemoryReferenceInstruction, 1, false));
            // Memory reference instructions. Their handlers use regs.fetched.EffectiveAddress and
            // regs.fetched.pageTable as resolved before the handler runs.
            AddToDictionary(new Instruction("STA", STA, "0004000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("STT", STT, "0010000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("STX", STX, "0014000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("STD", STD, "0020000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("STF", STF, "0030000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("MIN", MIN, "0040000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("LDA", LDA, "0044000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("LDT", LDT, "0050000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("LDX", LDX, "0054000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("LDD", LDD, "0024000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("LDF", LDF, "0034000", InstrType.MemoryReferenceInstruction, 1, false));

            AddToDictionary(new Instruction("RADD", RADD, "0146000", InstrType.RegisterOperationInstruction, 1, false));
            AddToDictionary(new Instruction("RAND", RAND, "0144400", InstrType.RegisterOperationInstructionBinary, 1, false));
            AddToDictionary(new Instruction("RORA", RORA, "0145500", InstrType.RegisterOperationInstructionBinary, 1, false));
            AddToDictionary(new Instruction("REXO", REXO, "0145000", InstrType.RegisterOperationInstructionBinary, 1, false));
            AddToDictionary(new Instruction("SWAP", SWAP, "0144000", InstrType.RegisterOperationInstructionBinary, 1, false));

            // Extended register operations with their own handlers: signed multiply into A:D,
            // divide of A:D, execute-register and MIX3.
            AddToDictionary(new Instruction("RMPY", RMPY, "0141200", InstrType.RegisterOperationInstructionExt, 1, false));
            AddToDictionary(new Instruction("RDIV", RDIV, "0141600", InstrType.RegisterOperationInstructionExt, 1, false));
            AddToDictionary(new Instruction("EXR", EXR, "0140600", InstrType.RegisterOperationInstructionExt, 1, false));
            AddToDictionary(new Instruction("MIX3", MIX3, "0143200", InstrType.RegisterOperationInstructionExt, 1, false));

            // Fixed-point arithmetic and logic on A with a memory operand; ADD and SUB update C, O
            // and Q through doAdd.
            AddToDictionary(new Instruction("ADD", ADD, "0060000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("SUB", SUB, "0064000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("AND", AND, "0070000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("ORA", ORA, "0074000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("MPY", MPY, "0120000", InstrType.MemoryReferenceInstruction, 1, false));

            // Floating arithmetic. The FPP32 or FPP48 register format chosen by regs.fppType
            // decides how many words are read from memory and whether T takes part.
            AddToDictionary(new Instruction("FAD", FAD, "0100000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("FSB", FSB, "0104000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("FMU", FMU, "0110000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("FDV", FDV, "0114000", InstrType.MemoryReferenceInstruction, 1, false));

            // Unconditional jumps set P from the effective address; JPL also stores the return
            // address in L.
            AddToDictionary(new Instruction("JMP", JMP, "0124000", InstrType.MemoryReferenceInstruction, 1, false));
            AddToDictionary(new Instruction("JPL", JPL, "0134000", InstrType.MemoryReferenceInstruction, 1, false));

            // Conditional jumps. Each tests A or X and lets CJP add the signed displacement; JPC
            // and JNC increment X first.
            AddToDictionary(new Instruction("JAP", JAP, "0130000", InstrType.ConditionalJump, 1, false));
            AddToDictionary(new Instruction("JAN", JAN, "0130400", InstrType.ConditionalJump, 1, false));
            AddToDictionary(new Instruction("JAZ", JAZ, "0131000", InstrType.ConditionalJump, 1, false));
            AddToDictionary(new Instruction("JAF", JAF, "0131400", InstrType.ConditionalJump, 1, false));
            AddToDictionary(new Instruction("JXN", JXN, "0133400", InstrType.ConditionalJump, 1, false));
            AddToDictionary(new Instruction("JXZ", JXZ, "0133000", InstrType.ConditionalJump, 1, false));
            AddToDictionary(new Instruction("JPC", JPC, "0132000", InstrType.ConditionalJump, 1, false));
            AddToDictionary(new Instruction("JNC", JNC, "0132400", InstrType.ConditionalJump, 1, false));

            // Byte access with T as the word base and X as the byte index.
            AddToDictionary(new Instruction("LBYT", LBYT, "0142200", InstrType.ByteInstruction, 1, false));
            AddToDictionary(new Instruction("SBYT", SBYT, "0142600", InstrType.ByteInstruction, 1, false));
            AddToDictionary(new Instruction("GECO", GECO, "0142700", InstrType.SystemControlInstruction16, 1, true));
            AddToDictionary(new Instruction("GECOX", GECOX, "0142100", InstrType.SystemControlInstruction16, 1, false));


            // ----------------------------------------------------
            //
            // Extended instructions (same as in PLM Vol III)
            //
            // ----------------------------------------------------
            if (cpu.cpuType == CpuND100.CpuType.ND100CE ||
                cpu.cpuType == CpuND100.CpuType.ND100CX ||
                cpu.cpuType == CpuND100.CpuType.ND110CX)
            {
                // Byte fill and byte moves, available only on ND100CE, ND100CX and ND110CX.
                AddToDictionary(new Instruction("BFILL", BFILL, "0140130", InstrType.ExtendedByteInstruction, 1, false));
                AddToDictionary(new Instruction("MOVB", MOVB, "0140131", InstrType.ExtendedByteInstruction, 1, false));
                AddToDictionary(new Instruction("MOVBF", MOVBF, "0140132", InstrType.ExtendedByteInstruction, 1, false));
            }

            if (isNd110)
            {
                // VERSN exists only for the ND110 models, as selected by the switch above.
                AddToDictionary(new Instruction("VERSN", VERSN, "0140133", InstrType.SystemControlInstruction16, 1, false));
            }

            // Conversions between a 16-bit integer in A and the floating format in A:D or T:A:D,
            // scaled by the decoded scaling field.
            AddToDictionary(new Instruction("NLZ", NLZ, "0151400", InstrType.FloatingPointConversion, 1, false));
            AddToDictionary(new Instruction("DNZ", DNZ, "0152000", InstrType.FloatingPointConversion, 1, false));

            // Shifts of T, D, A and the A:D pair. The count, direction and type come from the
            // decoded shift fields.
            AddToDictionary(new Instruction("SHT", SHT, "0154000", InstrType.ShiftInstruction, 1, false));
            AddToDictionary(new Instruction("SHD", SHD, "0154200", InstrType.ShiftInstruction, 1, false));
            AddToDictionary(new Instruction("SHA", SHA, "0154400", InstrType.ShiftInstruction, 1, false));
            AddToDictionary(new Instruction("SAD", SAD, "0154600", InstrType.ShiftInstruction, 1, false));

            // One entry covers every register-comparison skip; the condition and both registers
            // are decoded fields.
            AddToDictionary(new Instruction("SKP", SKP, "0140000", InstrType.SkipInstruction, 1, false));

            // Argument instructions: set A, X, T or B to the sign-extended 8-bit displacement, or
            // add it to them.
            AddToDictionary(new Instruction("SAA", SAA, "0170400", InstrType.ArgumentInstruction, 1, false));
            AddToDictionary(new Instruction("AAA", AAA, "0172400", InstrType.ArgumentInstruction, 1, false));
            AddToDictionary(new Instruction("SAX", SAX, "0171400", InstrType.ArgumentInstruction, 1, false));
            AddToDictionary(new Instruction("AAX", AAX, "0173400", InstrType.ArgumentInstruction, 1, false));
            AddToDictionary(new Instruction("SAT", SAT, "0171000", InstrType.ArgumentInstruction, 1, false));
            AddToDictionary(new Instruction("AAT", AAT, "0173000", InstrType.ArgumentInstruction, 1, false));
            AddToDictionary(new Instruction("SAB", SAB, "0170000", InstrType.ArgumentInstruction, 1, false));
            AddToDictionary(new Instruction("AAB", AAB, "0172000", InstrType.ArgumentInstruction, 1, false));

            // Bit operations on one bit of a register or status flag, using STS K as a one-bit
            // accumulator.
            AddToDictionary(new Instruction("BSET ZRO", BSET_ZRO, "0174000", InstrType.BitOperationInstruction, 1, false));
            AddToDictionary(new Instruction("BSET ONE", BSET_ONE, "0174200", InstrType.BitOperationInstruction, 1, false));
            AddToDictionary(new Instruction("BSET BCM", BSET_BCM, "0174400", InstrType.BitOperationInstruction, 1, false));
            AddToDictionary(new Instruction("BSET BAC", BSET_BAC, "0174600", InstrType.BitOperationInstruction, 1, false));

            AddToDictionary(new Instruction("BSKP ZRO", BSKP_ZRO, "0175000", InstrType.BitOperationInstruction, 1, false));
            AddToDictionary(new Instruction("BSKP ONE", BSKP_ONE, "0175200", InstrType.BitOperationInstruction, 1, false));
            AddToDictionary(new Instruction("BSKP BCM", BSKP_BCM, "0175400", InstrType.BitOperationInstruction, 1, false));
            AddToDictionary(new Instruction("BSKP BAC", BSKP_BAC, "0175600", InstrType.BitOperationInstruction, 1, false));

            AddToDictionary(new Instruction("BSTC", BSTC, "0176000", InstrType.BitOperationInstruction, 1, false));
            AddToDictionary(new Instruction("BSTA", BSTA, "0176200", InstrType.BitOperationInstruction, 1, false));
            AddToDictionary(new Instruction("BLDC", BLDC, "0176400", InstrType.BitOperationInstruction, 1, false));
            AddToDictionary(new Instruction("BLDA", BLDA, "0176600", InstrType.BitOperationInstruction, 1, false));
            AddToDictionary(new Instruction("BANC", BANC, "0177000", InstrType.BitOperationInstruction, 1, false));
            AddToDictionary(new Instruction("BAND", BAND, "0177200", InstrType.BitOperationInstruction, 1, false));
            AddToDictionary(new Instruction("BORC", BORC, "0177400", InstrType.BitOperationInstruction, 1, false));
            AddToDictionary(new Instruction("BORA", BORA, "0177600", InstrType.BitOperationInstruction, 1, false));

            // ----------------------------------------------------
            //
            // System control instructions (TRM 2215)
            //
            // ----------------------------------------------------
            AddToDictionary(new Instruction("IOT", IOT, "0161000", InstrType.SystemControlInstruction, 1, false));
            // IOT shares MON's handler; both raise the monitor-call interrupt.
            AddToDictionary(new Instruction("MON", MON, "0153000", InstrType.SystemControlInstruction, 1, false));
            // Interrupt system on and off; ION also asks the CPU to recheck pending levels.
            AddToDictionary(new Instruction("ION", ION, "0150402", InstrType.SystemControlInstruction16, 1, false));
            AddToDictionary(new Instruction("IOF", IOF, "0150401", InstrType.SystemControlInstruction16, 1, false));

            // Interrupt identification for levels 10 to 13, with the device number returned in A.
            AddToDictionary(new Instruction("IDENT PL10", IDENT_PL10, "0143604", InstrType.SystemControlInstruction16, 1, false));
            AddToDictionary(new Instruction("IDENT PL11", IDENT_PL11, "0143611", InstrType.SystemControlInstruction16, 1, false));
            AddToDictionary(new Instruction("IDENT PL12", IDENT_PL12, "0143622", InstrType.SystemControlInstruction16, 1, false));
            AddToDictionary(new Instruction("IDENT PL13", IDENT_PL13, "0143643", InstrType.SystemControlInstruction16, 1, false));

            // Paging flag (PONI) control and combined paging and interrupt control.
            AddToDictionary(new Instruction("PON", PON, "0150410", InstrType.SystemControlInstruction16, 1, false));
            AddToDictionary(new Instruction("POF", POF, "0150404", InstrType.SystemControlInstruction16, 1, true));
            AddToDictionary(new Instruction("PION", PION, "0150412", InstrType.SystemControlInstruction16, 1, false));
            AddToDictionary(new Instruction("PIOF", PIOF, "0150405", InstrType.SystemControlInstruction16, 1, true));

            // SEXI flag control, and stopping into operator communication mode.
            AddToDictionary(new Instruction("SEX", SEX, "0150406", InstrType.SystemControlInstruction16, 1, true));
            AddToDictionary(new Instruction("REX", REX, "0150407", InstrType.SystemControlInstruction16, 1, true));
            AddToDictionary(new Instruction("OPCOM", OPCOM, "0150400", InstrType.SystemControlInstruction16, 1, true));

            // WAIT gives up the current priority level; LWCS only logs.
            AddToDictionary(new Instruction("WAIT", WAIT, "0151000", InstrType.SystemControlInstruction, 1, false));
            AddToDictionary(new Instruction("LWCS", LWCS, "143500", InstrType.SystemControlInstruction16, 1, true));

            // Save or load a full register block of any level to or from memory at X.
            AddToDictionary(new Instruction("SRB", SRB, "0152402", InstrType.RegisterBlockInstruction, 1, true));
            AddToDictionary(new Instruction("LRB", LRB, "0152600", InstrType.RegisterBlockInstruction, 1, true));

            // Read or write a single register of any level through A.
            AddToDictionary(new Instruction("IRR", IRR, "0153600", InstrType.InterlevelRegisterInstruction, 1, true));
            AddToDictionary(new Instruction("IRW", IRW, "0153400", InstrType.InterlevelRegisterInstruction, 1, true));

            // Transfers between A and internal registers, and masked clear or set of STS, PID and
            // PIE.
            AddToDictionary(new Instruction("TRA", TRA, "0150000", InstrType.AccumulatorTransferInstruction, 1, true));
            AddToDictionary(new Instruction("TRR", TRR, "0150100", InstrType.AccumulatorTransferInstruction, 1, true));
            AddToDictionary(new Instruction("MCL", MCL, "0150200", InstrType.AccumulatorTransferInstruction, 1, true));
            AddToDictionary(new Instruction("MST", MST, "0150300", InstrType.AccumulatorTransferInstruction, 1, true));

            // Port I/O with the address taken from the instruction or from T, plus physical memory
            // examine and deposit.
            AddToDictionary(new Instruction("IOX", IOX, "0164000", InstrType.IOInstruction, 1, true));
            AddToDictionary(new Instruction("IOXT", IOXT, "0150415", InstrType.IOInstruction16, 1, true));
            AddToDictionary(new Instruction("EXAM", EXAM, "0150416", InstrType.SystemControlInstruction16, 1, true));
            AddToDictionary(new Instruction("DEPO", DEPO, "0150417", InstrType.SystemControlInstruction16, 1, true));

            // Physical memory access through an address formed from T's low byte and X plus the
            // displacement.
            AddToDictionary(new Instruction("LDATX", LDATX, "0143300", InstrType.PhysicalMemoryReferenceInstruction, 1, true));
            AddToDictionary(new Instruction("LDXTX", LDXTX, "0143301", InstrType.PhysicalMemoryReferenceInstruction, 1, true));
            AddToDictionary(new Instruction("LDDTX", LDDTX, "0143302", InstrType.PhysicalMemoryReferenceInstruction, 1, true));
            AddToDictionary(new Instruction("LDBTX", LDBTX, "0143303", InstrType.PhysicalMemoryReferenceInstruction, 1, true));
            AddToDictionary(new Instruction("STATX", STATX, "0143304", InstrType.PhysicalMemoryReferenceInstruction, 1, true));
            AddToDictionary(new Instruction("STZTX", STZTX, "0143305", InstrType.PhysicalMemoryReferenceInstruction, 1, true));
            AddToDictionary(new Instruction("STDTX", STDTX, "0143306", InstrType.PhysicalMemoryReferenceInstruction, 1, true));

            // ----------------------------------------------------
            //
            // DECIMAL INSTRUCTIONS (CE/CX Series) (TRM 2215)
            //
            // ----------------------------------------------------
            if (cpu.cpuType == CpuND100.CpuType.ND100CE ||
                cpu.cpuType == CpuND100.CpuType.ND100CX ||
                cpu.cpuType == CpuND100.CpuType.ND110CX)
            {
                // Decimal arithmetic, pack, unpack and decimal shift, all working on
                // DecimalOperand descriptors in A:D and X:T.
                AddToDictionary(new Instruction("ADDD", ADDD, "140120", InstrType.DecimalInstructions, 1, false));
                AddToDictionary(new Instruction("SUBD", SUBD, "140121", InstrType.DecimalInstructions, 1, false));
                AddToDictionary(new Instruction("COMD", COMD, "140122", InstrType.DecimalInstructions, 1, false));
                AddToDictionary(new Instruction("PACK", PACK, "140124", InstrType.DecimalInstructions, 1, false));
                AddToDictionary(new Instruction("UPACK", UPACK, "140125", InstrType.DecimalInstructions, 1, false));
                AddToDictionary(new Instruction("SHDE", SHDE, "140126", InstrType.DecimalInstructions, 1, false));
            }

            // ----------------------------------------------------
            //
            // SINTRAN III instructions (TRM 2215)
            //
            // ----------------------------------------------------
            if (cpu.cpuType == CpuND100.CpuType.ND100CE ||
                cpu.cpuType == CpuND100.CpuType.ND100CX ||
                cpu.cpuType == CpuND100.CpuType.ND110CX)
            {
                // Stack-frame instructions that keep their frame header below B at the SF_
                // offsets.
                AddToDictionary(new Instruction("INIT", INIT, "0140134", InstrType.SystemControlInstruction16, 1, false));
                AddToDictionary(new Instruction("ENTR", ENTR, "0140135", InstrType.SystemControlInstruction16, 1, false));
                AddToDictionary(new Instruction("LEAVE", LEAVE, "0140136", InstrType.SystemControlInstruction16, 1, false));
                AddToDictionary(new Instruction("ELEAV", ELEAV, "0140137", InstrType.SystemControlInstruction16, 1, false));
            }

            // ----------------------------------------------------
            //
            // CX Series instructions (TRM 2215)
            //
            // ----------------------------------------------------
            if (cpu.cpuType == CpuND100.CpuType.ND100CX ||
                cpu.cpuType == CpuND100.CpuType.ND110CX)
            {
                // CX group: word block move, test-and-set, reads through T and the chained
                // page-entry instructions.
                AddToDictionary(new Instruction("MOVEW", MOVEW, "0143100", InstrType.ExtendedByteInstruction6, 1, false));
                AddToDictionary(new Instruction("TSET", TSET, "0140123", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("RDUS", RDUS, "0140127", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("SETPT", SETPT, "0140300", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("CLEPT", CLEPT, "0140301", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("CLNREENT", CLNREENT, "0140302", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("CHREENTPAGES ", CHREENT_PAGES, "0140303", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("CLEPU", CLEPU, "0140304", InstrType.SystemControlInstruction16, 1, true));
            }

            // ----------------------------------------------------
            //
            // ND110 Logical Device instructions
            // ----------------------------------------------------
            if (cpu.cpuType == CpuND100.CpuType.ND110CX)
            {
                // ND110CX-only group. RGLOB and WGLOB copy the three global registers to and from
                // T, A and D.
                AddToDictionary(new Instruction("WGLOB", WGLOB, "0140500", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("RGLOB", RGLOB, "0140501", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("INSPL", INSPL, "0140502", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("REMPL", REMPL, "0140503", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("CNREK", CNREK, "0140504", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("CLPT", CLPT, "0140505", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("ENPT", ENPT, "0140506", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("REPT", REPT, "0140507", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("LBIT", LBIT, "0140510", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("LBITP", LBITP, "0140511", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("SBIT", SBIT, "0140512", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("SBITP", SBITP, "0140513", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("LBYTP", LBYTP, "0140514", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("SBYTP", SBYTP, "0140515", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("TSETP", TSETP, "0140516", InstrType.SystemControlInstruction16, 1, true));
                AddToDictionary(new Instruction("RDUSP", RDUSP, "0140517", InstrType.SystemControlInstruction16, 1, true));

                AddToDictionary(new Instruction("LASB", LASB, "0140700", InstrType.SintranIIIControlInstructionDisplacement, 1, true));
                AddToDictionary(new Instruction("SASB", SASB, "0140701", InstrType.SintranIIIControlInstructionDisplacement, 1, true));
                AddToDictionary(new Instruction("LACB", LACB, "0140702", InstrType.SintranIIIControlInstructionDisplacement, 1, true));
                AddToDictionary(new Instruction("SACB", SACB, "0140703", InstrType.SintranIIIControlInstructionDisplacement, 1, true));
                AddToDictionary(new Instruction("LXSB", LXSB, "0140704", InstrType.SintranIIIControlInstructionDisplacement, 1, true));
                AddToDictionary(new Instruction("LXCB", LXCB, "0140705", InstrType.SintranIIIControlInstructionDisplacement, 1, true));
                AddToDictionary(new Instruction("SZSB", SZSB, "0140706", InstrType.SintranIIIControlInstructionDisplacement, 1, true));
                AddToDictionary(new Instruction("SZCB", SZCB, "0140707", InstrType.SintranIIIControlInstructionDisplacement, 1, true));
            }


        }

        /// <summary>
        /// A single array read. An unregistered word yields null, and any ushort is a valid index
        /// because the table has 65536 slots.
        /// </summary>
        public Instruction FindInstruction(ushort opcode)
        {
            return this.OpCodeArray[opcode];
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key and the catch rethrows it unchanged. Two
        /// instructions sharing an OpCode therefore make the constructor fail, rather than one
        /// replacing the other.
        /// </summary>
        private void AddToDictionary(Instruction instr)
        {
            try
            {
                this.InstructionDictionary.Add((ushort)instr.OpCode, instr);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Produces one text line per registered instruction: its name padded to five characters,
        /// mask and signature in hex, and the cycle count. A final total line equals the
        /// dictionary's count.
        /// </summary>
        public List<string> DumpOpCodes()
        {
            int num = 0;
            List<string> lst = new List<string>();

            foreach (Instruction instr in this.InstructionDictionary.Values)
            {
                string txt = $"OpCode: {instr.OpCodeName.PadRight(5, ' ')} Mask: 0x{instr.Mask:X4}   Signature: 0x{instr.Signature:X4} Cycles:{instr.Cycles}";
                lst.Add(txt);
                num++;
            }

            lst.Add($"Total number of implemented opcodes {num}");

            return lst;
        }

        // ============================================================================
        // DECIMAL INSTRUCTIONS  NDB-114.4
        // ============================================================================
        internal ushort D1, D2;

        /// <summary>
        /// Reads the two descriptor words of a decimal operand into D1 and D2 through the
        /// alternative page table. The second address wraps, so an operand at 0xFFFF takes its
        /// second word from 0x0000.
        /// </summary>
        internal void GetBCD(uint address)
        {
            D1 = (ushort)cpu.ReadVirtualMemory(address, CpuND100.PageTable.AlternativePageTable);
            D2 = (ushort)cpu.ReadVirtualMemory((address + 1) & 0xffff, CpuND100.PageTable.AlternativePageTable);
        }

        /// <summary>
        /// Writes D1 and D2 back as whole words, in the same order and with the same wrap as
        /// GetBCD.
        /// </summary>
        internal void StoreBCD(uint address)
        {
            cpu.WriteVirtualMemory(address, D1, CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD);
            cpu.WriteVirtualMemory((address + 1) & 0xffff, D2, CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD);
        }

        /// <summary>
        /// Decimal add. The first operand is addressed by A with descriptor D, the second by X with
        /// descriptor T, and the sum replaces the first operand in memory. PC is stepped one more
        /// word only when loading both operands and the add all succeed. On an operand error or a
        /// caught exception PC is left alone, so the program continues at a different word for each
        /// outcome.
        /// </summary>
        public void ADDD()
        {
            try
            {

                Instructions.DecimalOperand op1 = new Instructions.DecimalOperand(cpu, DecimalOperand.OperandType.BCD);
                Instructions.DecimalOperand op2 = new Instructions.DecimalOperand(cpu, DecimalOperand.OperandType.BCD);

                // GetOperand decodes the descriptor and loads the digits. A descriptor whose
                // decimal point lies outside the field sets error.
                op1.GetOperand(regs.currentRegisters.A, regs.currentRegisters.D);
                if (op1.error) return;

                op2.GetOperand(regs.currentRegisters.X, regs.currentRegisters.T);
                if (op2.error) return;

                // Add refuses, setting O and error, when the second field is longer than the
                // first, because the sum is stored in the first field.
                op1.Add(op2);
                if (op1.error) return;

                // Instruction went well, increase program counter.
                regs.PC++;
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Same flow as ADDD, but stores the first operand minus the second into the first operand.
        /// </summary>
        public void SUBD()
        {
            try
            {
                Instructions.DecimalOperand op1 = new Instructions.DecimalOperand(cpu, DecimalOperand.OperandType.BCD);
                Instructions.DecimalOperand op2 = new Instructions.DecimalOperand(cpu, DecimalOperand.OperandType.BCD);

                op1.GetOperand(regs.currentRegisters.A, regs.currentRegisters.D);
                if (op1.error) return;

                op2.GetOperand(regs.currentRegisters.X, regs.currentRegisters.T);
                if (op2.error) return;

                op1.Sub(op2);
                if (op1.error) return;


                // Instruction went well, increase program counter.
                regs.PC++;
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Compares the two operands' values and leaves 1, 0 or 0xFFFF in A for greater, equal or
        /// less. No memory is written.
        /// </summary>
        public void COMD()
        {
            try
            {
                Instructions.DecimalOperand op1 = new Instructions.DecimalOperand(cpu, DecimalOperand.OperandType.BCD);
                Instructions.DecimalOperand op2 = new Instructions.DecimalOperand(cpu, DecimalOperand.OperandType.BCD);

                op1.GetOperand(regs.currentRegisters.A, regs.currentRegisters.D);
                if (op1.error) return;

                op2.GetOperand(regs.currentRegisters.X, regs.currentRegisters.T);
                if (op2.error) return;

                // The comparison works on the parsed double values, so differing field lengths or
                // decimal points compare by numeric value.
                op1.CompareDecimal(op2);
                if (op1.error) return;


                // Instruction went well, increase program counter.
                regs.PC++;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Converts the ASCII field addressed by A:D into the packed BCD field addressed by X:T.
        /// The value passes through double, so the destination's decimal point and length control
        /// its rounding and padding.
        /// </summary>
        public void PACK()
        {
            try
            {
                Instructions.DecimalOperand op1 = new Instructions.DecimalOperand(cpu, DecimalOperand.OperandType.ASCII);
                Instructions.DecimalOperand op2 = new Instructions.DecimalOperand(cpu, DecimalOperand.OperandType.BCD);

                op1.GetOperand(regs.currentRegisters.A, regs.currentRegisters.D);
                if (op1.error) return;

                op2.GetOperand(regs.currentRegisters.X, regs.currentRegisters.T);
                if (op2.error) return;

                // The destination operand does the conversion and the store, taking only the
                // source's numeric value.
                op2.ConvertToPackedDecimal(op1);
                if (op2.error) return;

                // Instruction went well, increase program counter.
                regs.PC++;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Converts the packed BCD field at A:D into the ASCII field at X:T. Unlike the other
        /// decimal instructions it reports failures in D. The mask keeps bits 4-7, clears bits 8-15
        /// and puts the code in bits 0-3, so D = 0x1234 with code 2 becomes 0x0032.
        /// </summary>
        public void UPACK()
        {
            try
            {
                Instructions.DecimalOperand op1 = new Instructions.DecimalOperand(cpu, DecimalOperand.OperandType.BCD);
                Instructions.DecimalOperand op2 = new Instructions.DecimalOperand(cpu, DecimalOperand.OperandType.ASCII);

                op1.GetOperand(regs.currentRegisters.A, regs.currentRegisters.D);
                if (op1.error)
                {
                    // A bad source or destination descriptor reports code 2.
                    op2.errorCode = 2;
                    //wrong result descriptor. Bit 0-3 is the error code See side 3-7biiF Rev.4 
                    regs.currentRegisters.D = (ushort)((regs.currentRegisters.D & 0xf0) | (op2.errorCode & 0x0f));
                    return;
                }

                op2.GetOperand(regs.currentRegisters.X, regs.currentRegisters.T);
                if (op2.error)
                {
                    op2.errorCode = 2;
                    //wrong result descriptor. Bit 0-3 is the error code See side 3-7biiF Rev.4 
                    regs.currentRegisters.D = (ushort)((regs.currentRegisters.D & 0xf0) | (op2.errorCode & 0x0f));
                    return;
                }

                // A failure here carries the code set by ConvertToUnpackedDecimal, which uses 3
                // when the digits do not fit.
                op2.ConvertToUnpackedDecimal(op1);
                if (op2.error)
                {
                    //wrong result descriptor. Bit 0-3 is the error code See side 3-7biiF Rev.4 
                    regs.currentRegisters.D = (ushort)((regs.currentRegisters.D & 0xf0) | (op2.errorCode & 0x0f));
                    return;
                }

                // Instruction went well, increase program counter.
                regs.PC++;
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Decimal shift. The source at A:D is shifted by the difference between its decimal point
        /// and the destination's, then stored into the destination at X:T. Exceptions are logged at
        /// debug level, and as with the other decimal instructions PC is stepped only on success.
        /// </summary>
        public void SHDE()
        {
            try
            {

                Instructions.DecimalOperand op1 = new Instructions.DecimalOperand(cpu, DecimalOperand.OperandType.BCD);
                Instructions.DecimalOperand op2 = new Instructions.DecimalOperand(cpu, DecimalOperand.OperandType.BCD);

                op1.GetOperand(regs.currentRegisters.A, regs.currentRegisters.D);
                if (op1.error) return;

                op2.GetOperand(regs.currentRegisters.X, regs.currentRegisters.T);
                if (op2.error) return;

                // The destination operand runs the shift, reading the source's digit string and
                // decimal point.
                op2.SHDE(op1);
                if (op2.error) return;

                // Instruction went well, increase program counter.
                regs.PC++;
            }
            catch (Exception e)
            {
                Logger.Log("===== SHDE EXCEPTION  =====> " + e.Message, Logger.LogLevel.DEBUG);
            }
        }

        // ============================================================================
        //  EXTENDED INSTRUCTIONS NDB-114.6
        // ============================================================================

        //------------------------------------------------------------------------------
        //                                Byte instructions
        //------------------------------------------------------------------------------
        private void LBYT()
        {
            // The word address is T plus half of X, and bit 0 of X picks the byte: odd takes the
            // low (right) byte, even takes the high (left) byte. With T = 0x1000 and X = 5 it
            // reads word 0x1002 and returns its low byte in A.
            uint word = (ushort)cpu.ReadVirtualMemory((uint)regs.currentRegisters.T + (uint)(regs.currentRegisters.X >> 1), CpuND100.PageTable.AlternativePageTable);
            if ((regs.currentRegisters.X & 1) != 0)
            {
                regs.currentRegisters.A = (ushort)(word & 0xff);
                return;
            }
            regs.currentRegisters.A = (ushort)((word >> 8) & 0xff);
        }

        /// <summary>
        /// Same addressing as LBYT. The write mode makes the CPU replace only the right byte (X
        /// odd) or the left byte (X even) of the target word with A's byte.
        /// </summary>
        private void SBYT()
        {
            if ((regs.currentRegisters.X & 1) != 0)
            {
                cpu.WriteVirtualMemory((uint)(regs.currentRegisters.T + (regs.currentRegisters.X >> 1)), regs.currentRegisters.A, CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.LSB);
                return;
            }
            cpu.WriteVirtualMemory((uint)(regs.currentRegisters.T + (regs.currentRegisters.X >> 1)), regs.currentRegisters.A, CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.MSB);
        }

        // Fill T(0-11) bytes starting at X with the byte in A
        private void BFILL()
        {
            // T bit 14 selects the alternative page table for the fill.
            CpuND100.PageTable pageTable = CpuND100.PageTable.StandardPageTable;
            if ((regs.currentRegisters.T & 0x4000) != 0)
            {
                pageTable = CpuND100.PageTable.AlternativePageTable;
            }

            // T bits 0-11 count the bytes left, T bit 15 marks that the next byte is the right
            // one, and X is the word address. With T = 0x0003 it writes the left byte of X, the
            // right byte of X, then the left byte of X+1, leaving T = 0x8000 and X advanced by
            // one.
            while ((regs.currentRegisters.T & 0x0fff) != 0)
            {
                // Bit 15 still describes the byte being written, because it is flipped only after
                // the write.
                CpuND100.WriteMode mode = UShortExtensions.BIT(regs.currentRegisters.T, 15) ? CpuND100.WriteMode.LSB : CpuND100.WriteMode.MSB;
                cpu.WriteVirtualMemory(regs.currentRegisters.X, (byte)regs.currentRegisters.A, pageTable, mode);
                // The decrement touches only the count: the loop runs only while bits 0-11 are
                // nonzero, so it never borrows into bit 15.
                regs.currentRegisters.T--;
                regs.currentRegisters.T = UShortExtensions.FlipBIT(regs.currentRegisters.T, 15);
                // X moves on only after the right byte of a word has been written, which is when
                // the flip has just cleared bit 15.
                if (!UShortExtensions.BIT(regs.currentRegisters.T, 15))
                {
                    regs.currentRegisters.X++;
                }
            }

            // PC is stepped on every completion of BFILL, including a zero count.
            regs.PC++;
        }

        /// <summary>
        /// Byte move without overlap protection. The log line is built only when detail logging is
        /// on.
        /// </summary>
        private void MOVB()
        {
            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {
                Logger.Log($"MOVB PONI={regs.PONI} PTM={regs.currentRegisters.STS.PTM} Src (A)={Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)} Dst(X)={Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.X, 4)} len_s(D) ={regs.currentRegisters.D & 0x0fff}  len_d(T) ={regs.currentRegisters.T & 0x0fff}", Logger.LogLevel.DETAIL);
            }
            doMoveBytes(false);
        }

        /// <summary>
        /// Byte move that first refuses overlapping source and destination areas.
        /// </summary>
        private void MOVBF()
        {
            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {
                Logger.Log($"MOVBF PONI={regs.PONI} PTM={regs.currentRegisters.STS.PTM} Src (A)={Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)} Dst(X)={Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.X, 4)} len_s(D) ={regs.currentRegisters.D & 0x0fff}  len_d(T) ={regs.currentRegisters.T & 0x0fff}", Logger.LogLevel.DETAIL);
            }
            doMoveBytes(true);
        }

        /// <summary>
        /// Moves bytes from the field at A, with length and flags in D, to the field at X, with
        /// length and flags in T. Bits 0-11 of D and T are lengths, bit 15 marks that the next byte
        /// is the right byte of the current word, and D bit 13 marks that the lengths have already
        /// been prepared. The move runs for the shorter length, and both sides use the alternative
        /// page table.
        /// </summary>
        private void doMoveBytes(bool checkOverlapping)
        {
            int lengthMask = 0x0fff;
            int value;
            int sourceLength = regs.currentRegisters.D & lengthMask;
            int destinationLength = regs.currentRegisters.T & lengthMask;
            // Copies no more bytes than the destination can hold.
            if (destinationLength < sourceLength)
            {
                sourceLength = destinationLength;
            }

            // With D bit 13 clear, T's count becomes the move length, D's low bits are cleared and
            // D bit 13 is set, so the second loop then runs from 0 up to that length. D takes bits
            // 14-15 from T here.
            if (!UShortExtensions.BIT(regs.currentRegisters.D, 13))
            {
                regs.currentRegisters.T = (ushort)((regs.currentRegisters.T & 0xc000) | sourceLength);
                regs.currentRegisters.D = (ushort)(regs.currentRegisters.T & 0xc000);
                regs.currentRegisters.D = UShortExtensions.SetBIT(regs.currentRegisters.D, 13);
            }

            if (checkOverlapping)
            {
                // Overlap is judged on word ranges of half the byte length from each start. A =
                // 0x100, X = 0x102 and 8 bytes give source 0x100-0x104 and destination
                // 0x102-0x106, which intersect. MOVBF then returns without moving anything and
                // without stepping PC.
                int halfLength = sourceLength >> 1;
                int sourceStart = regs.currentRegisters.A;
                ushort destinationStart = regs.currentRegisters.X;
                int sourceEnd = sourceStart + halfLength;
                int destinationEnd = destinationStart + halfLength;
                if (destinationStart < sourceEnd && destinationEnd > sourceStart)
                {
                    return;
                }
            }

            CpuND100.PageTable sourceTable = CpuND100.PageTable.AlternativePageTable;
            CpuND100.PageTable destinationTable = CpuND100.PageTable.AlternativePageTable;
            CpuND100.WriteMode mode;

            // Both branches step A and X upward from the start addresses, which also copies an
            // overlapping area correctly when the destination is the lower one. The first branch
            // counts T's length down, the second counts from D's length up to T's length.
            if (regs.currentRegisters.X < regs.currentRegisters.A)
            {
                for (int count = regs.currentRegisters.T & lengthMask; count > 0; count--)
                {
                    // D bit 15 selects the right byte of the source word, and the 16-bit read is
                    // narrowed to that byte.
                    bool rightByte = UShortExtensions.BIT(regs.currentRegisters.D, 15);
                    value = cpu.ReadVirtualMemory(regs.currentRegisters.A, sourceTable);
                    if (!rightByte)
                    {
                        value = (byte)((value >> 8) & 0xff);
                    }
                    else
                    {
                        value = (byte)(value & 0xff);
                    }

                    // T bit 15 selects which half of the destination word receives the byte.
                    mode = UShortExtensions.BIT(regs.currentRegisters.T, 15) ? CpuND100.WriteMode.LSB : CpuND100.WriteMode.MSB;
                    cpu.WriteVirtualMemory(regs.currentRegisters.X, (byte)value, destinationTable, mode);

                    // A advances only after the right source byte has been read, so a field
                    // starting on a left byte uses each word twice.
                    regs.currentRegisters.D = UShortExtensions.FlipBIT(regs.currentRegisters.D, 15);
                    if (!UShortExtensions.BIT(regs.currentRegisters.D, 15))
                    {
                        regs.currentRegisters.A++;
                    }

                    regs.currentRegisters.T = UShortExtensions.FlipBIT(regs.currentRegisters.T, 15);
                    if (!UShortExtensions.BIT(regs.currentRegisters.T, 15))
                    {
                        regs.currentRegisters.X++;
                    }
                }
            }
            else
            {
                // Here the count runs from D's length up to T's length. After the preparation step
                // above, where D's count is 0, it moves exactly the prepared number of bytes.
                for (int count = regs.currentRegisters.D & lengthMask; count < (regs.currentRegisters.T & lengthMask); count++)
                {
                    bool rightByte = UShortExtensions.BIT(regs.currentRegisters.D, 15);
                    value = cpu.ReadVirtualMemory(regs.currentRegisters.A, sourceTable);
                    if (!rightByte)
                    {
                        value = (byte)((value >> 8) & 0xff);
                    }
                    else
                    {
                        value = (byte)(value & 0xff);
                    }

                    mode = UShortExtensions.BIT(regs.currentRegisters.T, 15) ? CpuND100.WriteMode.LSB : CpuND100.WriteMode.MSB;
                    cpu.WriteVirtualMemory(regs.currentRegisters.X, (byte)value, destinationTable, mode);

                    regs.currentRegisters.D = UShortExtensions.FlipBIT(regs.currentRegisters.D, 15);
                    if (!UShortExtensions.BIT(regs.currentRegisters.D, 15))
                    {
                        regs.currentRegisters.A++;
                    }

                    regs.currentRegisters.T = UShortExtensions.FlipBIT(regs.currentRegisters.T, 15);
                    if (!UShortExtensions.BIT(regs.currentRegisters.T, 15))
                    {
                        regs.currentRegisters.X++;
                    }
                }
            }

            // At the end D keeps only bits 14-15. MOVBF also clears T bits 0-13, while MOVB keeps
            // T's bits 0-11 and 14-15 and clears bits 12-13.
            regs.currentRegisters.D &= 0xc000;
            if (checkOverlapping)
            {
                regs.currentRegisters.T &= 0xc000;
            }
            else
            {
                regs.currentRegisters.T &= 0xcfff;
            }

            regs.PC++;
        }

        // Move L words from D (source) to T (destination). The displacement selects page tables or physical memory.
        private void MOVEW()
        {
            // Copies L words from the address in D to the address in T, with the decoded
            // displacement choosing the access path: 0 standard to standard, 1 standard to
            // alternative, 2 standard to physical, 3 alternative to standard, 4 alternative to
            // alternative, 5 alternative to physical, 6 and 7 physical to standard and to
            // alternative, 8 physical to physical.
            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {
                Logger.Log($"MOVEW PONI={regs.PONI} PTM={regs.currentRegisters.STS.PTM} Src (D)={Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.D, 4)} Dst(T)={Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.T, 4)} WC(L) ={regs.currentRegisters.L} MODE({regs.fetched.mriDisplacement})", Logger.LogLevel.DETAIL);
            }

            ushort wordCount = regs.currentRegisters.L;
            // A count above 2048 makes the instruction do nothing, with no register change.
            if (wordCount > 2048)
            {
                return;
            }

            uint source = regs.currentRegisters.D;
            uint destination = regs.currentRegisters.T;
            bool sourceExtended = false;
            bool destinationExtended = false;

            // A physical operand uses a 32-bit address whose high half comes from A for the source
            // and from X for the destination.
            switch (regs.fetched.mriDisplacement)
            {
                case 2:
                case 5:
                    destination |= (uint)regs.currentRegisters.X << 16;
                    destinationExtended = true;
                    break;
                case 6:
                case 7:
                    source |= (uint)regs.currentRegisters.A << 16;
                    sourceExtended = true;
                    break;
                case 8:
                    destination |= (uint)regs.currentRegisters.X << 16;
                    destinationExtended = true;
                    source |= (uint)regs.currentRegisters.A << 16;
                    sourceExtended = true;
                    break;
            }

            if (regs.fetched.mriDisplacement > 8)
            {
                // Displacements above 8 raise the illegal-instruction internal interrupt with the
                // opcode and PC. The check comes after the extension switch, which leaves those
                // values untouched.
                cpu.InternalInterruptLvl14(CpuND100.InternalInterrupt.ILLEGAL_INSTRUCTION, regs.fetched.OpCode, regs.PC, $"Invalid instruction 'MOVEW {regs.fetched.mriDisplacement}'");
                return;
            }

            ushort value = 0;
            // Both addresses advance one word per iteration, and the loop runs until the count
            // reaches zero.
            for (; wordCount > 0; source++, destination++, wordCount--)
            {
                switch (regs.fetched.mriDisplacement)
                {
                    case 0:
                        value = (ushort)cpu.ReadVirtualMemory(source, CpuND100.PageTable.StandardPageTable);
                        cpu.WriteVirtualMemory(destination, value, CpuND100.PageTable.StandardPageTable, CpuND100.WriteMode.WORD);
                        break;
                    case 1:
                        value = (ushort)cpu.ReadVirtualMemory(source, CpuND100.PageTable.StandardPageTable);
                        cpu.WriteVirtualMemory(destination, value, CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD);
                        break;
                    case 2:
                        value = (ushort)cpu.ReadVirtualMemory(source, CpuND100.PageTable.StandardPageTable);
                        cpu.WritePhysicalMemory(destination, value, true);
                        break;
                    case 3:
                        value = (ushort)cpu.ReadVirtualMemory(source, CpuND100.PageTable.AlternativePageTable);
                        cpu.WriteVirtualMemory(destination, value, CpuND100.PageTable.StandardPageTable, CpuND100.WriteMode.WORD);
                        break;
                    case 4:
                        value = (ushort)cpu.ReadVirtualMemory(source, CpuND100.PageTable.AlternativePageTable);
                        cpu.WriteVirtualMemory(destination, value, CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD);
                        break;
                    case 5:
                        value = (ushort)cpu.ReadVirtualMemory(source, CpuND100.PageTable.AlternativePageTable);
                        cpu.WritePhysicalMemory(destination, value, true);
                        break;
                    case 6:
                        value = (ushort)cpu.ReadPhysicalMemory(source, false);
                        cpu.WriteVirtualMemory(destination, value, CpuND100.PageTable.StandardPageTable, CpuND100.WriteMode.WORD);
                        break;
                    case 7:
                        value = (ushort)cpu.ReadPhysicalMemory(source, true);
                        cpu.WriteVirtualMemory(destination, value, CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD);
                        break;
                    case 8:
                        value = (ushort)cpu.ReadPhysicalMemory(source, true);
                        cpu.WritePhysicalMemory(destination, value, true);
                        break;
                }
            }

            // Afterwards L is 0 and D and T point past the last word; for physical operands the
            // carry reaches A or X. Mode 2 with T = 0xFFFF, X = 1 and L = 2 ends with T = 0x0001
            // and X = 0x0002.
            regs.currentRegisters.L = wordCount;
            regs.currentRegisters.D = (ushort)(source & 0xffff);
            if (sourceExtended)
            {
                regs.currentRegisters.A = (ushort)((source >> 16) & 0xffff);
            }
            regs.currentRegisters.T = (ushort)(destination & 0xffff);
            if (destinationExtended)
            {
                regs.currentRegisters.X = (ushort)((destination >> 16) & 0xffff);
            }
        }


        // ============================================================================
        // FLOATING POINT   (TRM 2210 and NDB1154.0)
        // ============================================================================
        public void FAD()
        {
            // Floating add of the register operand and the memory operand at the effective
            // address. In FPP32 mode both are converted to double, added and converted back into
            // A:D, leaving T untouched. In FPP48 mode the result goes to T:A:D through Add48 when
            // the signs agree and through Subtract48 when they differ, because the helpers work on
            // magnitudes.
            Emulated.Lib.FPP.FPPType type = (regs.fppType == CpuND100.FPPType.FPP32) ? FPP.FPPType.FPP32 : FPP.FPPType.FPP48;

            FPP Tad_mem = new FPP(type);
            FPP Tad_reg = new FPP(type);
            FPP result = new FPP(type);

            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {
                Logger.Log(
                    $"FAD REGS [{Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.T, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.D, 4)}] FPPType[{regs.fppType}]", Logger.LogLevel.DETAIL);
            }

            FetchFromReg(Tad_reg);
            FetchFromMem(Tad_mem);

            if (regs.fppType == CpuND100.FPPType.FPP32)
            {
                double b = Tad_reg.ToDouble();
                double a = Tad_mem.ToDouble();
                double r = a + b;
                if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
                    Logger.Log($"FAD {r} = {Tad_reg.ToDouble()} + {Tad_mem.ToDouble()}", Logger.LogLevel.DETAIL);
                result.FromDouble(r);
                // ToLong supplies the packed 32-bit form; its high half becomes A and its low half
                // D.
                long x = result.ToLong();
                regs.currentRegisters.A = (ushort)((x >> 16) & 0xffff);
                regs.currentRegisters.D = (ushort)((x) & 0xffff);
            }
            // TRM 2160 page 240. 
            else if (Tad_mem.Sign ^ Tad_reg.Sign)
            {
                Subtract48(Tad_mem, Tad_reg);
            }
            else
            {
                Add48(Tad_mem, Tad_reg);
            }

            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {
                Logger.Log($"FAD RESULT[{Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.T, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.D, 4)}]", Logger.LogLevel.DETAIL);
            }

        }

        /// <summary>
        /// Floating subtract, register minus memory. FPP32 does it in double. FPP48 flips the
        /// memory operand's sign and then adds or subtracts magnitudes exactly as FAD does.
        /// </summary>
        public void FSB()
        {
            Emulated.Lib.FPP.FPPType type = (regs.fppType == CpuND100.FPPType.FPP32) ? FPP.FPPType.FPP32 : FPP.FPPType.FPP48;

            FPP Tad_mem = new FPP(type);
            FPP Tad_reg = new FPP(type);
            FPP result = new FPP(type);

            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {
                Logger.Log(
                    $"FSB REGS [{Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.T, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.D, 4)}]  FPPType[{regs.fppType}]", Logger.LogLevel.DETAIL);
            }

            FetchFromReg(Tad_reg);
            FetchFromMem(Tad_mem);

            if (regs.fppType == CpuND100.FPPType.FPP32)
            {
                double b = Tad_reg.ToDouble();
                double a = Tad_mem.ToDouble();
                double r = b - a;
                if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
                    Logger.Log($"FSB {r} = {Tad_reg.ToDouble()} - {Tad_mem.ToDouble()}", Logger.LogLevel.DETAIL);
                result.FromDouble(r);
                long x = result.ToLong();
                regs.currentRegisters.A = (ushort)((x >> 16) & 0xffff);
                regs.currentRegisters.D = (ushort)((x) & 0xffff);
            }
            else
            {
                // TRM 2160 page 242. 
                Tad_mem.Sign = !Tad_mem.Sign;
                if (Tad_mem.Sign ^ Tad_reg.Sign)
                {
                    Subtract48(Tad_mem, Tad_reg);
                }
                else
                {
                    Add48(Tad_mem, Tad_reg);
                }
            }

            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {

                Logger.Log($"FSB RESULT[{Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.T, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.D, 4)}]", Logger.LogLevel.DETAIL);
            }
        }

        /// <summary>
        /// Floating multiply of the register and memory operands. FPP32 multiplies doubles; FPP48
        /// multiplies the mantissas and adds the exponents directly.
        /// </summary>
        public void FMU()
        {
            Emulated.Lib.FPP.FPPType type = (regs.fppType == CpuND100.FPPType.FPP32) ? FPP.FPPType.FPP32 : FPP.FPPType.FPP48;

            FPP Tad_mem = new FPP(type);
            FPP Tad_reg = new FPP(type);
            FPP result = new FPP(type);

            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {
                Logger.Log(
                    $"FMU REGS [{Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.T, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.D, 4)}] FPPType[{regs.fppType}]", Logger.LogLevel.DETAIL);
            }
            FetchFromReg(Tad_reg);
            FetchFromMem(Tad_mem);

            if (regs.fppType == CpuND100.FPPType.FPP32)
            {
                double b = Tad_reg.ToDouble();
                double a = Tad_mem.ToDouble();
                double r = a * b;
                if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
                    Logger.Log($"FMU {r} = {Tad_reg.ToDouble()} * {Tad_mem.ToDouble()}", Logger.LogLevel.DETAIL);
                result.FromDouble(r);
                long x = result.ToLong();
                regs.currentRegisters.A = (ushort)((x >> 16) & 0xffff);
                regs.currentRegisters.D = (ushort)((x) & 0xffff);
            }
            else
            {
                // TRM 2160 page 244. 
                ulong product = (ulong)(Tad_reg.Mantissa * Tad_mem.Mantissa);
                // The exponents are unbiased here; 0x4000 is added back when T is written.
                long exponent = Tad_reg.Exponent + Tad_mem.Exponent;
                bool sign = Tad_reg.Sign ^ Tad_mem.Sign;

                if ((product >> 63) == 0)
                {
                    product <<= 1;
                    exponent--;
                }

                // Only the top 32 bits of the product are kept; bits 0-31 are dropped without
                // rounding.
                regs.currentRegisters.A = (ushort)((product >> 48) & 0xffff);
                regs.currentRegisters.D = (ushort)((product >> 32) & 0xffff);
                regs.currentRegisters.T = (ushort)(exponent + 0x4000);
                if (sign)
                {
                    regs.currentRegisters.T |= 0x8000;
                }

                // A zero product, or an exponent too small for the biased field, gives a true zero
                // in all three registers.
                if (product == 0 || exponent < -16383)
                {
                    regs.currentRegisters.T = regs.currentRegisters.A = regs.currentRegisters.D = 0;
                }
            }

            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {

                Logger.Log($"FMU RESULT[{Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.T, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.D, 4)}]", Logger.LogLevel.DETAIL);
            }

        }

        /// <summary>
        /// Floating divide, register operand divided by memory operand. A zero divisor or a zero
        /// dividend sets Z and requests the Z interrupt check.
        /// </summary>
        public void FDV()
        {
            Emulated.Lib.FPP.FPPType type = (regs.fppType == CpuND100.FPPType.FPP32) ? FPP.FPPType.FPP32 : FPP.FPPType.FPP48;

            FPP Tad_mem = new FPP(type);
            FPP Tad_reg = new FPP(type);
            FPP result = new FPP(type);

            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {
                Logger.Log(
                    $"FDV REGS [{Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.T, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.D, 4)}] FPPType[{regs.fppType}]", Logger.LogLevel.DETAIL);
            }

            FetchFromReg(Tad_reg);
            FetchFromMem(Tad_mem);

            if (regs.fppType == CpuND100.FPPType.FPP32)
            {
                double b = Tad_mem.ToDouble();
                double a = Tad_reg.ToDouble();
                // A zero divisor yields A = 0x7FFF and D = 0xFFFF.
                if (b == 0)
                {
                    regs.currentRegisters.STS.Z = true;
                    regs.currentRegisters.A = 0x7fff;
                    regs.currentRegisters.D = 0xffff;
                    cpu.CheckForInterruptSTS_Z();
                    return;
                }

                // A zero dividend also sets Z here, and the result is zero.
                if (a == 0)
                {
                    regs.currentRegisters.STS.Z = true;
                    regs.currentRegisters.A = regs.currentRegisters.D = 0;
                    cpu.CheckForInterruptSTS_Z();
                    return;
                }

                double r = a / b;
                if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
                    Logger.Log($"FDV {r} = {Tad_mem.ToDouble()} / {Tad_reg.ToDouble()}", Logger.LogLevel.DETAIL);
                result.FromDouble(r);
                long x = result.ToLong();
                regs.currentRegisters.A = (ushort)((x >> 16) & 0xffff);
                regs.currentRegisters.D = (ushort)((x) & 0xffff);
            }
            else
            {
                // TRM 2160 page 246. 
                if (Tad_mem.Mantissa == 0)
                {
                    regs.currentRegisters.STS.Z = true;
                    regs.currentRegisters.T = 0x7fff;
                    regs.currentRegisters.A = regs.currentRegisters.D = 0xffff;
                    cpu.CheckForInterruptSTS_Z();
                    return;
                }

                if (Tad_reg.Mantissa == 0)
                {
                    regs.currentRegisters.STS.Z = true;
                    regs.currentRegisters.T = regs.currentRegisters.A = regs.currentRegisters.D = 0;
                    cpu.CheckForInterruptSTS_Z();
                    return;
                }

                // The dividend mantissa is shifted up 32 bits so that the 64-by-32 division yields
                // a 32-bit quotient. Equal mantissas of 0x80000000 give exactly 2^32, which the
                // normalization below halves to 0x80000000 while raising the exponent by one.
                Tad_reg.Mantissa = Tad_reg.Mantissa << 32;
                bool sign = Tad_mem.Sign ^ Tad_reg.Sign;
                int exponent = Tad_reg.Exponent - Tad_mem.Exponent;
                ulong quotient = Tad_reg.Mantissa / Tad_mem.Mantissa;
                // Any remainder rounds the quotient up by one.
                if ((Tad_reg.Mantissa % Tad_mem.Mantissa) != 0)
                {
                    quotient++;
                }

                if (quotient >= ((ulong)1 << 32))
                {
                    quotient >>= 1;
                    exponent++;
                }
                regs.currentRegisters.T = (ushort)(exponent + 0x4000);
                if (sign)
                {
                    regs.currentRegisters.T |= 0x8000;
                }
                regs.currentRegisters.A = (ushort)((quotient >> 16) & 0xffff);
                regs.currentRegisters.D = (ushort)((quotient) & 0xffff);
                // As in FMU, an exponent below the biased range clears all three registers.
                if (Tad_reg.Mantissa == 0 || exponent < -16383)
                {
                    regs.currentRegisters.T = regs.currentRegisters.A = regs.currentRegisters.D = 0;
                }
            }

            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {

                Logger.Log($"FDV RESULT[{Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.T, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.D, 4)}]", Logger.LogLevel.DETAIL);
            }

        }

        /// <summary>
        /// Adds two FPP48 magnitudes of the same sign and writes T:A:D. The operand with the larger
        /// exponent is the base, and the other is shifted right to align; bits shifted out are
        /// collected into a sticky bit 0. Exponents 5 and 3 with mantissas 0x80000000 and
        /// 0x80000003 give shift 2, sticky 1 and sum 0xA0000001.
        /// </summary>
        private void Add48(FPP tad_mem, FPP tad_reg)
        {
            if (tad_reg.Exponent > tad_mem.Exponent)
            {
                FPP t = tad_mem;
                tad_mem = tad_reg;
                tad_reg = t;
            }

            ulong mant;
            int shift = tad_mem.Exponent - tad_reg.Exponent;
            // For 32-bit mantissas, exponents more than 31 apart would shift the smaller operand
            // out completely, so the base mantissa is used as it is.
            if (shift > 31)
            {
                mant = tad_mem.Mantissa;
            }
            else
            {
                ulong sticky = (ulong)((shift != 0) && ((((1L << shift) - 1) & (long)tad_reg.Mantissa) != 0) ? 1 : 0);
                tad_reg.Mantissa >>= shift;
                // The + binds tighter than |, so the sticky bit is ORed into the sum.
                mant = tad_mem.Mantissa + tad_reg.Mantissa | sticky;
                // A carry past 32 bits is brought back by one right shift and an exponent
                // increment.
                if (mant > 0xffffffff)
                {
                    mant >>= 1;
                    tad_mem.Exponent++;
                }
            }

            if (mant == 0)
            {
                regs.currentRegisters.T = regs.currentRegisters.A = regs.currentRegisters.D = 0;
                return;
            }

            regs.currentRegisters.T = (ushort)(tad_mem.Exponent + 0x4000);
            if (tad_mem.Sign)
            {
                regs.currentRegisters.T |= 0x8000;
            }
            regs.currentRegisters.A = (ushort)(mant >> 16);
            regs.currentRegisters.D = (ushort)(mant);
        }

        /// <summary>
        /// Subtracts FPP48 magnitudes of opposite signs and writes T:A:D. After alignment the
        /// larger magnitude becomes the minuend and supplies the sign, and the difference is
        /// shifted left until bit 31 is set. Exponents of 4 with mantissas 0x80000000 and
        /// 0xC0000000 give 0x40000000, normalized to 0x80000000 with exponent 3 and the sign of the
        /// larger operand.
        /// </summary>
        private void Subtract48(FPP tad_mem, FPP tad_reg)
        {
            if (tad_reg.Exponent > tad_mem.Exponent)
            {
                FPP t = tad_mem;
                tad_mem = tad_reg;
                tad_reg = t;
            }

            ulong mant;
            int shift = tad_mem.Exponent - tad_reg.Exponent;
            if (shift > 31)
            {
                mant = tad_mem.Mantissa;
            }
            else
            {
                ulong sticky = (ulong)((shift != 0) && ((((1L << shift) - 1) & (long)tad_reg.Mantissa) != 0) ? 1 : 0);
                tad_reg.Mantissa >>= shift;
                tad_reg.Exponent = tad_mem.Exponent;
                // Swapping after alignment keeps the subtraction below unsigned and makes the sign
                // follow the larger magnitude.
                if (tad_reg.Mantissa > tad_mem.Mantissa)
                {
                    FPP t = tad_mem;
                    tad_mem = tad_reg;
                    tad_reg = t;
                }

                mant = tad_mem.Mantissa - tad_reg.Mantissa | sticky;
                // The normalization loop ends because mant is nonzero; an exact cancellation
                // instead gives zero in all three registers.
                if (mant != 0)
                {
                    while ((mant & 0x80000000) == 0)
                    {
                        mant <<= 1;
                        tad_mem.Exponent--;
                    }
                }
                else
                {
                    regs.currentRegisters.T = regs.currentRegisters.A = regs.currentRegisters.D = 0;
                    return;
                }
            }

            regs.currentRegisters.T = (ushort)(tad_mem.Exponent + 0x4000);
            if (tad_mem.Sign)
            {
                regs.currentRegisters.T |= 0x8000;
            }

            regs.currentRegisters.A = (ushort)(mant >> 16);
            regs.currentRegisters.D = (ushort)mant;
        }

        /// <summary>
        /// In FPP48 mode T holds the exponent word in front of A:D. In FPP32 mode a zero is passed
        /// in that place and only A:D carry the number.
        /// </summary>
        private void FetchFromReg(FPP tad_reg)
        {
            if (regs.fppType == CpuND100.FPPType.FPP48)
            {
                tad_reg.From3Words(regs.currentRegisters.T, regs.currentRegisters.A, regs.currentRegisters.D);
            }
            else
            {
                tad_reg.From3Words(0, regs.currentRegisters.A, regs.currentRegisters.D);
            }
        }

        /// <summary>
        /// Reads the memory operand at the effective address: three words (exponent, high, low) in
        /// FPP48 mode, or two words in FPP32 mode. A negative effective address leaves the FPP as
        /// constructed, without reading memory.
        /// </summary>
        private void FetchFromMem(FPP tad_mem)
        {
            ushort exp = 0;
            ushort hi = 0;
            ushort lo = 0;

            if (regs.fetched.EffectiveAddress < 0)
                return;
            uint address = (uint)regs.fetched.EffectiveAddress;
            if (regs.fppType == CpuND100.FPPType.FPP48)
            {
                exp = (ushort)cpu.ReadVirtualMemory(address, regs.fetched.pageTable);
                hi = (ushort)cpu.ReadVirtualMemory(address + 1, regs.fetched.pageTable);
                lo = (ushort)cpu.ReadVirtualMemory(address + 2, regs.fetched.pageTable);
                if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
                {
                    Logger.Log($"MEM48 [{Emulated.Lib.Numeric.Num2Str(exp, 4)} {Emulated.Lib.Numeric.Num2Str(hi, 4)} {Emulated.Lib.Numeric.Num2Str(lo, 4)}]", Logger.LogLevel.DETAIL);
                }
            }
            else
            {
                exp = 0;
                hi = (ushort)cpu.ReadVirtualMemory(address, regs.fetched.pageTable);
                lo = (ushort)cpu.ReadVirtualMemory(address + 1, regs.fetched.pageTable);
                if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
                {
                    Logger.Log($"MEM32 [{Emulated.Lib.Numeric.Num2Str(exp, 4)} {Emulated.Lib.Numeric.Num2Str(hi, 4)} {Emulated.Lib.Numeric.Num2Str(lo, 4)}]", Logger.LogLevel.DETAIL);
                }
            }

            tad_mem.From3Words(exp, hi, lo);
        }

        /// <summary>
        /// Converts the signed integer in A to floating form, using the decoded scaling field as
        /// the binary point position. 16 is the plain integer case; other values are only flagged
        /// in the detail log.
        /// </summary>
        public void NLZ()
        {
            // TRM 2160 page 197
            Emulated.Lib.FPP.FPPType type = (regs.fppType == CpuND100.FPPType.FPP32) ? FPP.FPPType.FPP32 : FPP.FPPType.FPP48;

            double f;
            string extraLog = "";
            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL) && regs.fetched.riScaling != 0x10)
            {
                extraLog += $"[Wrong scale factor {Emulated.Lib.Numeric.Num2Str(regs.fetched.riScaling, 4)}] ";
            }
            // FPP32: A is read as a signed 16-bit value and converted through double, the exponent
            // is lowered by the scaling minus 16, and the packed result goes to A:D.
            if (type == FPP.FPPType.FPP32)
            {
                if ((regs.currentRegisters.A & 0x8000) != 0)
                    f = (double)(regs.currentRegisters.A - 0x10000);
                else
                    f = regs.currentRegisters.A;

                FPP fp = new FPP(type);
                fp.FromDouble(f);
                fp.Exponent -= (regs.fetched.riScaling - 0x10);
                long lft = fp.ToLong();
                regs.currentRegisters.A = (ushort)((lft >> 16) & 0xffff);
                regs.currentRegisters.D = (ushort)(lft & 0xffff);

                if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
                {
                    extraLog += $" => [A:{Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)}] [D:{Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.D, 4)}]";
                }

            }
            else
            {
                // FPP48 builds the sign and magnitude by hand, and D is always cleared.
                int sign = 0;
                regs.currentRegisters.D = 0;
                // Zero gives T = 0 and returns, which skips the log line.
                if (regs.currentRegisters.A == 0)
                {
                    regs.currentRegisters.T = 0;
                    return;
                }

                int val = (short)regs.currentRegisters.A;
                // The exponent starts at the bias plus the scaling and drops by one for each
                // normalizing left shift. A = 1 with scaling 16 starts at 0x4010 and shifts 15
                // times, giving T = 0x4001 and A = 0x8000. A = 0xFFFF gives the same magnitude
                // with the sign set, T = 0xC001.
                int exp = 0x4000 + regs.fetched.riScaling;
                if (val < 0)
                {
                    val = -val;
                    sign = 0x8000;
                }
                // Only -32768 has a magnitude above 0x7FFF. It is halved here and the loop shifts
                // it back, so the result is the normalized 0x8000 with the exponent restored.
                if (val > 0x7fff) {
                    val >>= 1;
                    exp++;
                }
            
                while ((val & 0x8000) == 0)
                {
                    val <<= 1;
                    exp--;
                }
                regs.currentRegisters.T = (ushort)(exp + sign);
                regs.currentRegisters.A = (ushort)val;

            }

            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {
                Logger.Log($"NLZ REGS [{Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.T, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.D, 4)}] Scaling={regs.fetched.riScaling} {extraLog}", Logger.LogLevel.DETAIL);
            }
        }

        /// <summary>
        /// Converts the floating value in the registers back to a signed integer in A, using the
        /// decoded scaling field.
        /// </summary>
        public void DNZ()
        {
            // TRM 2160 page 198
            Emulated.Lib.FPP.FPPType type = (regs.fppType == CpuND100.FPPType.FPP32) ? FPP.FPPType.FPP32 : FPP.FPPType.FPP48;

            string extraLog = "";

            // FPP32: the scaling plus 16 is added to the exponent and the value is taken as a
            // double. Outside the 16-bit signed range Z is set and A becomes 0; otherwise the
            // value is cast into A and D is cleared.
            if (type == FPP.FPPType.FPP32)
            {
                FPP fp = new FPP(type);
                fp.From3Words(regs.currentRegisters.T, regs.currentRegisters.A, regs.currentRegisters.D);
                fp.Exponent += (regs.fetched.riScaling + 0x10);
                double f = fp.ToDouble();
                if (f > 32767 || f < -32768)
                {
                    //overflow. 
                    extraLog = $" => [ERROR f=={f}]";
                    regs.currentRegisters.STS.Z = true;
                    regs.currentRegisters.A = 0;
                }
                else
                {
                    ushort res = (ushort)f;
                    regs.currentRegisters.A = (ushort)((res) & 0xffff);
                    regs.currentRegisters.D = 0;
                    extraLog = $" => [A={regs.currentRegisters.A}]";
                }

            }
            else
            {
                int shiftedMantissa = 0;
                // FPP48: the unbiased exponent plus the scaling gives the right shift applied to
                // the mantissa in A. With T = 0x4001 and a sum of -15, A = 0x8000 shifted right 15
                // gives 1. A sum of zero or more leaves the result 0.
                int exp = ((regs.currentRegisters.T & 0x7fff) - 0x4000) + regs.fetched.riScaling;
                if (exp < 0)
                {
                    shiftedMantissa = regs.currentRegisters.A;
                    shiftedMantissa >>= -exp;
                }

                if (shiftedMantissa > 0x7fff)
                {
                    regs.currentRegisters.STS.Z = true;
                }

                // The sign bit of T negates the magnitude; T and D are cleared afterwards.
                if ((regs.currentRegisters.T & 32768) != 0)
                {
                    shiftedMantissa = -shiftedMantissa;
                }

                regs.currentRegisters.T = regs.currentRegisters.D = 0;
                regs.currentRegisters.A = (ushort)(shiftedMantissa);
            }

            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {
                Logger.Log($"DNZ REGS [{Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.T, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)} {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.D, 4)}] Scaling={regs.fetched.riScaling} {extraLog}", Logger.LogLevel.DETAIL);
            }
        }

        /// <summary>
        /// Stores zero at the effective address through the page table chosen during decoding.
        /// </summary>
        public void STZ()
        {
            cpu.WriteVirtualMemory((uint)regs.fetched.EffectiveAddress, 0, regs.fetched.pageTable, CpuND100.WriteMode.WORD);
        }

        public void STA()
        {
            cpu.WriteVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.currentRegisters.A, regs.fetched.pageTable, CpuND100.WriteMode.WORD);
        }

        public void STT()
        {
            cpu.WriteVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.currentRegisters.T, regs.fetched.pageTable, CpuND100.WriteMode.WORD);
        }

        public void STX()
        {
            cpu.WriteVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.currentRegisters.X, regs.fetched.pageTable, CpuND100.WriteMode.WORD);
        }

        /// <summary>
        /// Double-word store: A at the effective address and D at the next word.
        /// </summary>
        public void STD()
        {
            cpu.WriteVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.currentRegisters.A, regs.fetched.pageTable, CpuND100.WriteMode.WORD);
            cpu.WriteVirtualMemory((uint)regs.fetched.EffectiveAddress + 1, regs.currentRegisters.D, regs.fetched.pageTable, CpuND100.WriteMode.WORD);
        }

        /// <summary>
        /// Three-word store in the same T, A, D order that LDF and the FPP48 memory operand read.
        /// </summary>
        public void STF()
        {
            cpu.WriteVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.currentRegisters.T, regs.fetched.pageTable, CpuND100.WriteMode.WORD);
            cpu.WriteVirtualMemory((uint)regs.fetched.EffectiveAddress + 1, regs.currentRegisters.A, regs.fetched.pageTable, CpuND100.WriteMode.WORD);
            cpu.WriteVirtualMemory((uint)regs.fetched.EffectiveAddress + 2, regs.currentRegisters.D, regs.fetched.pageTable, CpuND100.WriteMode.WORD);
        }

        /// <summary>
        /// Increments the memory word. When it wraps from 0xFFFF to 0, PC is stepped so the next
        /// instruction is skipped.
        /// </summary>
        public void MIN()
        {
            ushort val = (ushort)cpu.ReadVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.fetched.pageTable);
            val++;
            cpu.WriteVirtualMemory((uint)regs.fetched.EffectiveAddress, val, regs.fetched.pageTable, CpuND100.WriteMode.WORD);
            if (val == 0)
            {
                regs.PC++;
            }
        }

        public void LDA()
        {
            regs.currentRegisters.A = (ushort)cpu.ReadVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.fetched.pageTable);
        }

        public void LDT()
        {
            regs.currentRegisters.T = (ushort)cpu.ReadVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.fetched.pageTable);
        }

        public void LDX()
        {
            regs.currentRegisters.X = (ushort)cpu.ReadVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.fetched.pageTable);
        }

        /// <summary>
        /// Loads A from the effective address and D from the following word.
        /// </summary>
        public void LDD()
        {
            regs.currentRegisters.A = (ushort)cpu.ReadVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.fetched.pageTable);
            regs.currentRegisters.D = (ushort)cpu.ReadVirtualMemory((uint)regs.fetched.EffectiveAddress + 1, regs.fetched.pageTable);
        }

        /// <summary>
        /// Loads T, A and D from three consecutive words, the FPP48 operand layout.
        /// </summary>
        public void LDF()
        {
            regs.currentRegisters.T = (ushort)cpu.ReadVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.fetched.pageTable);
            regs.currentRegisters.A = (ushort)cpu.ReadVirtualMemory((uint)regs.fetched.EffectiveAddress + 1, regs.fetched.pageTable);
            regs.currentRegisters.D = (ushort)cpu.ReadVirtualMemory((uint)regs.fetched.EffectiveAddress + 2, regs.fetched.pageTable);
        }

        // ============================================================================
        //
        // Extended Memory Instructions  PLM 2e , NDB-11.4.5 and NDB-11.4.8  and  TRM2215
        //
        // ============================================================================
        private uint calcEL(sbyte displacement)
        {
            // Builds a 24-bit physical address. T bits 0-7 form the high byte, and X plus the
            // signed displacement, wrapped to 16 bits, forms the low part. X = 0xFFFF with
            // displacement 2 and T low byte 0x12 gives 0x120001.
            int eadd = (regs.currentRegisters.X + displacement) & 0xffff;
            eadd = ((regs.currentRegisters.T & 0xff) << 16) | eadd;
            eadd = eadd & 0xff_ffff;
            return (uint)eadd;
        }

        /// <summary>
        /// Reads one word at a physical address built by calcEL, bypassing both page tables.
        /// </summary>
        private uint ReadEL(uint el)
        {
            // EL uses physical address
            return (uint)cpu.ReadPhysicalMemory(el, true);
        }

        /// <summary>
        /// Writes one word at a physical address built by calcEL.
        /// </summary>
        private void WriteEL(uint el, ushort value)
        {
            // EL uses physical address
            cpu.WritePhysicalMemory(el, value, true);
        }

        /// <summary>
        /// LDATX and the TX instructions that follow take their address from calcEL with the
        /// decoded displacement.
        /// </summary>
        public void LDATX()
        {
            regs.currentRegisters.A = (ushort)ReadEL(calcEL(regs.fetched.mriDisplacement));
        }

        public void LDXTX()
        {
            regs.currentRegisters.X = (ushort)ReadEL(calcEL(regs.fetched.mriDisplacement));
        }

        /// <summary>
        /// Two-word load: A from the physical address and D from the next one, which may carry into
        /// the high byte.
        /// </summary>
        public void LDDTX()
        {
            uint el = calcEL(regs.fetched.mriDisplacement);
            regs.currentRegisters.A = (ushort)ReadEL(el);
            regs.currentRegisters.D = (ushort)ReadEL(el + 1);
        }

        /// <summary>
        /// B gets twice the loaded word in its low 16 bits, with bits 9-15 forced on; a word of
        /// 0x0123 gives B = 0xFE46.
        /// </summary>
        public void LDBTX()
        {
            uint el = calcEL(regs.fetched.mriDisplacement);
            uint IntByte = ReadEL(el);
            regs.currentRegisters.B = (ushort)(((IntByte + IntByte) & 0xffff) | 0xfe00);
        }

        public void STATX()
        {
            uint el = calcEL(regs.fetched.mriDisplacement);
            WriteEL(el, regs.currentRegisters.A);
        }

        public void STZTX()
        {
            uint el = calcEL(regs.fetched.mriDisplacement);
            WriteEL(el, 0);
        }

        /// <summary>
        /// A goes to the physical address and D to the next word, matching LDDTX.
        /// </summary>
        public void STDTX()
        {
            uint el = calcEL(regs.fetched.mriDisplacement);
            WriteEL(el, regs.currentRegisters.A);
            WriteEL(el + 1, regs.currentRegisters.D);
        }

        // ============================================================================
        //
        // arithmetic instructions   TRM 2210 , Page 3-119
        //
        // ============================================================================

        //---------------------------------------------------------------------------//
        //                                A <- A + M
        //---------------------------------------------------------------------------//
        public void ADD()
        {
            // Get value at effective address
            ushort value = (ushort)cpu.ReadVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.fetched.pageTable);

            // Add with no carry in
            regs.currentRegisters.A = doAdd(regs.currentRegisters.A, value, 0);
        }

        //---------------------------------------------------------------------------//
        //                                A <- A - M
        //---------------------------------------------------------------------------//
        public void SUB()
        {
            // Get value at effective address
            ushort value = (ushort)cpu.ReadVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.fetched.pageTable);

            // Subtraction is done as A + ~M + 1, so C is set when no borrow occurs. A = 5, M = 3
            // gives 0x10002, storing A = 2 with C set; A = 3, M = 5 gives 0xFFFE with C clear.
            regs.currentRegisters.A = doAdd(regs.currentRegisters.A, (ushort)~value, 1);
        }

        //---------------------------------------------------------------------------//
        //                                A <- A & M
        //---------------------------------------------------------------------------//
        public void AND()
        {
            // Get value at effective address
            ushort value = (ushort)cpu.ReadVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.fetched.pageTable);

            // Logical AND leaves the status bits unchanged.
            regs.currentRegisters.A = (ushort)(regs.currentRegisters.A & value);
        }

        //---------------------------------------------------------------------------//
        //                                A <- A | M
        //---------------------------------------------------------------------------//
        public void ORA()
        {
            // Get value at effective address
            ushort value = (ushort)cpu.ReadVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.fetched.pageTable);

            // Logical OR leaves the status bits unchanged.
            regs.currentRegisters.A = (ushort)(regs.currentRegisters.A | value);
        }

        //---------------------------------------------------------------------------//
        //                                A <- A * M
        //---------------------------------------------------------------------------//
        public void MPY()
        {
            // Signed 16-by-16 multiply that keeps only the low 16 bits of the product in A.
            short operand = (short)cpu.ReadVirtualMemory((uint)regs.fetched.EffectiveAddress, regs.fetched.pageTable);
            short accumulator = (short)regs.currentRegisters.A;
            int result = operand * accumulator;
            // Q reflects only this instruction, while O is set on overflow and never cleared here.
            // 300 times 200 is 60000, so Q and O are set and A = 0xEA60.
            regs.currentRegisters.STS.Q = false;
            if (Math.Abs(result) > 32767)
            {
                regs.currentRegisters.STS.Q = true;
                regs.currentRegisters.STS.O = true;
            }
            regs.currentRegisters.A = (ushort)result;
        }

        // Add value to register, updating C, O and Q
        private ushort doAdd(ushort regValue, ushort addValue, ushort carry = 0)
        {
            // C reflects a carry out of bit 15. O and Q are set when both operands have the same
            // sign and the result's sign differs; like MPY, a non-overflowing add keeps O.
            int result = regValue + addValue + carry;
            // The 17-bit sum sets C when a carry leaves bit 15; 0xFFFF + 1 sets C and returns 0.
            if ((result & 0xFFFF0000) != 0)
            {
                regs.currentRegisters.STS.C = true;
            }
            else
            {
                regs.currentRegisters.STS.C = false;
            }

            // Signed overflow needs equal operand signs and a result sign that differs from them;
            // 0x7FFF + 1 gives 0x8000 and sets O and Q.
            int signDiff = (regValue & 0x8000) ^ (addValue & 0x8000);
            int resultSignDiff = (addValue & 0x8000) ^ (result & 0x8000);
            if (signDiff == 0 && resultSignDiff != 0)
            {
                regs.currentRegisters.STS.O = true;
                regs.currentRegisters.STS.Q = true;
            }
            else
            {
                regs.currentRegisters.STS.Q = false;
            }

            return (ushort)result;
        }

        // ============================================================================
        //
        // Argument instructions
        //
        // ============================================================================
        private ushort signExtend(sbyte value)
        {
            // Maps the 8-bit displacement to a 16-bit two's complement value: -3 (0xFD) becomes
            // 0xFFFD and 0x7F stays 0x007F.
            ushort result = (ushort)value;
            if ((value & 0x80) != 0)
            {
                result |= 0xff00;
            }
            return result;
        }

        public void SAA()
        {
            regs.currentRegisters.A = signExtend(regs.fetched.mriDisplacement);
        }

        /// <summary>
        /// The add forms go through doAdd with no carry in, so they update C, O and Q like ADD.
        /// </summary>
        public void AAA()
        {
            regs.currentRegisters.A = doAdd(regs.currentRegisters.A, signExtend(regs.fetched.mriDisplacement), 0);
        }

        public void SAX()
        {
            regs.currentRegisters.X = signExtend(regs.fetched.mriDisplacement);
        }

        public void AAX()
        {
            regs.currentRegisters.X = doAdd(regs.currentRegisters.X, signExtend(regs.fetched.mriDisplacement), 0);
        }

        public void SAT()
        {
            regs.currentRegisters.T = signExtend(regs.fetched.mriDisplacement);
        }

        public void AAT()
        {
            regs.currentRegisters.T = doAdd(regs.currentRegisters.T, signExtend(regs.fetched.mriDisplacement), 0);
        }

        public void SAB()
        {
            regs.currentRegisters.B = signExtend(regs.fetched.mriDisplacement);
        }

        public void AAB()
        {
            regs.currentRegisters.B = doAdd(regs.currentRegisters.B, signExtend(regs.fetched.mriDisplacement), 0);
        }

        // ============================================================================
        //
        // Bit operation instructions
        //
        // ============================================================================
        public void BSKP_ZRO()
        {
            // With STS as destination the decoded status selector chooses the flag; otherwise bit
            // bopBN of the chosen register is tested. A true condition steps P, skipping the next
            // instruction.
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                if (!GetSTSRegister(regs.fetched.bopStatusRegister))
                {
                    regs.currentRegisters.P++;
                }
            }
            else
            {
                ushort value = GetRopRegister(regs.fetched.roDst);
                if (!isBitSet(value, regs.fetched.bopBN))
                {
                    regs.currentRegisters.P++;
                }
            }
        }

        public void BSKP_ONE()
        {
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                if (GetSTSRegister(regs.fetched.bopStatusRegister))
                {
                    regs.currentRegisters.P++;
                }
            }
            else
            {
                ushort value = GetRopRegister(regs.fetched.roDst);
                if (isBitSet(value, regs.fetched.bopBN))
                {
                    regs.currentRegisters.P++;
                }
            }
        }

        /// <summary>
        /// Skips when the selected bit differs from the K accumulator.
        /// </summary>
        public void BSKP_BCM()
        {
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                if (GetSTSRegister(regs.fetched.bopStatusRegister) != regs.currentRegisters.STS.K)
                {
                    regs.currentRegisters.P++;
                }
            }
            else
            {
                ushort value = GetRopRegister(regs.fetched.roDst);
                if (isBitSet(value, regs.fetched.bopBN) != regs.currentRegisters.STS.K)
                {
                    regs.currentRegisters.P++;
                }
            }
        }

        /// <summary>
        /// Skips when the selected bit equals K.
        /// </summary>
        public void BSKP_BAC()
        {
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                if (GetSTSRegister(regs.fetched.bopStatusRegister) == regs.currentRegisters.STS.K)
                {
                    regs.currentRegisters.P++;
                }
            }
            else
            {
                ushort value = GetRopRegister(regs.fetched.roDst);
                if (isBitSet(value, regs.fetched.bopBN) == regs.currentRegisters.STS.K)
                {
                    regs.currentRegisters.P++;
                }
            }
        }

        /// <summary>
        /// Clears the selected bit and writes the register back. A status flag is cleared through
        /// SetSTSRegister, so clearing Z still runs its interrupt check.
        /// </summary>
        public void BSET_ZRO()
        {
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                SetSTSRegister(regs.fetched.bopStatusRegister, false);
                return;
            }
            ushort value = GetRopRegister(regs.fetched.roDst);
            value = clearBit(value, regs.fetched.bopBN);
            SetRopRegister(regs.fetched.roDst, value);
        }

        public void BSET_ONE()
        {
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                SetSTSRegister(regs.fetched.bopStatusRegister, true);
                return;
            }
            ushort value = GetRopRegister(regs.fetched.roDst);
            value = setBit(value, regs.fetched.bopBN);
            SetRopRegister(regs.fetched.roDst, value);
        }

        /// <summary>
        /// Inverts the selected bit.
        /// </summary>
        public void BSET_BCM()
        {
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                bool bit = GetSTSRegister(regs.fetched.bopStatusRegister);
                SetSTSRegister(regs.fetched.bopStatusRegister, !bit);
                return;
            }
            ushort value = GetRopRegister(regs.fetched.roDst);
            value = flipBit(value, regs.fetched.bopBN);
            SetRopRegister(regs.fetched.roDst, value);
        }

        /// <summary>
        /// Copies K into the selected bit.
        /// </summary>
        public void BSET_BAC()
        {
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                SetSTSRegister(regs.fetched.bopStatusRegister, regs.currentRegisters.STS.K);
                return;
            }
            ushort value = GetRopRegister(regs.fetched.roDst);
            value = setBitK(value, regs.fetched.bopBN, regs.currentRegisters.STS.K);
            SetRopRegister(regs.fetched.roDst, value);
        }

        /// <summary>
        /// Stores K into the selected bit and then clears K; the two steps must stay in this order.
        /// </summary>
        public void BSTA()
        {
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                SetSTSRegister(regs.fetched.bopStatusRegister, regs.currentRegisters.STS.K);
            }
            else
            {
                ushort value = GetRopRegister(regs.fetched.roDst);
                value = setBitK(value, regs.fetched.bopBN, regs.currentRegisters.STS.K);
                SetRopRegister(regs.fetched.roDst, value);
            }
            regs.currentRegisters.STS.K = false;
        }

        /// <summary>
        /// Stores the complement of K into the selected bit and then sets K.
        /// </summary>
        public void BSTC()
        {
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                SetSTSRegister(regs.fetched.bopStatusRegister, !regs.currentRegisters.STS.K);
            }
            else
            {
                ushort value = GetRopRegister(regs.fetched.roDst);
                value = setBitK(value, regs.fetched.bopBN, !regs.currentRegisters.STS.K);
                SetRopRegister(regs.fetched.roDst, value);
            }
            regs.currentRegisters.STS.K = true;
        }

        /// <summary>
        /// Loads the selected bit into K; BLDC below loads its complement.
        /// </summary>
        public void BLDA()
        {
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                regs.currentRegisters.STS.K = GetSTSRegister(regs.fetched.bopStatusRegister);
                return;
            }
            ushort value = GetRopRegister(regs.fetched.roDst);
            regs.currentRegisters.STS.K = isBitSet(value, regs.fetched.bopBN);
        }

        public void BLDC()
        {
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                regs.currentRegisters.STS.K = !GetSTSRegister(regs.fetched.bopStatusRegister);
                return;
            }
            ushort value = GetRopRegister(regs.fetched.roDst);
            regs.currentRegisters.STS.K = !isBitSet(value, regs.fetched.bopBN);
        }

        /// <summary>
        /// K becomes (not bit) AND K.
        /// </summary>
        public void BANC()
        {
            bool bit;
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                bit = GetSTSRegister(regs.fetched.bopStatusRegister);
            }
            else
            {
                ushort value = GetRopRegister(regs.fetched.roDst);
                bit = isBitSet(value, regs.fetched.bopBN);
            }
            regs.currentRegisters.STS.K = !bit && regs.currentRegisters.STS.K;
        }

        /// <summary>
        /// K becomes (not bit) OR K.
        /// </summary>
        public void BORC()
        {
            bool bit;
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                bit = GetSTSRegister(regs.fetched.bopStatusRegister);
            }
            else
            {
                ushort value = GetRopRegister(regs.fetched.roDst);
                bit = isBitSet(value, regs.fetched.bopBN);
            }
            regs.currentRegisters.STS.K = !bit || regs.currentRegisters.STS.K;
        }

        /// <summary>
        /// K becomes bit AND K.
        /// </summary>
        public void BAND()
        {
            bool bit;
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                bit = GetSTSRegister(regs.fetched.bopStatusRegister);
            }
            else
            {
                ushort value = GetRopRegister(regs.fetched.roDst);
                bit = isBitSet(value, regs.fetched.bopBN);
            }
            regs.currentRegisters.STS.K = bit && regs.currentRegisters.STS.K;
        }

        /// <summary>
        /// K becomes bit OR K.
        /// </summary>
        public void BORA()
        {
            bool bit;
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                bit = GetSTSRegister(regs.fetched.bopStatusRegister);
            }
            else
            {
                ushort value = GetRopRegister(regs.fetched.roDst);
                bit = isBitSet(value, regs.fetched.bopBN);
            }
            regs.currentRegisters.STS.K = bit || regs.currentRegisters.STS.K;
        }

        /// <summary>
        /// Sets or clears bitNo according to K; used by BSET BAC, BSTA and BSTC.
        /// </summary>
        private ushort setBitK(ushort value, ushort bitNo, bool K)
        {
            if (K)
            {
                return setBit(value, bitNo);
            }
            return clearBit(value, bitNo);
        }

        private ushort setBit(ushort value, ushort bitNo)
        {
            value |= (ushort)(1 << bitNo);
            return value;
        }

        private ushort clearBit(ushort value, ushort bitNo)
        {
            value &= (ushort)~(1 << bitNo);
            return value;
        }

        /// <summary>
        /// Clears the bit when it is set and sets it otherwise, the same result as an exclusive OR
        /// with the bit mask.
        /// </summary>
        private ushort flipBit(ushort value, ushort bitNo)
        {
            if ((value & (1 << bitNo)) != 0)
            {
                return clearBit(value, bitNo);
            }
            return setBit(value, bitNo);
        }

        private bool isBitSet(ushort value, ushort bitNo)
        {
            return (value & (1 << bitNo)) != 0;
        }

        /// <summary>
        /// Maps a status selector to its flag: the eight STS flags, the SEXI, PONI and IONI system
        /// flags, and an ND100 selector that always reads true. Unknown selectors read false.
        /// </summary>
        private bool GetSTSRegister(BOPStatusRegister bopStatusRegister)
        {
            switch (bopStatusRegister)
            {
                case BOPStatusRegister.SSPTM:
                    return regs.currentRegisters.STS.PTM;
                case BOPStatusRegister.SSTG:
                    return regs.currentRegisters.STS.TG;
                case BOPStatusRegister.SSK:
                    return regs.currentRegisters.STS.K;
                case BOPStatusRegister.SSZ:
                    return regs.currentRegisters.STS.Z;
                case BOPStatusRegister.SSQ:
                    return regs.currentRegisters.STS.Q;
                case BOPStatusRegister.SSO:
                    return regs.currentRegisters.STS.O;
                case BOPStatusRegister.SSC:
                    return regs.currentRegisters.STS.C;
                case BOPStatusRegister.SSM:
                    return regs.currentRegisters.STS.M;
                case BOPStatusRegister.ND100:
                    return true;
                case BOPStatusRegister.SEXI:
                    return regs.SEXI;
                case BOPStatusRegister.PONI:
                    return regs.PONI;
                case BOPStatusRegister.IONI:
                    return regs.IONI;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Writes the flag chosen by the selector. Setting Z runs the CPU's Z interrupt check at
        /// once; the ND100 selector and unknown selectors are ignored.
        /// </summary>
        private void SetSTSRegister(BOPStatusRegister bopStatusRegister, bool value)
        {
            switch (bopStatusRegister)
            {
                case BOPStatusRegister.SSPTM:
                    regs.currentRegisters.STS.PTM = value;
                    break;
                case BOPStatusRegister.SSTG:
                    regs.currentRegisters.STS.TG = value;
                    break;
                case BOPStatusRegister.SSK:
                    regs.currentRegisters.STS.K = value;
                    break;
                case BOPStatusRegister.SSZ:
                    regs.currentRegisters.STS.Z = value;
                    cpu.CheckForInterruptSTS_Z();
                    break;
                case BOPStatusRegister.SSQ:
                    regs.currentRegisters.STS.Q = value;
                    break;
                case BOPStatusRegister.SSO:
                    regs.currentRegisters.STS.O = value;
                    break;
                case BOPStatusRegister.SSC:
                    regs.currentRegisters.STS.C = value;
                    break;
                case BOPStatusRegister.SSM:
                    regs.currentRegisters.STS.M = value;
                    break;
                case BOPStatusRegister.SEXI:
                    regs.SEXI = value;
                    break;
                case BOPStatusRegister.PONI:
                    regs.PONI = value;
                    break;
                case BOPStatusRegister.IONI:
                    regs.IONI = value;
                    break;
            }
        }

        // ============================================================================
        //
        // NDvm extended instructions and SINTRAN III related
        // TRM 2215
        //
        // ============================================================================

        private void CLEPT()
        {
            // Walks a chain of entries in physical memory, each addressed by T's low byte and X.
            // Word 0 links to the next X, word 1 holds an index, and word 2 receives a saved
            // value. The loop ends when X reaches 0, and X finally holds how many entries were
            // visited.
            uint count = 0;
            uint el;

            while (regs.currentRegisters.X != 0)
            {
                // Address of IX
                el = calcEL(+1);

                // Get address into B index action
                uint t = ReadEL(el);
                // B is twice the index with bits 9-15 set, so index 5 gives B = 0xFE0A, a virtual
                // address read through the alternative page table.
                regs.currentRegisters.B = (ushort)((t + t) & 0xffff | 0xfe00);

                // Get value
                regs.currentRegisters.A = (ushort)cpu.ReadVirtualMemory(regs.currentRegisters.B, CpuND100.PageTable.AlternativePageTable);

                // A nonzero word is copied into entry word 2 and then cleared in memory; a zero
                // word is left alone.
                if (regs.currentRegisters.A != 0)
                {
                    el = calcEL(2);
                    WriteEL(el, regs.currentRegisters.A);
                    cpu.WriteVirtualMemory(regs.currentRegisters.B, 0, CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD);
                }

                el = calcEL(0);
                regs.currentRegisters.X = (ushort)ReadEL(el);

                count++;
            }
            regs.currentRegisters.X = (ushort)count;
        }
        private void CLNREENT()
        {
        }
        private void CHREENT_PAGES()
        {
        }

        private void CLEPU()
        {
        }

        private void CLPT()
        {
        }

        private void CNREK()
        {
        }

        private void ENPT()
        {
        }

        private void INSPL()
        {
        }

        private void LACB()
        {
        }

        private void LASB()
        {
        }

        private void LBIT()
        {
        }

        private void LBITP()
        {
        }

        private void LBYTP()
        {
        }

        private void LXCB()
        {
        }

        private void LXSB()
        {
        }

        private void RDUSP()
        {
        }

        private void REMPL()
        {
        }

        private void REPT()
        {
        }

        private void SACB()
        {
        }

        private void SASB()
        {
        }

        private void SBIT()
        {
        }

        private void SBITP()
        {
        }

        private void SBYTP()
        {
        }

        /// <summary>
        /// Walks the same kind of chain as CLEPT and writes two words per entry through the
        /// alternative page table. Entry words 2 and 3 are loaded into A and D, A bit 11 is
        /// cleared, and they are stored at B and B+1, with B formed from entry word 1 as in CLEPT.
        /// An index of 3 writes to 0xFE06 and 0xFE07. X ends as the entry count.
        /// </summary>
        private void SETPT() // CE/CX
        {
            int index = 0;

            while (regs.currentRegisters.X != 0)
            {
                uint el;
                uint phy_address; // Physical memory address

                // Get logical address from E+L
                el = calcEL(2);
                regs.currentRegisters.A = (ushort)ReadEL(el);
                regs.currentRegisters.D = (ushort)ReadEL(el + 1);
                regs.currentRegisters.A = clearBit(regs.currentRegisters.A, 11);

                // Get physical address to write too E+L
                el = calcEL(1);
                uint pa = ReadEL(el);
                regs.currentRegisters.B = (ushort)((pa + pa) & 0xffff | 0xfe00);

                // Write A and D at the page map address
                phy_address = (uint)regs.currentRegisters.B & 0xffff;
                cpu.WriteVirtualMemory(phy_address, regs.currentRegisters.A, CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD);
                cpu.WriteVirtualMemory(phy_address + 1, regs.currentRegisters.D, CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD);

                // Next
                regs.currentRegisters.X = (ushort)ReadEL(calcEL(0));
                index++;
            }
            regs.currentRegisters.X = (ushort)index;
        }

        private void SZCB()
        {
        }

        private void SZSB()
        {
        }

        private void TSETP()
        {
        }

        // A <- M(T)
        private void RDUS() // 0140127
        {
            // Get value at [T]
            regs.currentRegisters.A = (ushort)cpu.ReadVirtualMemory((uint)regs.currentRegisters.T, CpuND100.PageTable.AlternativePageTable);
        }
        /// <summary>
        /// A receives the old word at T before that word is set to all ones, so a value other than
        /// 0xFFFF in A shows the word had not yet been set.
        /// </summary>
        private void TSET()
        {
            // Get value at [T]
            regs.currentRegisters.A = (ushort)cpu.ReadVirtualMemory((uint)regs.currentRegisters.T, CpuND100.PageTable.AlternativePageTable);

            // Write all bits 1's to [T]
            cpu.WriteVirtualMemory((uint)regs.currentRegisters.T, 0xffff, CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD);
        }

        /// <summary>
        /// Copies the three global registers into T, A and D; WGLOB below is its exact inverse.
        /// </summary>
        private void RGLOB()
        {
            regs.currentRegisters.T = regs.STBNK;
            regs.currentRegisters.A = regs.STSRT;
            regs.currentRegisters.D = regs.CMBUK;
        }

        private void WGLOB()
        {
            regs.STBNK = regs.currentRegisters.T;
            regs.STSRT = regs.currentRegisters.A;
            regs.CMBUK = regs.currentRegisters.D;
        }

        // ============================================================================
        //
        // Accumulator transfer instructions
        //
        // ============================================================================

        public void TRA()
        {
            // doTRA returns a negative value for a register it cannot supply, and A is then left
            // unchanged.
            AccumulatorTransferToARegister register = (AccumulatorTransferToARegister)regs.fetched.atiRegister;
            int value = regs.doTRA(register);
            if (value >= 0)
            {
                regs.currentRegisters.A = (ushort)value;
            }
        }

        public void TRR()
        {
            // After the register write, a write to PANC or LMP also tells the control panel to
            // process the new value.
            AccumulatorTransferFromARegister register = (AccumulatorTransferFromARegister)regs.fetched.atiRegister;
            regs.doTRR(register, regs.currentRegisters.A);
            if (register == AccumulatorTransferFromARegister.PANC)
            {
                cpu.controlPanel.ProcessTerminalPanc();
            }
            if (register == AccumulatorTransferFromARegister.LMP)
            {
                cpu.controlPanel.ProcessTerminalLamp();
            }
        }

        // Clear the bits set in A in the selected register
        public void MCL()
        {
            // For STS only the low 8 bits take part: STS bits 0x25 with A = 0x05 give 0x20, and
            // the Z interrupt is rechecked. PID and PIE go through the same setters as TRR; other
            // registers are only logged.
            AccumulatorTransferFromARegister register = (AccumulatorTransferFromARegister)regs.fetched.atiRegister;
            switch (register)
            {
                case AccumulatorTransferFromARegister.STS:
                    byte sts = regs.currentRegisters.STS.ReadBits();
                    sts = (byte)(sts & ~(regs.currentRegisters.A & 0xff));
                    regs.currentRegisters.STS.WriteBits(sts);
                    cpu.CheckForInterruptSTS_Z();
                    break;
                case AccumulatorTransferFromARegister.PID:
                    regs.TRR_PID((ushort)(regs.PID & ~regs.currentRegisters.A));
                    break;
                case AccumulatorTransferFromARegister.PIE:
                    regs.TRR_PIE((ushort)(regs.PIE & ~regs.currentRegisters.A));
                    break;
                default:
                    Logger.Log($"Unexpected register in MCL: {register}", Logger.LogLevel.NONE);
                    break;
            }
        }

        // Set the bits set in A in the selected register
        public void MST()
        {
            // Like MCL, but ORs A's bits in; STS again uses only A's low byte.
            AccumulatorTransferFromARegister register = (AccumulatorTransferFromARegister)regs.fetched.atiRegister;
            switch (register)
            {
                case AccumulatorTransferFromARegister.STS:
                    byte sts = regs.currentRegisters.STS.ReadBits();
                    sts |= (byte)(regs.currentRegisters.A & 0xff);
                    regs.currentRegisters.STS.WriteBits(sts);
                    cpu.CheckForInterruptSTS_Z();
                    break;
                case AccumulatorTransferFromARegister.PID:
                    regs.TRR_PID((ushort)(regs.PID | regs.currentRegisters.A));
                    break;
                case AccumulatorTransferFromARegister.PIE:
                    regs.TRR_PIE((ushort)(regs.PIE | regs.currentRegisters.A));
                    break;
                default:
                    Logger.Log($"Unexpected register in MST: {register}", Logger.LogLevel.NONE);
                    break;
            }
        }

        // ============================================================================
        //
        // Register block instructions used for level switching TRM 2215 Page 3-126
        //
        // ============================================================================

        public void SRB()
        {
            // Stores the register block of the decoded level into eight words at X through the
            // alternative page table, in the order P, X, T, A, D, L, STS, B. For the running
            // level, the stored P is one more than the value read.
            uint datAddr = (uint)regs.currentRegisters.X;
            byte rSTS = regs.generalRegisters[regs.fetched.rLevel].STS.ReadBits();
            ushort rP = regs.ReadInternalRegister(ROPRegister.P, regs.fetched.rLevel);
            if (regs.PIL == regs.fetched.rLevel)
                rP++;


            cpu.WriteVirtualMemory(datAddr, rP, CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD); // X, P
            cpu.WriteVirtualMemory(datAddr + 1, regs.ReadInternalRegister(ROPRegister.X, regs.fetched.rLevel), CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD); // X, X
            cpu.WriteVirtualMemory(datAddr + 2, regs.ReadInternalRegister(ROPRegister.T, regs.fetched.rLevel), CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD); // X + 2 , T
            cpu.WriteVirtualMemory(datAddr + 3, regs.ReadInternalRegister(ROPRegister.A, regs.fetched.rLevel), CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD); // X + 3 , A
            cpu.WriteVirtualMemory(datAddr + 4, regs.ReadInternalRegister(ROPRegister.D, regs.fetched.rLevel), CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD); // X + 4 , D
            cpu.WriteVirtualMemory(datAddr + 5, regs.ReadInternalRegister(ROPRegister.L, regs.fetched.rLevel), CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD); // X + 5 , L
            cpu.WriteVirtualMemory(datAddr + 6, rSTS, CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD); // X + 6 , STS
            cpu.WriteVirtualMemory(datAddr + 7, regs.ReadInternalRegister(ROPRegister.B, regs.fetched.rLevel), CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD); // X + 7 , B

        }

        public void LRB()
        {
            // Loads the eight-word block written by SRB into the decoded level's registers. P is
            // loaded only for a level other than the running one. STS takes the low byte of its
            // word, followed by a Z interrupt check.
            uint datAddr = (uint)regs.currentRegisters.X;

            // ND-100 instruction manual 3-127
            if (regs.fetched.rLevel != regs.PIL)
            {
                regs.WriteInternalRegister(ROPRegister.P, regs.fetched.rLevel, (ushort)cpu.ReadVirtualMemory(datAddr, CpuND100.PageTable.AlternativePageTable)); // X,P
            }

            regs.WriteInternalRegister(ROPRegister.X, regs.fetched.rLevel, (ushort)cpu.ReadVirtualMemory(datAddr + 1, CpuND100.PageTable.AlternativePageTable)); // X, X
            regs.WriteInternalRegister(ROPRegister.T, regs.fetched.rLevel, (ushort)cpu.ReadVirtualMemory(datAddr + 2, CpuND100.PageTable.AlternativePageTable)); // X + 2, T
            regs.WriteInternalRegister(ROPRegister.A, regs.fetched.rLevel, (ushort)cpu.ReadVirtualMemory(datAddr + 3, CpuND100.PageTable.AlternativePageTable)); // X + 3, A
            regs.WriteInternalRegister(ROPRegister.D, regs.fetched.rLevel, (ushort)cpu.ReadVirtualMemory(datAddr + 4, CpuND100.PageTable.AlternativePageTable)); // X + 4, D
            regs.WriteInternalRegister(ROPRegister.L, regs.fetched.rLevel, (ushort)cpu.ReadVirtualMemory(datAddr + 5, CpuND100.PageTable.AlternativePageTable)); // X + 5, L

            regs.generalRegisters[regs.fetched.rLevel].STS.WriteBits((byte)cpu.ReadVirtualMemory(datAddr + 6, CpuND100.PageTable.AlternativePageTable)); // X + 6, STS
            cpu.CheckForInterruptSTS_Z();
            regs.WriteInternalRegister(ROPRegister.B, regs.fetched.rLevel, (ushort)cpu.ReadVirtualMemory(datAddr + 7, CpuND100.PageTable.AlternativePageTable)); // X + 7, B
        }

        // TRM 2215 page 3-126
        public void IRR()
        {
            // Copies the chosen register of the decoded level into A; STS is read as its bit
            // pattern.
            if (regs.fetched.roDst == ROPRegister.STS)
            {
                // A <- STS
                regs.currentRegisters.A = regs.generalRegisters[regs.fetched.rLevel].STS.ReadBits();
                return;
            }

            // A <- R[level]
            regs.currentRegisters.A = regs.ReadInternalRegister(regs.fetched.roDst, regs.fetched.rLevel);
        }

        /// <summary>
        /// Writes A into a register of the decoded level, except that A and P of the running level
        /// are left unchanged. An STS write takes A's low byte and rechecks the Z interrupt.
        /// </summary>
        public void IRW()
        {
            if (regs.fetched.rLevel == regs.PIL && regs.fetched.roDst == ROPRegister.A)
            {
                return;
            }
            if (regs.fetched.rLevel == regs.PIL && regs.fetched.roDst == ROPRegister.P)
            {
                return;
            }

            if (regs.fetched.roDst == ROPRegister.STS)
            {
                regs.generalRegisters[regs.fetched.rLevel].STS.WriteBits((byte)regs.currentRegisters.A);
                cpu.CheckForInterruptSTS_Z();
                return;
            }

            regs.WriteInternalRegister(regs.fetched.roDst, regs.fetched.rLevel, regs.currentRegisters.A);
        }

        // ============================================================================
        //
        // Register operations RAND  through  RMPY TRM 2215 Page 3-116,  depending on ROP - Register operation
        //
        // ============================================================================
        private void RADD()
        {
            // RADD and the similar handlers below only delegate to doROP.
            doROP();
        }

        private void RSUB()
        {
            doROP();
        }

        private void RAND()
        {
            doROP();
        }

        private void RORA()
        {
            doROP();
        }

        private void REXO()
        {
            doROP();
        }

        private void SWAP()
        {
            doROP();
        }

        private void COPY()
        {
            doROP();
        }

        private void doROP()
        {
            // RAD clear selects the logical and swap operations; RAD set selects the adding form.
            if (regs.fetched.roRAD == 0)
            {
                doBinaryRegisterOperations();
            }
            else
            {
                doAddSourceToDestination();
            }
        }

        // TRM 2215
        private void doAddSourceToDestination()
        {
            if (regs.fetched.roDst != ROPRegister.STS)
            {
                ushort src = GetRopRegister(regs.fetched.roSrc);
                ushort dst = GetRopRegister(regs.fetched.roDst);
                ushort carry = 0x0000;
                int result;

                if (regs.fetched.roCM1 == 1)
                {
                    src = (ushort)~src;
                }

                if (regs.fetched.roCLD == 1)
                {
                    dst = 0;
                }

                if (regs.fetched.roC == 1 && regs.fetched.roI == 0)
                {
                    if (regs.currentRegisters.STS.C)
                    {
                        carry = 1;
                    }
                }
                else if (regs.fetched.roC == 0 && regs.fetched.roI == 1)
                {
                    carry = 1;
                }

                result = src + dst + carry;
                SetRopRegister(regs.fetched.roDst, (ushort)result);

                // Update STS and overflow based on result
                regs.currentRegisters.STS.C = (result & 0xFFFF0000) != 0;
                // C is the carry out of bit 15. O and Q follow the same equal-signs rule as doAdd:
                // Q is cleared when there is no overflow, and O is left as it was.
                ushort XOR1 = (ushort)((src & 0x8000) ^ (dst & 0x8000));
                ushort XOR2 = (ushort)((dst & 0x8000) ^ (result & 0x8000));
                if (!(0 == XOR1 && 0 != XOR2))
                {
                    regs.currentRegisters.STS.Q = false;
                }
                else
                {
                    regs.currentRegisters.STS.O = true;
                    regs.currentRegisters.STS.Q = true;
                }
            }
            else
            {
                // With STS as destination no register changes; only C is cleared.
                regs.currentRegisters.STS.C = false;
            }
        }

        private void doBinaryRegisterOperations()
        {
            if (regs.fetched.roDst != ROPRegister.STS)
            {
                byte roBin = (byte)((regs.fetched.roC << 1) | regs.fetched.roI);
                ushort sro = GetRopRegister(regs.fetched.roSrc);
                ushort dro = GetRopRegister(regs.fetched.roDst);

                if (regs.fetched.roCM1 == 1)
                {
                    sro = (ushort)~sro;
                }

                if (regs.fetched.roCLD == 1)
                {
                    dro = 0;
                }

                switch (roBin)
                {
                    // Swap writes the adjusted source into the destination and the adjusted
                    // destination into the source. With CLD set, the source is therefore copied to
                    // the destination and then cleared.
                    case 0:
                        SetRopRegister(regs.fetched.roDst, sro);
                        SetRopRegister(regs.fetched.roSrc, dro);
                        break;
                    case 1:
                        dro = (ushort)(dro & sro);
                        SetRopRegister(regs.fetched.roDst, dro);
                        break;
                    case 2:
                        dro = (ushort)(dro ^ sro);
                        SetRopRegister(regs.fetched.roDst, dro);
                        break;
                    case 3:
                        dro = (ushort)(dro | sro);
                        SetRopRegister(regs.fetched.roDst, dro);
                        break;
                }
            }
        }
        /// <summary>
        /// Signed register multiply into A:D. Both operands are made positive and carry counts the
        /// negative ones, so exactly one negative operand negates the 32-bit product. -3 times 4
        /// gives 12, negated to 0xFFFFFFF4, so A = 0xFFFF and D = 0xFFF4.
        /// </summary>
        private void RMPY()
        {
            int carry = 0;
            short src = (short)GetRopRegister(regs.fetched.roSrc);
            short dst = (short)GetRopRegister(regs.fetched.roDst);
            if ((src & 0x8000) != 0)
            {
                src *= -1;
                carry++;
            }
            if ((dst & 0x8000) != 0)
            {
                dst *= -1;
                carry++;
            }
            int result = (src) * (dst);
            if (Math.Abs(result) > (int)0x7fff_ffff)
            {
                regs.currentRegisters.STS.Q = true;
                regs.currentRegisters.STS.O = true;
            }
            else
            {
                regs.currentRegisters.STS.Q = false;
                regs.currentRegisters.STS.O = false;
            }
            // C is set when the magnitude product has any of its upper 16 bits set.
            regs.currentRegisters.STS.C = (result & 0xffff_0000) != 0;

            if (carry == 1)
            {
                regs.currentRegisters.A = (ushort)(-result >> 16);
                regs.currentRegisters.D = (ushort)(-result);
            }
            else
            {
                regs.currentRegisters.A = (ushort)((result >> 16) & 0xffff);
                regs.currentRegisters.D = (ushort)(result & 0xffff);
            }
        }

        /// <summary>
        /// Divides the signed 32-bit A:D by the signed source register, putting the quotient in A
        /// and the remainder in D. A:D = 7 with a divisor of -2 gives A = 0xFFFD (-3) and D = 1,
        /// since the remainder takes the dividend's sign.
        /// </summary>
        private void RDIV()
        {
            int numerator = (regs.currentRegisters.A << 16) | regs.currentRegisters.D;
            short denominator = (short)GetRopRegister(regs.fetched.roSrc);
            // A zero divisor sets Z, requests the Z interrupt check and leaves A and D unchanged.
            if (denominator == 0)
            {
                regs.currentRegisters.STS.Z = true;

                cpu.CheckForInterruptSTS_Z();
                return;
            }

            int remainder = 0;
            long result = (long)numerator / denominator;

            // ND100 Programmer's Reference Manual NDB-11 4.2  Page 112
            // Zero Error (Z) Set upon detection of Zero Divisor or upon Quotient Overflow
            if (Math.Abs(result) >= 32768)
            {
                // A quotient outside the 16-bit signed range is handled the same way, so A and D
                // change only for a result that fits.
                regs.currentRegisters.STS.Z = true;

                cpu.CheckForInterruptSTS_Z();
                return;
            }

            // Every negative quotient sets C here, since its 64-bit form has bits 16-31 set.
            regs.currentRegisters.STS.C = (result & 0xffff0000) != 0;

            int div = Math.DivRem(numerator, denominator, out remainder);
            regs.currentRegisters.A = (ushort)div;
            regs.currentRegisters.D = (ushort)remainder;
        }

        /// <summary>
        /// Executes the instruction word held in the source register, or 0 when the source is STS.
        /// The CPU decodes it at EXR's own start address.
        /// </summary>
        private void EXR()
        {
            ushort instructionWord = 0;
            if (regs.fetched.roSrc != ROPRegister.STS)
            {
                instructionWord = GetRopRegister(regs.fetched.roSrc);
            }

            FetchedInstruction executeOpcode = cpu.CreateInstruction(regs.fetched.StartAddress, instructionWord, true);

            // 0xC180 equals 0140600 read as octal, the pattern string EXR is registered with. A
            // decoded instruction with that OpCode is not run; Z is set and the Z interrupt
            // checked instead.
            if (executeOpcode != null && executeOpcode.instruction != null && executeOpcode.instruction.OpCode == 0xC180)
            {
                regs.currentRegisters.STS.Z = true;
                cpu.CheckForInterruptSTS_Z();
                return;
            }

            // The target's decoded fields replace EXR's during execution and are put back
            // afterwards, so anything reading regs.fetched later sees EXR again.
            FetchedInstruction saveFetchedInstruction = regs.fetched;
            regs.fetchedInstructionRef = executeOpcode;
            cpu.ExecuteDecodedInstruction(executeOpcode, true);
            regs.fetchedInstructionRef = saveFetchedInstruction;

        }

        /// <summary>
        /// X = (A - 1) * 3 in 16 bits: A = 4 gives 9, and A = 0 gives 0xFFFD.
        /// </summary>
        private void MIX3()
        {
            regs.currentRegisters.X = (ushort)((regs.currentRegisters.A - 1) * 3);
        }

        /// <summary>
        /// Returns the register that a ROP field names; STS and Invalid read as 0.
        /// </summary>
        internal ushort GetRopRegister(ROPRegister register)
        {
            switch (register)
            {
                case ROPRegister.Invalid:
                    return 0;
                case ROPRegister.STS:
                    break;
                case ROPRegister.D:
                    return regs.currentRegisters.D;
                case ROPRegister.P:
                    return regs.currentRegisters.P;
                case ROPRegister.B:
                    return regs.currentRegisters.B;
                case ROPRegister.L:
                    return regs.currentRegisters.L;
                case ROPRegister.A:
                    return regs.currentRegisters.A;
                case ROPRegister.T:
                    return regs.currentRegisters.T;
                case ROPRegister.X:
                    return regs.currentRegisters.X;
            }
            return 0;
        }

        /// <summary>
        /// Stores into the register that a ROP field names, ignoring STS. A write to P logs its
        /// symbol name at detail level.
        /// </summary>
        internal void SetRopRegister(ROPRegister register, ushort value)
        {
            switch (register)
            {
                case ROPRegister.STS:
                    break;
                case ROPRegister.D:
                    regs.currentRegisters.D = value;
                    break;
                case ROPRegister.P:
                    regs.currentRegisters.P = value;
                    if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
                    {
                        string desc = cpu.GetSymbols(regs.currentRegisters.P);
                        if (!string.IsNullOrEmpty(desc))
                        Logger.Log($"COPY P={Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.P, 4)} = {desc}  [PIL={regs.PIL} PVL={regs.PVL}]", Logger.LogLevel.DETAIL);
                    }

                    break;
                case ROPRegister.B:
                    regs.currentRegisters.B = value;
                    break;
                case ROPRegister.L:
                    regs.currentRegisters.L = value;
                    break;
                case ROPRegister.A:
                    regs.currentRegisters.A = value;
                    break;
                case ROPRegister.T:
                    regs.currentRegisters.T = value;
                    break;
                case ROPRegister.X:
                    regs.currentRegisters.X = value;
                    break;
            }
        }

        // ============================================================================
        //
        // JUMP instructions
        //
        // ============================================================================

        //------------------------------------------------------------------------------
        //                               20-25
        //                      JMP   Jump Alway
        //                  P <- EA,  no effect on STS
        //------------------------------------------------------------------------------
        private void JMP()
        {
            // Sets P from the effective address; the status is not touched.
            regs.currentRegisters.P = (ushort)(regs.fetched.EffectiveAddress);

            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {
                string desc = cpu.GetSymbols(regs.currentRegisters.P);
                if (!string.IsNullOrEmpty(desc))
                    Logger.Log(
                        $"JMP {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.P, 4)} = {desc}  [PIL={regs.PIL} PVL={regs.PVL}]",
                        Logger.LogLevel.DETAIL);
            }
        }

        //------------------------------------------------------------------------------
        //                              30-35
        //                      JPL   Jump and Mark Location
        //                  L <- Address of Next Instr, P <- EA
        //------------------------------------------------------------------------------
        private void JPL()
        {
            // L takes the current P before P is replaced, so the return address stored is the word
            // after JPL.
            regs.currentRegisters.L = regs.currentRegisters.P;
            regs.currentRegisters.P = (ushort)(regs.fetched.EffectiveAddress);
            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {
                string desc = cpu.GetSymbols(regs.currentRegisters.P);
                if (!string.IsNullOrEmpty(desc))
                    Logger.Log(
                        $"JPL {Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.P, 4)} = {desc}  [PIL={regs.PIL} PVL={regs.PVL}]",
                        Logger.LogLevel.DETAIL);
            }
        }

        /// <summary>
        /// Jumps when A bit 15 is clear, so zero counts as positive.
        /// </summary>
        private void JAP()
        {
            // TRM 2215 p. 3-179
            CJP((regs.currentRegisters.A & 0x8000) == 0);
        }

        private void JAN()
        {
            CJP((regs.currentRegisters.A & 0x8000) != 0);
        }

        private void JAZ()
        {
            CJP(regs.currentRegisters.A == 0);
        }

        private void JAF()
        {
            CJP(regs.currentRegisters.A != 0);
        }

        /// <summary>
        /// Jumps when X is negative.
        /// </summary>
        private void JXN()
        {
            CJP((regs.currentRegisters.X & 0x8000) != 0);
        }

        private void JXZ()
        {
            CJP(regs.currentRegisters.X == 0);
        }

        /// <summary>
        /// X is incremented first, and the jump is taken when the new X has bit 15 clear. X =
        /// 0xFFFF becomes 0 and jumps; X = 0x7FFF becomes 0x8000 and falls through.
        /// </summary>
        private void JPC()
        {
            // INCREMENTS X !!
            // TRM 2215 p. 3-174
            regs.currentRegisters.X = (ushort)(regs.currentRegisters.X + 1);
            CJP((regs.currentRegisters.X & 0x8000) == 0 || regs.currentRegisters.X == 0);
        }

        /// <summary>
        /// Increments X and jumps while the new X is negative. X = 0xFFFE becomes 0xFFFF and jumps;
        /// X = 0xFFFF becomes 0 and does not.
        /// </summary>
        private void JNC()
        {
            // INCREMENTS X !!
            regs.currentRegisters.X = (ushort)(regs.currentRegisters.X + 1);
            CJP((regs.currentRegisters.X & 0x8000) != 0);
        }

        // All conditional jump instructions has the same functionality if true
        // P <- P - 1 + D
        private void CJP(bool condition)
        {
            // P already points past the jump, so P-1 is the jump itself. The signed 8-bit
            // displacement is added to it; the status is left alone. A jump at 0x0100 with
            // displacement -2 lands at 0x00FE.
            if (condition)
                regs.PC = (ushort)(regs.PC - 1 + regs.fetched.mriDisplacement);
        }

        //------------------------------------------------------------------------------
        //                                Shift
        //------------------------------------------------------------------------------
        public void SHT()
        {
            // SHT, SHD and SHA each shift one register through Shift and keep its low 16 bits.
            regs.currentRegisters.T = (ushort)Shift(regs.currentRegisters.T);
        }

        public void SHD()
        {
            regs.currentRegisters.D = (ushort)Shift(regs.currentRegisters.D);
        }

        public void SHA()
        {
            regs.currentRegisters.A = (ushort)Shift(regs.currentRegisters.A);
        }

        public void SAD()
        {
            // SAD forms a 32-bit value with A as the high half, shifts it and splits it back into
            // A and D.
            int val = (regs.currentRegisters.A << 16) | regs.currentRegisters.D;
            val = DoubleShift(val);
            regs.currentRegisters.A = (ushort)((val >> 16) & 0xffff);
            regs.currentRegisters.D = (ushort)(val & 0xffff);
        }

        /// <summary>
        /// Shifts a 16-bit value siNumber times, in the direction given by siIsNegative. An
        /// arithmetic right shift copies the sign bit and a left shift fills with 0. ROT rotates,
        /// LIN shifts through the M flag as a link, and other types fill with 0. 0x8001 shifted
        /// arithmetic right by one gives 0xC000 with M = 1.
        /// </summary>
        private uint Shift(uint register)
        {
            uint outBit = 0;
            uint inBit;
            uint linkBit = 0;
            if (regs.currentRegisters.STS.M)
            {
                linkBit = 1;
            }

            for (uint i = 0; i < regs.fetched.siNumber; i++)
            {
                inBit = (register >> 15) & 1;
                if (regs.fetched.siIsNegative)
                {
                    // Shift right
                    outBit = (register & 1);
                    register = (register >> 1) & 0x7fff;
                    switch (regs.fetched.siType)
                    {
                        case ShiftType.Arithmetic:
                            register |= (inBit << 15);
                            break;
                        case ShiftType.ROT:
                            register |= (outBit << 15);
                            break;
                        case ShiftType.LIN:
                            register |= (linkBit << 15);
                            linkBit = outBit;
                            break;
                    }
                }
                else
                {
                    // Shift Left
                    outBit = (register >> 15 & 1);
                    register = (register << 1) & 0xfffe;
                    switch (regs.fetched.siType)
                    {
                        case ShiftType.Arithmetic:
                            // No change, inBit to LINK is discarded
                            break;
                        case ShiftType.ROT:
                            register |= outBit;
                            break;
                        case ShiftType.LIN:
                            register |= linkBit;
                            linkBit = outBit;
                            break;
                    }
                }
            }

            // M ends as the last bit shifted out; a count of 0 clears M.
            regs.currentRegisters.STS.M = outBit == 1;
            return register;
        }

        /// <summary>
        /// The 32-bit version of Shift used by SAD, with bit 31 as the sign and the same rules for
        /// M.
        /// </summary>
        private int DoubleShift(int doubleRegister)
        {
            int outBit = 0;
            int inBit;
            int linkBit = 0;
            if (regs.currentRegisters.STS.M)
            {
                linkBit = 1;
            }

            for (int i = 0; i < regs.fetched.siNumber; i++)
            {
                inBit = (doubleRegister >> 31) & 1;
                if (regs.fetched.siIsNegative)
                {
                    // Shift right
                    outBit = (doubleRegister & 1);
                    // The mask after the right shift clears bit 31, which the switch then fills
                    // according to the shift type.
                    doubleRegister = (int)((doubleRegister >> 1) & 0x7fffffff);
                    switch (regs.fetched.siType)
                    {
                        case ShiftType.Arithmetic:
                            doubleRegister |= (int)(inBit << 31);
                            break;
                        case ShiftType.ROT:
                            doubleRegister |= (int)(outBit << 31);
                            break;
                        case ShiftType.LIN:
                            doubleRegister |= (int)(linkBit << 31);
                            linkBit = outBit;
                            break;
                    }
                }
                else
                {
                    // Shift Left
                    outBit = (doubleRegister >> 31) & 1;
                    doubleRegister = (int)((doubleRegister << 1) & 0xfffffffe);
                    switch (regs.fetched.siType)
                    {
                        case ShiftType.Arithmetic:
                            // No change, inBit to LINK is discarded
                            break;
                        case ShiftType.ROT:
                            doubleRegister |= (int)(outBit);
                            break;
                        case ShiftType.LIN:
                            doubleRegister |= (int)(linkBit);
                            linkBit = outBit;
                            break;
                    }
                }
            }

            regs.currentRegisters.STS.M = outBit == 1;
            return doubleRegister;
        }

        //------------------------------------------------------------------------------
        //                              SKIP
        //------------------------------------------------------------------------------
        public void SKP()
        {
            // TRM 2215 p. 3-194 - Fix from TRM instruction manual
            ushort sro = 0x0000;
            // Compares the destination register with the source register (0 when the source is
            // STS) and skips the next instruction when the decoded condition holds.
            ushort dro = 0x0000;

            byte flag_E, flag_C, flag_AA;
            short src, dst;
            bool skipResult = false;

            if (regs.fetched.roSrc != ROPRegister.STS)
                sro = GetRopRegister(regs.fetched.roSrc);

            dro = GetRopRegister(regs.fetched.roDst);

            src = (short)sro;
            dst = (short)dro;

            flag_E = 0;
            // E is set when the two registers are equal.
            if ((int)(dro - sro) == 0)
            {
                flag_E = 1;
            }

            // The subtraction is done on ints, so C is set when the destination is unsigned
            // greater than or equal to the source; MGRE and MLST use it.
            flag_C = (byte)((dro - sro) >= 0 ? 1 : 0);
            // AA is bit 15 of the difference, the result sign without overflow handling. GEQ and
            // LSS use it, while GRE and LST compare the signed values exactly. Destination 0x7FFF
            // and source 0xFFFF make GRE true, since 32767 ≥ -1, but GEQ false, since the
            // difference 32768 has bit 15 set.
            flag_AA = (byte)((((dst - src) >> 15) & 0x1));


            switch (regs.fetched.skpCondition)
            {
                case SkipCondition.EQL:
                    if (flag_E != 0) skipResult = true;
                    break;
                case SkipCondition.GEQ:
                    if (flag_AA == 0) skipResult = true;
                    break;
                case SkipCondition.GRE:
                    skipResult = dst >= src;
                    break;

                case SkipCondition.MGRE:
                    if (flag_C != 0) skipResult = true;
                    break;

                case SkipCondition.UEQ:
                    if (flag_E == 0) skipResult = true;
                    break;

                case SkipCondition.LSS:
                    if (flag_AA != 0) skipResult = true;
                    break;

                case SkipCondition.LST:
                    skipResult = dst < src;
                    break;

                case SkipCondition.MLST:
                    if (flag_C == 0) skipResult = true;
                    break;
            }

            // The result is recomputed with SKP_OLD, and any mismatch is logged at level NONE with
            // the operands and both results. Only this method's result decides the skip.
            bool oldValue = SKP_OLD();
            if (oldValue != skipResult)
            {
                Logger.Log($"P::{Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.P, 4)} OPCODE:{Emulated.Lib.Numeric.Num2Str(regs.fetched.OpCode, 4)}   SKP IF {Instruction.DestinationRegText[(byte)regs.fetched.roDst]} ({Emulated.Lib.Numeric.Num2Str(dro, 4)}) {Instruction.SkipConditionText[(byte)regs.fetched.skpCondition]} {Instruction.SourceRegText[(byte)regs.fetched.roSrc]}  ({Emulated.Lib.Numeric.Num2Str(sro, 4)}) = {skipResult}   OLD={oldValue}", Logger.LogLevel.NONE, regs.currentRegisters.P);
            }

            if (skipResult)
            {
                regs.currentRegisters.P = (ushort)(regs.currentRegisters.P + 1);
            }
        }

        // Original skip evaluation, used for comparison
        public bool SKP_OLD()
        {
            // TRM 2215 p. 3-194 - Fix from TRM instruction manual
            ushort sro = 0x0000;

            // Evaluates the same skip conditions without changing any register. GRE and LST are
            // derived from AA and an overflow flag L instead of a direct signed compare.
            if (regs.fetched.roSrc != ROPRegister.STS)
                sro = GetRopRegister(regs.fetched.roSrc);

            ushort dro = GetRopRegister(regs.fetched.roDst);


            byte flag_E, flag_L, flag_C, flag_AA;
            short src = (short)sro;
            short dst = (short)dro;
            flag_E = 0;
            if ((int)(dro - sro) == 0)
            {
                flag_E = 1;
            }

            int res = ((int)(dst - src));
            // L is set when the operand signs differ and the 16-bit difference has the wrong sign,
            // that is, on signed overflow of dst - src.
            flag_L = (byte)(((~dst & src & (short)res) | (dst & ~src & ~(short)res)) < 0 ? 1 : 0);

            flag_C = (byte)((dro - sro) >= 0 ? 1 : 0);
            flag_AA = (byte)(((dst - src) >> 15) & 0x1);
            bool skipResult = false;

            switch (regs.fetched.skpCondition)
            {
                case SkipCondition.EQL:
                    if (flag_E != 0) skipResult = true;
                    break;
                case SkipCondition.GEQ:
                    if (flag_AA == 0) skipResult = true;
                    break;
                case SkipCondition.GRE:
                    if ((flag_AA ^ flag_L) == 0) skipResult = true;
                    break;

                case SkipCondition.MGRE:
                    if (flag_C != 0) skipResult = true;
                    break;

                case SkipCondition.UEQ:
                    if (flag_E == 0) skipResult = true;
                    break;

                case SkipCondition.LSS:
                    if (flag_AA != 0) skipResult = true;
                    break;

                case SkipCondition.LST:
                    if ((flag_AA ^ flag_L) != 0) skipResult = true;
                    break;

                case SkipCondition.MLST:
                    if (flag_C == 0) skipResult = true;
                    break;
            }


            return skipResult;
        }


        /// <summary>
        /// Sets up the first frame from four parameter words at P: allocated size, stack start,
        /// maximum and flags. It continues at P + 5 on error and at P + 6 on success.
        /// </summary>
        public void INIT()
        {
            ushort allocatedStackSize;
            ushort stackStart;
            ushort maximumStack;

            ushort error_return_address = (ushort)(regs.currentRegisters.P + 5);
            ushort normal_return_address = (ushort)(regs.currentRegisters.P + 6);

            try
            {
                allocatedStackSize = (ushort)cpu.ReadVirtualMemory(regs.currentRegisters.P, CpuND100.PageTable.StandardPageTable);
                stackStart = (ushort)cpu.ReadVirtualMemory((uint)regs.currentRegisters.P + 1, CpuND100.PageTable.StandardPageTable);
                maximumStack = (ushort)cpu.ReadVirtualMemory((uint)regs.currentRegisters.P + 2, CpuND100.PageTable.StandardPageTable);
                CpuND100.PageTable pageTable = CpuND100.PageTable.StandardPageTable;
                ushort flags = (ushort)cpu.ReadVirtualMemory((uint)regs.currentRegisters.P + 3, CpuND100.PageTable.StandardPageTable);

                Logger.Log($"Stack Init. Allocated[{Emulated.Lib.Numeric.Num2Str(allocatedStackSize, 4)}] Stack Size[{Emulated.Lib.Numeric.Num2Str(allocatedStackSize, 4)}]  Start[{Emulated.Lib.Numeric.Num2Str(stackStart, 4)}] Max[{Emulated.Lib.Numeric.Num2Str(maximumStack, 4)}] ", Logger.LogLevel.MONITOR_CALL);

                // Flags bit 0 must match STS PTM. On a mismatch the error return is taken before
                // anything is written; when the bit is set, the frame is written through the
                // alternative page table.
                bool isSTPM = (flags & 1) != 0;
                if (isSTPM != regs.currentRegisters.STS.PTM)
                {
                    Logger.Log("Stack INIT. Error: Alternative page table off!", Logger.LogLevel.MONITOR_CALL);
                    regs.currentRegisters.P = error_return_address;
                    return;
                }

                if (isSTPM)
                {
                    pageTable = CpuND100.PageTable.AlternativePageTable;
                }

                // With start 0x1000, size 0x20 and maximum 0x200, the next frame begins at 0x1026,
                // the stored maximum is 0x1200 and B becomes 0x1080.
                ushort nextStackFrameAddress = (ushort)(stackStart + allocatedStackSize + SF_FRAME_SIZE);
                ushort stf = (ushort)(stackStart + SF_LINK);

                cpu.WriteVirtualMemory((uint)(stf - SF_LINK), (ushort)(regs.currentRegisters.L + 1), pageTable, CpuND100.WriteMode.WORD);
                cpu.WriteVirtualMemory((uint)(stf - SF_PREVB), regs.currentRegisters.B, pageTable, CpuND100.WriteMode.WORD);
                cpu.WriteVirtualMemory((uint)(stf - SF_STP), nextStackFrameAddress, pageTable, CpuND100.WriteMode.WORD);
                cpu.WriteVirtualMemory((uint)(stf - SF_SMAX), (ushort)(stackStart + maximumStack), pageTable, CpuND100.WriteMode.WORD);
                regs.currentRegisters.B = (ushort)(stf);

                // The overflow test comes after the header and B have been written, so the error
                // return leaves them updated.
                if (nextStackFrameAddress > (stackStart + maximumStack))
                {
                    Logger.Log($"Stack Init => ERROR : next_stack_frame_address[{Emulated.Lib.Numeric.Num2Str(nextStackFrameAddress, 4)}]  SMAX[{Emulated.Lib.Numeric.Num2Str(stackStart, 4)}]", Logger.LogLevel.MONITOR_CALL);
                    regs.currentRegisters.P = error_return_address;
                    Logger.Log("Stack INIT. Stack overflow", Logger.LogLevel.DETAIL);
                    return;
                }
                Logger.Log($"Stack Init => OK : next_stack_frame_address[{Emulated.Lib.Numeric.Num2Str(nextStackFrameAddress, 4)}]  SMAX[{Emulated.Lib.Numeric.Num2Str(stackStart, 4)}]", Logger.LogLevel.MONITOR_CALL);
            }
            catch (Exception)
            {
                // Memory access violation
                regs.currentRegisters.P = error_return_address;
                // Any exception from memory access ends here at the error return.
                return;
            }

            regs.currentRegisters.P = normal_return_address;
        }

        // Enter Stack                (TRM 2215 Table 3.4-56)
        public void ENTR()
        {
            // Opens a new frame for a call. The word at P gives the result size, and the caller's
            // header gives its next free address and maximum. The error return is P + 1 and the
            // normal return P + 2.
            int argSize = -1;
            int oldSMAX = -1;

            ushort error_return_address = (ushort)(regs.currentRegisters.P + 1);
            ushort normal_return_address = (ushort)(regs.currentRegisters.P + 2);

            try
            {
                argSize = cpu.ReadVirtualMemory(regs.currentRegisters.P, CpuND100.PageTable.StandardPageTable);  // SIZE OF FUNCTION RESULT

                CpuND100.PageTable pageTable = CpuND100.PageTable.StandardPageTable;                       // SMAX BELONGS To CALLER

                oldSMAX = cpu.ReadVirtualMemory((uint)(regs.currentRegisters.B - SF_SMAX), pageTable);    // STACK MAXIMUM OF THE CALLER
                ushort stp = (ushort)cpu.ReadVirtualMemory((uint)(regs.currentRegisters.B - SF_STP), CpuND100.PageTable.StandardPageTable);   // NEXT FREE

                // With B = 0x1080, size 4 and next free address 0x1026, the new B is 0x108A, the
                // new next free address is 0x1030 and the new header starts at 0x100A.
                ushort new_stf = (ushort)(regs.currentRegisters.B + argSize + SF_FRAME_SIZE);     // REAL BASE
                ushort new_stp = (ushort)(stp + (SF_FRAME_SIZE + argSize));                       // NEXT NEW FREE

                // Overflow is detected before anything is written, so the caller's frame stays
                // intact.
                if (new_stp > oldSMAX)
                {
                    regs.currentRegisters.P = error_return_address;
                    Logger.Log("Stack ENTR. Error [Stack overflow]", Logger.LogLevel.DETAIL);
                    return;
                }

                // The new header gets L + 1, the caller's B, the new next free address and the
                // caller's maximum.
                cpu.WriteVirtualMemory((uint)(new_stf - SF_LINK), (ushort)(regs.currentRegisters.L + 1), pageTable, CpuND100.WriteMode.WORD);
                cpu.WriteVirtualMemory((uint)(new_stf - SF_PREVB), regs.currentRegisters.B, pageTable, CpuND100.WriteMode.WORD);
                cpu.WriteVirtualMemory((uint)(new_stf - SF_STP), new_stp, pageTable, CpuND100.WriteMode.WORD);
                cpu.WriteVirtualMemory((uint)(new_stf - SF_SMAX), (ushort)oldSMAX, pageTable, CpuND100.WriteMode.WORD);
                regs.currentRegisters.B = (ushort)(regs.currentRegisters.B + argSize + SF_FRAME_SIZE);
            }
            catch (Exception)
            {
                // Memory access violation
                normal_return_address = error_return_address;
            }

            // An exception caught above has already replaced the normal return with the error
            // return.
            regs.currentRegisters.P = normal_return_address;

        }

        //     Leave Procedure without error
        public void LEAVE()
        {
            // Returns through the current frame: P gets the stored link word and B gets the
            // caller's B.
            Logger.Log("Stack LEAVE.", Logger.LogLevel.MONITOR_CALL);

            CpuND100.PageTable pageTable = CpuND100.PageTable.StandardPageTable;

            ushort linkValue = (ushort)cpu.ReadVirtualMemory((uint)(regs.currentRegisters.B - SF_LINK), pageTable);
            ushort prevb = (ushort)cpu.ReadVirtualMemory((uint)(regs.currentRegisters.B - SF_PREVB), pageTable);

            regs.currentRegisters.P = linkValue;
            regs.currentRegisters.B = prevb;

        }

        //     Leave Procedure with error
        public void ELEAV()
        {
            // Returns to one word before the stored link and records A as the error code in the
            // frame.
            Logger.Log("Stack ELEAVE.", Logger.LogLevel.MONITOR_CALL);

            CpuND100.PageTable pageTable = CpuND100.PageTable.StandardPageTable;

            // The caller's B is read before its slot is overwritten with the adjusted link, so B
            // still goes back to the caller's frame.
            ushort linkValue = (ushort)(cpu.ReadVirtualMemory((uint)(regs.currentRegisters.B - SF_LINK), pageTable) - 1);
            ushort prevb = (ushort)cpu.ReadVirtualMemory((uint)(regs.currentRegisters.B - SF_PREVB), pageTable);

            cpu.WriteVirtualMemory((uint)(regs.currentRegisters.B - SF_PREVB), linkValue, pageTable, CpuND100.WriteMode.WORD);
            cpu.WriteVirtualMemory((uint)(regs.currentRegisters.B - SF_ERRORCODE), regs.currentRegisters.A, pageTable, CpuND100.WriteMode.WORD);

            regs.currentRegisters.P = linkValue;
            regs.currentRegisters.B = prevb;

        }

        // ============================================================================
        //
        // SYSTEM CONTROL INSTRUCTIONS
        //
        // ============================================================================
        // Monitor call
        // TRM 2215 page 1-29
        // Sintran III use: TRM 2215 page 3-76,3-77,3-78
        public void MON()
        {
            // The low 8 bits of the instruction are the monitor call number. Below level 14, level
            // 14's T receives it sign-extended, so 0x85 becomes 0xFF85.
            byte monCode = (byte)(regs.fetched.OpCode & 0xff);
            if (regs.PIL < 14)
            {
                regs.generalRegisters[14].T = monCode;
                if ((monCode & 0x80) != 0)
                {
                    regs.generalRegisters[14].T |= 0xff00;
                }
            }

            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL))
            {
                cpu.sintran.TraceMonitorCall(monCode, regs);
            }


            // The monitor-call internal interrupt is requested with the call number and PC.
            cpu.InternalInterruptLvl14(CpuND100.InternalInterrupt.MONITOR_CALL, monCode, regs.PC, $"MON {Emulated.Lib.Numeric.Num2Str((ushort)monCode, 4)}");

            // For this call number, T is then rewritten from 0x241 or 0x24F to 0x240; other values
            // are only logged.
            if (monCode == 0x59)
            {
                // ABSTR == MON 131B    SINTRAN 2..5
                ushort abstrLogical = (ushort)regs.currentRegisters.T;
                switch (abstrLogical)
                {
                    case 0x240:
                        break;
                    case 0x241:
                    case 0x24F:
                        // SINTRAN IV -> SINTRAN III. Use physical memory segment instead. ND100 only support 64KW.
                        Logger.Log("Mapping ABSTR LOGICAL=" + Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.T, 4) + " to 1100", Logger.LogLevel.INFO);
                        regs.currentRegisters.T = 0x240; // 1100 octal
                        break;
                    default:
                        Logger.Log("ABSTR LOGICAL=" + Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.T, 4), Logger.LogLevel.INFO);
                        break;
                }
            }
        }

        private void IOT()
        {
            // IOT runs exactly the same code as MON.
            MON();
        }

        public void IDENT_PL10()
        {
            doIdent(10);
        }

        public void IDENT_PL11()
        {
            doIdent(11);
        }

        public void IDENT_PL12()
        {
            doIdent(12);
        }

        public void IDENT_PL13()
        {
            doIdent(13);
        }

        /// <summary>
        /// Asks the CPU which device answers at the given level and returns its number in A. When
        /// none answers, A becomes 0 and an IOX-error internal interrupt is raised with the level.
        /// </summary>
        private void doIdent(byte level)
        {
            int n = cpu.IdentBusDevice(level);
            if (n >= 0)
            {
                // Device id.
                regs.currentRegisters.A = (ushort)n;
                return;
            }
            // No device answered
            regs.currentRegisters.A = 0;
            cpu.InternalInterruptLvl14(CpuND100.InternalInterrupt.IOX_ERROR, level, regs.PC, $"Ident Lvl {level}");
            return;
        }

        public void ION()
        {
            // Besides turning on the interrupt system, checkit makes the CPU reconsider pending
            // levels.
            regs.IONI = true;
            regs.checkit = true;
        }

        public void IOF()
        {
            // Only clears IONI; no recheck is requested.
            regs.IONI = false;
        }

        public void PON()
        {
            regs.PONI = true;
        }

        public void POF()
        {
            regs.PONI = false;
        }

        public void PION()
        {
            regs.IONI = true;
            regs.PONI = true;
        }

        public void PIOF()
        {
            regs.IONI = false;
            regs.PONI = false;
        }

        public void SEX()
        {
            regs.SEXI = true;
        }

        public void REX()
        {
            regs.SEXI = false;
        }

        public void OPCOM()
        {
            // Halts normal execution by switching the run state to operator communication.
            regs.runState = Registers.STATE.OPCOM;
        }

        public void WAIT()
        {
            // Without the interrupt system nothing could wake the CPU, so it stops into OPCOM with
            // a warning.
            if (!regs.IONI)
            {
                Logger.Dbg("WAIT instruction ran with IONI off. CPU stopped after the WAIT instruction. RUN indicator is off.", Logger.LogLevel.WARNING);
                regs.runState = Registers.STATE.OPCOM;
                return;
            }

            // This user instruction is used by the scheduler when no processable RT program exist. The processor waits until
            // 1) An active RT interrupt occurs 2) An external frequency clock interrupt occurs
            if (regs.PIL == 0)
                return;

            // Give up the current level
            int flip = ~(( 1 ) << regs.PIL);

            // Clears the running level's bit in PID, so PIL = 3 applies the mask ~8. Then checkit
            // is set and CheckForLevelSwitch is called, so the CPU can choose another level at
            // once.
            regs.PID &= flip;
            regs.checkit = true;
            cpu.CheckForLevelSwitch();
        }


        public void EXAM()
        {
            // T receives the word at the physical address whose bits 16-23 come from A's low byte
            // and bits 0-15 from D; A = 0x0102 and D = 0x3456 read 0x023456.
            regs.currentRegisters.T = (ushort)cpu.ReadPhysicalMemory(((regs.currentRegisters.A & 0xffu) << 16) | regs.currentRegisters.D, true);
        }

        public void DEPO()
        {
            // Writes T at the same physical address that EXAM reads.
            cpu.WritePhysicalMemory(((regs.currentRegisters.A & 0xffu) << 16) | regs.currentRegisters.D, regs.currentRegisters.T, true);
        }

        /// <summary>
        /// Only logs at detail level; no register or memory changes.
        /// </summary>
        private void LWCS()
        {
            // Memory management
            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL)) Logger.Log($"LWCS P={Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.P, 4)} A={Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)} X={Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.X, 4)}", Logger.LogLevel.DETAIL);
        }

        public void IOX()
        {
            // Some low device numbers are remapped first. An even address reads a word into A; an
            // odd one writes A, and a write that nobody accepts leaves A = 0.
            RemapIO();

            if ((regs.fetched.IOAddress & 1) == 0)
            {
                regs.currentRegisters.A = Ports.ReadIOPort(regs.fetched.IOAddress);
                return;
            }

            bool res = Ports.WriteIOPort(regs.fetched.IOAddress, regs.currentRegisters.A);
            if (!res)
            {
                regs.currentRegisters.A = 0; //NEX - Nonexistent Device error.
            }
        }

        public void IOXT()
        {
            // The device address comes from T and is written into regs.fetched, so RemapIO and the
            // port calls use it.
            regs.fetched.IOAddress = regs.currentRegisters.T;

            // An address handled by the memory-management range ends the instruction here.
            if (UpdateMemoryIO())
                return;

            RemapIO();

            if ((regs.fetched.IOAddress & 1) == 0)
            {
                regs.currentRegisters.A = Ports.ReadIOPort(regs.fetched.IOAddress);
                return;
            }

            bool res = Ports.WriteIOPort(regs.fetched.IOAddress, regs.currentRegisters.A);
            if (!res)
            {
                regs.currentRegisters.A = 0; //NEX - Nonexistent Device error.
            }
        }

        /// <summary>
        /// Returns true only for 0x804D, which loads ECCR from A. Other addresses between 0x8000
        /// and 0x81FF are logged and fall through to ordinary port access; addresses outside that
        /// range return false.
        /// </summary>
        private bool UpdateMemoryIO()
        {
            // Some IO instructions is actually used for memory management.
            if (regs.fetched.IOAddress < 0x8000 || regs.fetched.IOAddress > 0x81FF) // 100000 - 100777 octal
            {
                return false;
            }
            if (regs.fetched.IOAddress == 0x804D) // 100115 octal
            {
                regs.SetECCR(regs.currentRegisters.A);
                return true;
            }
            Logger.Log("Unexpected system control register IOXT via NDBUS: (" + Emulated.Lib.Numeric.Num2Str(regs.fetched.IOAddress, 4) + ")", Logger.LogLevel.INFO);
            return false;
        }

        private void RemapIO()
        {
            // Only the three listed numbers change. 0 and 2 stay even, so they read; 5 stays odd,
            // so it writes.
            switch (regs.fetched.IOAddress)
            {
                case 0: // 0 -> 300 octal
                    regs.fetched.IOAddress = 0xC0;
                    break;
                case 5: // 5 -> 305 octal
                    regs.fetched.IOAddress = 0xC5;
                    break;
                case 2: // 2 -> 302 octal
                    regs.fetched.IOAddress = 0xC2;
                    break;
            }
        }

        private void GECO()
        {
        }

        private void GECOX()
        {
        }

        /**
         * VERSN instruction.
         * D = installation number digit selected by bits 8-11 of A
         * A = print version and ALD
         * T = microcode version
        */
        private void VERSN()
        {
            // Bits 8-11 of A index installation_number; A = 0x0300 selects entry 3, and the 0-15
            // range always fits the 16 entries.
            int address = (regs.currentRegisters.A >> 8) & 0x0f;
            if (Emulated.Lib.Logger.IsLogEnabled(Logger.LogLevel.DETAIL)) Logger.Log($"Reading VERSN. Offset = {address} P={Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.P, 4)} A={Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.A, 4)} X={Emulated.Lib.Numeric.Num2Str(regs.currentRegisters.X, 4)}", Logger.LogLevel.DETAIL);

            regs.currentRegisters.D = installation_number[address];
            // ALD supplies bits 0-3 of A, below the shifted print version.
            regs.currentRegisters.A = (ushort)(print_version << 4 | regs.ALD & 0xf);
            regs.currentRegisters.T = (ushort)microcode_version;
        }








        // ---------------------------- INTERNAL CLASSES -------------------------------------------

        //Implementation of the BCD and ASCII decimal operand instructions
        internal class DecimalOperand
        {

            /// <summary>
            /// D1 holds the operand's word address and D2 its descriptor word.
            /// </summary>
            internal ushort D1;
            internal ushort D2;
            internal ushort operand_memory_address;
            /// <summary>
            /// Taken from descriptor bit 15; when set, only the two low nibbles of the first BCD
            /// word are read.
            /// </summary>
            private bool operand_starts_in_right_byte;
            /// <summary>
            /// Three-bit ASCII sign format from descriptor bits 11-13; ConvertToUnpackedDecimal
            /// distinguishes only unsigned from the others.
            /// </summary>
            private ASCII ascii_format;
            private bool rounding_on;
            /// <summary>
            /// Number of digits after the decimal point, from descriptor bits 5-9.
            /// </summary>
            private byte decimal_point;
            /// <summary>
            /// Digit or character count from descriptor bits 0-4, so at most 31.
            /// </summary>
            private int fieldLength;

            /// <summary>
            /// Raw words of the field; 31 ASCII characters take 16 words, the most a 5-bit length
            /// can need.
            /// </summary>
            private ushort[] decimal_operands = new ushort[16]; // 31 ASCII characters take 16 words

            CpuND100 _cpu;
            private OperandType _type;
            /// <summary>
            /// Digit string with a trailing '+' or '-'. ConcatenateBCD fills it on load, and the
            /// conversions fill it before StoreOperand packs it.
            /// </summary>
            private string _bcdString;
            /// <summary>
            /// The operand's numeric value; all arithmetic goes through this double.
            /// </summary>
            internal double theRealValue;
            /// <summary>
            /// Set by a bad descriptor, an unparsable field or a refused operation; the instruction
            /// handlers test it after each step.
            /// </summary>
            public bool error;
            public byte errorCode;

            /// <summary>
            /// Possible values of descriptor bits 11-13; only unsigned changes behavior in this
            /// class.
            /// </summary>
            internal enum ASCII
            {
                embedded_trailing,
                separate_trailing,
                embedded_leading,
                separate_leading,
                unsigned,
                invalid1,
                invalid2,
                invalid3
            }

            /// <summary>
            /// Chooses packed BCD (four digits a word) or ASCII (two characters a word) when
            /// sizing, loading and storing the field.
            /// </summary>
            public enum OperandType
            {
                BCD,
                ASCII
            }

            /// <summary>
            /// Starts with no error, value 0 and an empty digit string; GetOperand must run before
            /// the value means anything.
            /// </summary>
            public DecimalOperand(CpuND100 cpu, OperandType type)
            {
                _cpu = cpu;
                _type = type;
                _bcdString = "";
                error = false;
                theRealValue = 0;
            }

            /// <summary>
            /// Decodes the descriptor and loads the field. With D2 = 0x0445, rounding is on, the
            /// decimal point is 2 and the length is 5.
            /// </summary>
            internal void GetOperand(int address, int descriptor)
            {
                error = false;
                theRealValue = 0;

                operand_memory_address = (ushort)address;
                D1 = (ushort)address;
                D2 = (ushort)descriptor;

                operand_starts_in_right_byte = (D2 & 0x8000) != 0;
                ascii_format = (ASCII)((D2 >> 11) & 0x07);
                rounding_on = (D2 & 0x0400) != 0;
                decimal_point = (byte)((D2 >> 5) & 0x1F);
                fieldLength = D2 & 0x1F;

                // A decimal point at or beyond the field length is rejected, except a point of 0.
                if (decimal_point >= fieldLength && decimal_point !=0)
                {
                    error = true;
                    return;
                }

                // An empty field is valid with value 0 and nothing read, so its digit string stays
                // empty.
                if (fieldLength == 0)
                {
                    theRealValue = 0;
                    return;
                }

                LoadOperand();
                Convert2Double();

            }

            internal void LoadOperand()
            {
                if (fieldLength == 0)
                    return;

                // BCD needs (N+3)/4 words at four digits a word, and ASCII needs (N+1)/2 at two
                // characters a word. A length of 5 reads 2 BCD words or 3 ASCII words.
                int length = fieldLength;
                if (_type == OperandType.BCD)
                {
                    length = length >> 2; // (N+3)/4
                    if (length << 2 != fieldLength)
                    {
                        length++;
                    }
                }
                else
                {
                    length = (length + 1) >> 1; // (N+1)/2
                }

                // At least one word is read, whatever the length.
                if (length == 0)
                    length = 1;

                for (uint i = 0; i < length; i++)
                {
                    ushort m = (ushort)_cpu.ReadVirtualMemory(D1 + i, CpuND100.PageTable.AlternativePageTable);
                    decimal_operands[i] = m;
                }
            }

            /// <summary>
            /// Packs _bcdString into the word buffer first, then writes the same number of words
            /// LoadOperand would read back to the operand address through the alternative page
            /// table.
            /// </summary>
            internal void StoreOperand(bool isAscii = false)
            {
                UpdateDecimalOperandsFromBCD(isAscii);

                if (fieldLength == 0)
                    return;

                int length = fieldLength;
                if (_type == OperandType.BCD)
                {
                    length = length >> 2; // (N+3)/4
                    if (length << 2 != fieldLength)
                    {
                        length++;
                    }
                }
                else
                {
                    length = (length + 1) >> 1; // (N+1)/2
                }

                for (uint i = 0; i < length; i++)
                {
                    ushort m = decimal_operands[i];
                    _cpu.WriteVirtualMemory(D1 + i, m, CpuND100.PageTable.AlternativePageTable, CpuND100.WriteMode.WORD);
                }
            }

            /// <summary>
            /// Selects the BCD or ASCII parser according to the operand's type.
            /// </summary>
            private void Convert2Double()
            {
                if (_type == OperandType.BCD)
                {
                    theRealValue = ConvertBCDToDouble();
                }
                else
                {
                    theRealValue = ConvertASCIIToDouble();
                }
            }

            /// <summary>
            /// Characters other than digits and '-' add nothing, so spaces or a '+' are ignored.
            /// Bytes '-', '1', '2', '5' with a decimal point of 1 give "0125", then 12.5, then
            /// -12.5.
            /// </summary>
            public double ConvertASCIIToDouble()
            {
                // Two characters a word, the left byte first. The digits are read in order, a '-'
                // anywhere in the field makes the value negative, and the decimal point counts
                // that many digits from the right.
                string digits = "0";
                bool isNegative = false;
                for (int c = 0; c < fieldLength; c++)
                {
                    char ch = (char)((decimal_operands[c >> 1] >> ((c & 1) == 0 ? 8 : 0)) & 0xFF);
                    if (ch >= '0' && ch <= '9')
                        digits += ch;
                    isNegative |= ch == '-';
                }

                double d = double.Parse(digits) / Math.Pow(10, decimal_point);
                return isNegative ? -d : d;
            }

            /// <summary>
            /// Builds the digit string, removes its trailing sign, pads it to the field length,
            /// inserts a '.' decimal_point digits from the right and parses the result. "12345+"
            /// with length 6 and a decimal point of 2 becomes "0123.45", giving 123.45. An
            /// unparsable string sets error and gives 0.
            /// </summary>
            public double ConvertBCDToDouble()
            {
                _bcdString = ConcatenateBCD(fieldLength);

                bool isNegative = _bcdString.EndsWith("-");
                bool isPositive = _bcdString.EndsWith("+");
                string i = _bcdString;

                if (isPositive)
                {
                    i = i.TrimEnd('+');
                }

                if (isNegative)
                {
                    i = i.TrimEnd('-');
                }

                // Insert leading 0 if missing
                i = i.PadLeft(fieldLength, '0');

                double d;
                if (decimal_point > 0 && decimal_point < i.Length)
                {
                    int index = i.Length - decimal_point;
                    i = i.Insert(index, ".");
                }

                // Convert the decimal_operands string to a double
                if (!double.TryParse(i, out d))
                {
                    error = true;
                    return 0;
                }

                if (isNegative)
                {
                    d = -d;
                }

                return d;
            }

            /// <summary>
            /// Joins the digit strings of successive words, keeping at most fieldLength characters
            /// and stopping once a '+' has been appended. A shorter result is padded with leading
            /// zeros.
            /// </summary>
            public string ConcatenateBCD(int fieldLength)
            {
                System.Text.StringBuilder result = new System.Text.StringBuilder();
                int digitCount = 0;
                bool sawSign = false;

                // Each word's text may be cut to its rightmost fieldLength characters before its
                // characters are appended.
                for (uint wordNo = 0; wordNo < decimal_operands.Length; wordNo++)
                {
                    string words = PackedBCDToString(decimal_operands[wordNo], wordNo);

                    // Ensure the correct number of digits are taken from the left for SHDE
                    if (words.Length > fieldLength)
                        words = words.Substring(words.Length - fieldLength);

                    for (int i = 0; i < words.Length && (digitCount < fieldLength) && !sawSign; i++, digitCount++)
                    {
                        result.Append(words[i]);

                        if (words[i] == '+' || words[i] == '+')
                        {
                            sawSign = true;
                        }
                    }

                    if (digitCount >= fieldLength)
                        break;
                }

                while (result.Length < fieldLength)
                {
                    result.Insert(0, '0');
                }

                return result.ToString();
            }

            /// <summary>
            /// Turns one packed word into text, reading nibbles from low to high and putting each
            /// in front, so the string reads high nibble first. A sign nibble (0xC or 0xF for '+',
            /// 0xD for '-') discards the nibbles below it and becomes the last character: 0x123C
            /// gives "123+" and 0x12C0 gives "12+".
            /// </summary>
            public string PackedBCDToString(ushort value, uint wordNo)
            {
                System.Text.StringBuilder result = new System.Text.StringBuilder();
                int n = 4;

                if (wordNo == 0 && operand_starts_in_right_byte)
                {
                    n = 2;
                }

                for (int i = 0; i < n; i++)
                {
                    int k = (value >> (i * 4)) & 0x0F;

                    switch (k)
                    {
                        case 0xF:
                            result.Clear();
                            result.Insert(0, '+');
                            break;
                        case 0xC:
                            result.Clear();
                            result.Insert(0, '+');
                            break;
                        case 0xD:
                            result.Clear();
                            result.Insert(0, '-');
                            break;
                        default:
                            result.Insert(0, k.ToString());
                            break;
                    }
                }

                return result.ToString();
            }

            /// <summary>
            /// Produces the digit string for a value. The magnitude is rounded to decimal_point
            /// places, scaled to an integer, padded to fieldLength - 1 digits, and the sign is
            /// appended. Math.Round rounds halves to even, so -2.5 with no decimals and length 4
            /// gives "002-", and so does -1.5.
            /// </summary>
            public void ConvertDoubleToBCD(double value)
            {
                if (fieldLength == 0)
                {
                    _bcdString = "0";
                    return;
                }

                try
                {
                    bool isNegative = false;
                    if (value < 0.0)
                    {
                        value *= -1;
                        isNegative = true;
                    }

                    // Truncate or round the value to the specified number of decimal places
                    value = Math.Round(value, decimal_point);

                    // Shift the decimal point to make the value an integer
                    value *= Math.Pow(10, decimal_point);

                    value = Math.Round(value, 0);

                    // Convert to long to handle larger values
                    long intValue = (long)value;

                    // Pad the string representation of the integer with leading zeros
                    string intString = intValue.ToString().PadLeft(fieldLength - 1, '0');

                    // Add the sign at the end
                    if (isNegative)
                    {
                        intString += "-";
                    }
                    else
                    {
                        intString += "+";
                    }

                    _bcdString = intString;
                }
                catch (Exception ex)
                {
                    // A conversion failure is logged and leaves the previous digit string in
                    // place.
                    Logger.Log($"Unexpected exception in ConvertDoubleToBCD: {ex}", Logger.LogLevel.ERROR);
                }
            }

            /// <summary>
            /// Rebuilds the word buffer from _bcdString. BCD puts each character's nibble from bits
            /// 12-15 down to bits 0-3, four to a word, so "012+" packs to 0x012C. ASCII puts one
            /// character in bits 8-15 and the next in bits 0-7. Packing stops at fieldLength
            /// characters or at the end of the string.
            /// </summary>
            private void UpdateDecimalOperandsFromBCD(bool isAscii)
            {
                // Clear decimal_operands array
                int i = 0;
                int n = 3;
                int f = 0;
                for (int wn = 0; wn < decimal_operands.Length; wn++)
                {
                    decimal_operands[wn] = 0;
                }

                for (int wn = 0; (wn >= 0 && ((f < fieldLength) && (f < _bcdString.Length))); wn++)
                {
                    if (isAscii)
                    {
                        // Two characters a word, the left byte (bits 8-15) first.
                        byte c = (byte)_bcdString[wn];
                        decimal_operands[i] |= (ushort)(c << ((n - 1) * 4));
                        n = n - 2;
                        f += 1;
                    }
                    else // Decimal
                    {
                        byte bcd = (byte)String2BCD(_bcdString[wn]);
                        decimal_operands[i] |= (ushort)(bcd << (n * 4));
                        n = n - 1;
                        f += 1;
                    }
                    if (n < 0)
                    {
                        i++;
                        n = 3;
                    }
                }
            }

            /// <summary>
            /// Maps '+' to 0xC, '-' to 0xD and a digit to its value; anything else sets error and
            /// packs 0.
            /// </summary>
            private byte String2BCD(char digit)
            {
                try
                {
                    switch (digit)
                    {
                        case '+': return 0b1100;
                        case '-': return 0b1101;
                    }

                    return (byte)int.Parse(digit.ToString());
                }
                catch (Exception)
                {
                    error = true;
                    return 0;
                }
            }

            /// <summary>
            /// Sums the values and stores the result into this operand, which must be at least as
            /// long as the other. A longer second field sets O and error and writes nothing. An
            /// ASCII destination only logs the sum.
            /// </summary>
            internal void Add(DecimalOperand opr2)
            {
                double d = this.theRealValue + opr2.theRealValue;

                if (opr2.fieldLength > this.fieldLength)
                {
                    this._cpu.regs.currentRegisters.STS.O = true;
                    error = true;
                    return;
                }

                switch (_type)
                {
                    case OperandType.BCD:
                        {
                            ConvertDoubleToBCD(d);
                            StoreOperand();
                            break;
                        }
                    case OperandType.ASCII:
                        Logger.Log($"> ADDD ASCII result[{d}]", Logger.LogLevel.DEBUG);
                        break;
                }
            }

            /// <summary>
            /// Same as Add, with this operand minus the other.
            /// </summary>
            internal void Sub(DecimalOperand opr2)
            {
                double d = this.theRealValue - opr2.theRealValue;

                if (opr2.fieldLength > this.fieldLength)
                {
                    this._cpu.regs.currentRegisters.STS.O = true;
                    error = true;
                    return;
                }

                switch (_type)
                {
                    case OperandType.BCD:
                        {
                            ConvertDoubleToBCD(d);
                            StoreOperand();
                            break;
                        }
                    case OperandType.ASCII:
                        Logger.Log($"> SUBB ASCII result[{d}]", Logger.LogLevel.DEBUG);
                        break;
                }
            }

            /// <summary>
            /// Writes 1, 0 or 0xFFFF to A, through the CPU's registers, for greater, equal or less.
            /// </summary>
            internal void CompareDecimal(DecimalOperand opr2)
            {
                double d = this.theRealValue - opr2.theRealValue;
                if (d > 0)
                {
                    this._cpu.regs.currentRegisters.A = 1;
                }
                else if (d < 0)
                {
                    this._cpu.regs.currentRegisters.A = 0xffff;
                }
                else
                {
                    this._cpu.regs.currentRegisters.A = 0x0000;
                }
            }

            /// <summary>
            /// Stores the other operand's value into this one. A BCD destination re-encodes it with
            /// its own length and decimal point; an ASCII destination packs its own current digit
            /// string.
            /// </summary>
            internal void ConvertToPackedDecimal(DecimalOperand opr2)
            {
                double d = opr2.theRealValue;

                switch (_type)
                {
                    case OperandType.BCD:
                        {
                            ConvertDoubleToBCD(d);
                            StoreOperand();
                            break;
                        }
                    case OperandType.ASCII:
                        {
                            StoreOperand(isAscii: true);
                            Logger.Log($"> SUBB ASCII result[{d}]", Logger.LogLevel.DEBUG);
                            break;
                        }
                }
            }

            /// <summary>
            /// Converts the source's digit string into characters for this ASCII operand. The
            /// unsigned format pads to the full length; the other formats pad to length - 1 and put
            /// a '-' in front of negative values only. Source "42-" into 4 characters gives "-042",
            /// while "0042-" gives "-0042", which is too long and sets error code 3.
            /// </summary>
            internal void ConvertToUnpackedDecimal(DecimalOperand opr1)
            {
                string theBCDString = opr1._bcdString;
                bool isNegative = theBCDString.EndsWith("-");
                theBCDString = theBCDString.Replace("-", "").Replace("+", "");

                if (this.ascii_format == ASCII.unsigned)
                {
                    theBCDString = theBCDString.PadLeft(fieldLength, '0');
                    if (theBCDString.Length > this.fieldLength)
                    {
                        error = true;
                        this.errorCode = 3;
                        return;
                    }
                }
                else
                {
                    if (theBCDString.Length < this.fieldLength - 1)
                    {
                        theBCDString = theBCDString.PadLeft(fieldLength - 1, '0');
                    }


                    // Add the sign
                    if (isNegative)
                    {
                        theBCDString = "-" + theBCDString;
                    }

                    if (theBCDString.Length > this.fieldLength)
                    {
                        error = true;
                        this.errorCode = 3;
                        return;
                    }
                }

                _bcdString = theBCDString;
                StoreOperand(isAscii: true);
            }

            /// <summary>
            /// Shifts a signed digit string by shiftCount digits, positive to the right and
            /// negative to the left, and returns it at its original length with the sign at the
            /// end. "1235+" shifted right once with rounding drops the 5 to give 0123, rounded to
            /// "0124+"; "0123+" shifted left once gives "1230+".
            /// </summary>
            public string ShiftBCD(string bcdValue, int shiftCount, bool rounding)
            {
                error = false;
                int originalLength = bcdValue.Length;
                bool isNegative = bcdValue.EndsWith("-");
                bcdValue = isNegative ? bcdValue.TrimEnd('-') : bcdValue.TrimEnd('+');

                if (shiftCount == 0)
                {
                    return bcdValue + (isNegative ? "-" : "+");  // No shift
                }

                if (shiftCount > 0 )
                {
                    // Shift right
                    int c;
                    char droppedDigit;
                    string shl;
                    for (c = 0; c < shiftCount; c++)
                    {
                        droppedDigit = bcdValue[bcdValue.Length - 1];

                        bcdValue = "0" + (shl = bcdValue).Substring(0, shl.Length - 1);

                        // Rounding is applied after each dropped digit, so over several steps a
                        // rounded-up value is the input to the next drop.
                        if (rounding && droppedDigit >= '5')
                        {
                            // Round up
                            long num = long.Parse(bcdValue);
                            num++;
                            bcdValue = num.ToString().PadLeft(originalLength - 1, '0');
                        }
                    }
                }
                else
                {
                    // Shift left
                    string shl;

                    for (int n = 0; n < -shiftCount; n++)
                    {
                        char leftDigit = bcdValue[0];
                        bcdValue = (shl = bcdValue).Substring(1, shl.Length - 1) + "0";
                        
                        // Only the first digit shifted out on the left is checked; a nonzero one
                        // sets error.
                        if (n == 0 && leftDigit != '0')
                        {
                            //Significant digit shifted into sign
                            error = true;
                        }
                    }
                }

                bcdValue = bcdValue + (isNegative ? "-" : "+");

                // A result longer than the original is cut from the right, and a shorter one is
                // padded on the left.
                if (bcdValue.Length > originalLength)
                {
                    // Truncate to fit the original length
                    bcdValue = bcdValue.Substring(0, originalLength);
                }
                else if (bcdValue.Length < originalLength)
                {
                    // Pad with leading 0 to fit the original length
                    bcdValue = bcdValue.PadLeft(originalLength, '0');
                }

                return bcdValue;
            }

            /// <summary>
            /// Called on the destination. It shifts the source digit string right by the source
            /// decimal point minus this one's, or left when that difference is negative, and stores
            /// the result here. With source point 2, destination point 0 and rounding on, "12345+"
            /// becomes 01235 after the first drop and "00124+" after the second; without rounding
            /// it ends as "00123+".
            /// </summary>
            internal void SHDE(DecimalOperand opr1)
            {
                // Physical length of destination
                if (this.fieldLength == 0)
                {
                    // Null option
                    error = true;
                    return;
                }

                int sh = opr1.decimal_point - this.decimal_point;
                // A zero shift stores nothing and sets no error, so the destination keeps its old
                // digits while the caller still steps PC.
                if (sh == 0)
                    return;

                string theBCDString = opr1._bcdString;

                // destintion length > source length - PAD to the left
                if (this.fieldLength > opr1.fieldLength)
                {
                    // When the destination is longer than the source, the source string is
                    // left-padded before shifting.
                    theBCDString = theBCDString.PadLeft(fieldLength, '0');
                }

                this._bcdString = ShiftBCD(theBCDString, sh, this.rounding_on);

                // Update BCD string in destination operand
                if (_type == OperandType.BCD)
                {
                    // The result is cut from the left to the destination length, keeping the
                    // low-order digits and the sign.
                    if (this._bcdString.Length > this.fieldLength)
                    {
                        int v = this._bcdString.Length - this.fieldLength;
                        this._bcdString = this._bcdString.Substring(v);
                    }
                    StoreOperand();
                }
                else
                {
                    // An ASCII destination only logs the string.
                    Logger.Log($"> SHDE ASCII result[{theBCDString}]", Logger.LogLevel.DEBUG);
                }
            }

        }
    }



}
