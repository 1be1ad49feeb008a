using Emulated.HW.ND.CPU.ND100.Sintran;
using Emulated.HW.ND.CPU.NDBUS;
using Emulated.Lib;
using System;
using System.Collections.Generic;

namespace Emulated.HW.ND.CPU.ND100
{
  public class CpuND100 : Emulated.HW.Common.CPU.CpuBase
  {

    public enum PageTable
    {
      StandardPageTable = 0,
      AlternativePageTable = 1,
      PAGE0 = StandardPageTable, PAGE1 = AlternativePageTable
    }

    internal enum PageTableMode
    {
      Four = 0,
      Sixteen = 1
    }

    [Flags]
    public enum AccessMode
    {
      READ = 1,
      WRITE = 2,
      FETCH = 4,
      READ_FETCH = 5
    }

    [Flags]
    public enum InternalInterrupt
    {
      MONITOR_CALL = 2,
      MEMORY_PROTECTION_VIOLATION = 4,
      PAGE_FAULT = 8,
      ILLEGAL_INSTRUCTION = 16,
      ERROR_FLAG = 32,
      PRIVILEGED_INSTRUCTION = 64,
      IOX_ERROR = 128,
      MEMORY_PARITY_ERROR = 256,
      MEMORY_OUT_OF_RANGE = 512,
      POWER_FAIL = 1024
    }

    public enum WriteMode
    {
      MSB = 0,
      LSB = 1,
      WORD = 2
    }

    public enum MMSType
    {
      MMS1 = 0,
      ND5 = MMS1,
      MMS2 = 1
    }

    public enum FPPType
    {
      FPP32 = 0,
      FPP48 = 1
    };

    public enum CpuType
    {
      ND10 = 0,
      ND100 = 1,
      ND100CE = 2,
      ND100CX = 3,
      ND110 = 4,
      ND110CX = 5,
      ND120CX = 6
    };

    public MMSType mmsType = MMSType.MMS1;

    public FPPType fppType = FPPType.FPP32;

    public Registers regs;

    public Instructions instructions;

    DisAssembler disassembler;
    OpCom opcom;
    public ControlPanel controlPanel;
    public SintranLayer sintran;
    public CpuType cpuType = CpuType.ND100;

    internal NDBusMaster NDBus;

    private readonly int MAX_MEMORY = 0x0FFFFFF;  // Maks 16M memory in one box.

    public CpuND100()
    {
      // Always throws; a CPU must be built with memory.
      throw new Exception("Cannot be initialized without Memory");
    }

    public CpuND100(Common.Memory.MachineMemory mem, NDBusMaster busMaster = null, CpuType cpu = CpuType.ND100, MMSType mms = MMSType.MMS1, FPPType fpp = FPPType.FPP32)
    {
      // Memory words are stored big-endian.
      mem.SetEndian(Common.Memory.Endian.BigEndian);
      Numeric.currentNumericPresentation = Numeric.NumericPresentation.OctalBitPattern;
      DataMemoryWidth = Common.CPU.DataMemoryWidth.Bit16;
      MemoryAddressBits = 24;
      cpuType = cpu;
      mmsType = mms;

      // These models always get MMS2, whatever mms says.
      if (cpu == CpuType.ND110 || cpu == CpuType.ND110CX || cpu == CpuType.ND120CX)
        mmsType = MMSType.MMS2;
      fppType = fpp;

      regs = new Registers(cpuType, mmsType, fppType);

      this.Memory = mem;

      instructions = new Instructions(this, regs, mem, IOPort);
      disassembler = new DisAssembler(this, regs, mem, instructions);
      sintran = new SintranLayer(this, regs, mem, IOPort);

      Numeric.currentNumericPresentation = Numeric.NumericPresentation.OctalBitPattern;

      SetCpuTraceHeader("__PID_  __PIL_ __STST__ |MMU|INT| __EA__ |     __PC__     OPCODE                   |  ASSEMBLY");
      AttachCpuRegisters(regs);
      opcom = new OpCom(this);
      controlPanel = new ControlPanel(this);
      controlPanel.InitialiseCpuPanel();

      // The bus is optional. Without it, external interrupts are ignored and device ident returns
      // -1.
      if (busMaster != null)
        AttachNDBusHandler(busMaster);
    }

    public override Dictionary<uint, String> Disassemble(uint address, uint endAddress)
    {
      return disassembler.Disassemble(address, endAddress);
    }

    public override Common.CPU.DissasmInfo Disassemble(uint address)
    {
      Common.CPU.DissasmInfo res = new Common.CPU.DissasmInfo(address);
      FetchedInstruction ins = FetchInstruction(address);

      res.AssemblyText = disassembler.DissasmLine(ins, address, 2);
      return res;
    }

    public override List<string> DumpCode(uint startAddress)
    {
      return null;
    }

    public override List<string> DumpOpCodes()
    {
      return instructions.DumpOpCodes();
    }

    public void AddTextTrace(string txt)
    {
      if (Lib.Logger.IsLogEnabled(Lib.Logger.LogLevel.Normal))
        Lib.Logger.Log(txt + ", CPU at " + Numeric.Num2Str(regs.PC, 4));
      if (CpuTraceEnabled)
      {
        Common.CPU.ExecutionTrace trace = new Common.CPU.ExecutionTrace
        {
          PC = regs.PC,
          Text = FormatTraceLine(regs.PC, txt)
        };
        CpuTrace(trace);
      }
    }


    internal string FormatTraceLine(uint PC, string text)
    {
      string ponix = "OFF";
      if (regs.PONI)
      {
        ponix = "ON ";
        // ONx marks paging on with SEXI set.
        if (regs.SEXI)
          ponix = "ONx";
      }

      string ionix = "OFF";
      if (regs.IONI)
        ionix = "ON ";

      string pil = regs.PIL.ToString();
      string sts = regs.currentRegisters.STS.ReadString();

      string pcTrace = $"{Numeric.Num2Str(regs.PID, 4)} {pil.PadLeft(6)} {sts} |{ponix}|{ionix}|";


      string eaaddrTrace = "       ";
      if (regs.fetched != null && regs.fetched.EffectiveAddress >= 0)
      {
        eaaddrTrace = Numeric.Num2Str(regs.fetched.EffectiveAddress, 4);
      }

      return $"{pcTrace} {eaaddrTrace}| {text}";
    }

    public override uint ExecuteOneClockCycle(bool IsStepping) // One clock cycle
    {
      uint lastPC = regs.PC;
      // Stepping releases a HALT so that a single instruction can run.
      if (IsStepping && regs.runState == Registers.STATE.HALT)
      {
        regs.runState = Registers.STATE.RUN;
      }

      // In OPCOM and STOP the operator communication runs instead of the CPU.
      if (regs.runState == Registers.STATE.OPCOM || regs.runState == Registers.STATE.STOP)
      {
        opcom.TickOpcom();
      }
      else
      {
        TickCpu();
      }

      ExecuteClockOut();

      return (regs.PC);
    }

    public void StopCpu()
    {
      regs.runState = Registers.STATE.HALT;
    }

    internal void TickCpu() // One clock cycle 
    {
      try
      {
        TickCpuUnsafe();
      }
      catch (CPUException ex)
      {
        // A CPUException ends the aborted instruction here. PC was already incremented and the
        // level-14 request is set, so the next tick's level check can act on it.
        if (Logger.IsLogEnabled(Logger.LogLevel.Error))
          Logger.Log("[" + regs.PIL + "] CPU Exception : VECTOR:" + Numeric.Num2Str(ex.VectorAddress, 4) + "  ADR:" + Numeric.Num2Str(ex.MemoryAddress, 4) + " " + ex.Description + " @PC:" + Numeric.Num2Str(regs.PC, 4) + " Src: " + ex.SourceDescription, Logger.LogLevel.Error);
      }
      catch (Exception ex)
      {
        Logger.Dbg("Unexpected ND100 CPU exception: " + ex.ToString(), Logger.LogLevel.Fatal, false);
        throw ex;
      }
    }

    private void TickCpuUnsafe()
    {
      // A new instruction starts only when Cycles has reached 0, so an instruction that sets
      // Cycles stretches over several ticks.
      if (regs.Cycles == 0)
      {
        // HALT with no cycles pending marks the CPU crashed and fetches nothing.
        if (regs.runState == Registers.STATE.HALT)
        {
          regs.Crashed = true;
          return;
        }
        // Level switching happens only at instruction boundaries, before the next fetch.
        CheckForLevelSwitch();
        uint lastPC = regs.PC;
        regs.TotalInstructionsExecuted++;

        regs.fetchedInstructionRef = null;

        regs.fetchedInstructionRef = FetchInstruction(regs.PC);
        ExecuteDecodedInstruction(regs.fetched);
        // A running program that reaches an execution breakpoint stops there in OPCOM.
        if (regs.runState == Registers.STATE.RUN && IsBreakpoint(regs.PC, Common.CPU.BreakpointType.Execution))
          opcom.StopAtBreakpoint();
      }

      if (regs.Cycles > 0)
        regs.Cycles--;
    }

    public void ExecuteDecodedInstruction(FetchedInstruction fi, bool isRunFromRegister = false)
    {
      // Returns before the PC increment, so the instruction is neither counted as executed nor
      // skipped.
      if (regs.fetched == null)
        return;

      Common.CPU.ExecutionTrace eTrace = null;

      // From here on PC points past the instruction. Error logging uses PC - 1, and tracing uses
      // fi.StartAddress.
      if (!isRunFromRegister)
        regs.PC++; // PC is incremented before the execution of an instruction. 

      if (fi == null || fi.Instruction == null)  // Instruction not found
      {
        ushort ocode = 0;
        if (fi != null)
          ocode = fi.OpCode;

        Logger.Log("Invalid instruction '" + Numeric.Num2Str(ocode, 4) + "' at @" + Numeric.Num2Str(regs.PC - 1, 4) + ". Abort!");
        InternalInterruptLvl14(InternalInterrupt.ILLEGAL_INSTRUCTION, ocode, regs.PC, "Invalid instruction '" + Numeric.Num2Str(ocode, 4) + "'");
        return;
      }

      // Privilege is checked before any effective address work, so a refused instruction never
      // touches memory.
      if (fi.Instruction.Priv && !CheckPriv())
      {
        Logger.Log("Privileged instruction " + regs.fetched.instruction.OpCodeName + " at @" + Numeric.Num2Str(regs.PC - 1, 4) + ".");
        InternalInterruptLvl14(InternalInterrupt.PRIVILEGED_INSTRUCTION, fi.StartAddress, regs.PC, "Privileged instruction '" + regs.fetched.instruction.OpCodeName + "'");
        return;
      }

      // Indirect modes postponed at decode are resolved now with loading allowed, after the
      // privilege check so a refused instruction makes no memory access.
      if (!fi.IsEffectiveAddressCalculated)
        CalcEffectiveAddr(fi, true);

      string asmTxt = string.Empty;
      string fullTrace = string.Empty;

      if (Logger.IsLogEnabled(Logger.LogLevel.Debug) || CpuTraceEnabled)
      {
        asmTxt = disassembler.DissasmLine(regs.fetched, fi.StartAddress, 3);
        fullTrace = FormatTraceLine((ushort)fi.StartAddress, asmTxt);
      }

      if (Logger.IsLogEnabled(Logger.LogLevel.Debug))
      {
        // Logg CPU LEVEL
        int ringPair = regs.PCR[regs.PIL] & 0x03;
        Logger.Log("[L:" + regs.PIL + " R:" + ringPair + "] " + fullTrace, Logger.LogLevel.Debug); // With line feed for debugging.
      }

      if (CpuTraceEnabled)
      {
        // And the regular one.
        eTrace = new Common.CPU.ExecutionTrace();
        eTrace.PC = (ushort)fi.StartAddress;
        eTrace.OpCodeName = regs.fetched.instruction.OpCodeName;
        eTrace.OpCode = regs.fetched.OpCode;
        eTrace.Text = fullTrace;
        CpuTrace(eTrace);
      }
      fi.instruction.Execute();
      return;
    }

    private void DumpTrace(FetchedInstruction doc, uint address, bool afterExecution, int extraInfo = 0, bool dumpRegs = false)
    {

      if (!Logger.IsLogEnabled(Logger.LogLevel.Debug))
        return;

      if (!Debugger.DebugLogEnabled)
        return;

      string opCodeStr = "";
      if (!afterExecution)
      {
        opCodeStr = disassembler.DissasmLine(doc, address, extraInfo);
        int ringPair = regs.PCR[regs.PIL] & 0x03;
        Logger.Log("[L:" + regs.PIL + " R:" + ringPair + "] " + opCodeStr, Logger.LogLevel.Debug); // With line feed for debugging.
      }

      if (dumpRegs)
      {
        string preamble = string.Empty;
        string flags = regs.currentRegisters.STS.ReadString();
        string regDump = "A:" + Numeric.Num2Str(regs.currentRegisters.A, 4) + " D:" + Numeric.Num2Str(regs.currentRegisters.D, 4) + " T:" + Numeric.Num2Str(regs.currentRegisters.T, 4) + " L:" + Numeric.Num2Str(regs.currentRegisters.L, 4) + " X:" + Numeric.Num2Str(regs.currentRegisters.X, 4) + " B:" + Numeric.Num2Str(regs.currentRegisters.B, 4) + " P/PC:" + Numeric.Num2Str(regs.currentRegisters.P, 4) + " PIL:" + regs.PIL + "  PVL:" + regs.PVL + " ";

        if (!afterExecution)
        {
          String eaAddress = "";
          Int32 ea = regs.fetched.EffectiveAddress;
          if (ea >= 0)
          {
            // With PONI off, only the 16-bit address is shown.
            if (!regs.PONI)
              ea &= 0xFFFF;
            eaAddress = " EA:" + Numeric.Num2Str(ea, 4);
          }

          preamble = "=> " + regDump + " " + flags + " Cycles:" + regs.Cycles + " Instructions:" + regs.TotalInstructionsExecuted + eaAddress;
        }
        else
        {
          preamble = "<= " + regDump + " " + flags;
        }
        Logger.Log(preamble, Logger.LogLevel.Debug);
      }
    }

    public override void SetIrqFlag(Common.CPU.IrqType type)
    {
      switch (type)
      {
        case Common.CPU.IrqType.RESET: //RESET
          regs.SetIrqFlag(Common.CPU.IrqType.RESET);
          // RESET clears the registers and leaves the CPU in OPCOM rather than running.
          regs.ResetRegs();
          regs.runState = Registers.STATE.OPCOM;
          break;
        case Common.CPU.IrqType.NMI: //NMI
          regs.SetIrqFlag(Common.CPU.IrqType.NMI);
          break;
        case Common.CPU.IrqType.IRQ: //IRQ
          regs.SetIrqFlag(Common.CPU.IrqType.IRQ);
          break;
      }
    }



    public FetchedInstruction FetchInstruction(uint address)
    {
      // Instruction words are always fetched through the standard table with FETCH access.
      // Decoding does not load indirect addresses.
      ushort memory_val = (ushort)FetchVirtualMemory(address, PageTable.StandardPageTable);
      return CreateInstruction(address, memory_val, false);
    }

    public FetchedInstruction CreateInstruction(uint address, ushort opcode, bool safeToCalcIndirectEA)
    {
      FetchedInstruction doc = new FetchedInstruction(address);   // FETCH and DECODE

      doc.OpCode = opcode;
      doc.instruction = instructions.FindInstruction(doc.OpCode);
      doc.InstructionSize = 1;
      PrepareDecodedInstruction(doc, safeToCalcIndirectEA);
      return doc;
    }

    internal void PrepareDecodedInstruction(FetchedInstruction di, bool safeToCalcIndirectEA)
    {
      // Prepare the instruction parameters when InstructionType is known.

      if (di.Instruction != null)
      {
        switch (di.Instruction.instrType)
        {
          case InstrType.MemoryReferenceInstruction:
            // Bits 8-10 select one of 8 addressing modes and the low byte is a signed
            // displacement. Example: opcode 0x05F0 gives mode 5 and displacement -16.
            di.Adressingmode = (AdressingMode)((di.OpCode >> 8) & 7); // Bit 8,9 and 10 are Indirect bit, Relative bit and Addressingmode / Page.
            di.mriDisplacement = (SByte)(di.OpCode & 0xFF); // 8 bits for displacement
            break;

          case InstrType.PhysicalMemoryReferenceInstruction:
            // Bits 3-5 give a value of 0-7.
            di.mriDisplacement = (SByte)((di.OpCode >> 3) & 7);
            break;

          case InstrType.ConditionalJump:
            di.mriDisplacement = (SByte)(di.OpCode & 0xFF);
            break;

          case InstrType.ExtendedByteInstruction6:
            di.mriDisplacement = (SByte)(di.OpCode & 0x3F);
            break;

          case InstrType.FloatingPointConversion:
            di.riScaling = (sbyte)(di.OpCode & 0xFF);   // 8 bits. 7 bits Number, 1 bit sign.
            break;

          case InstrType.ShiftInstruction:
            di.siType = (ShiftType)((di.OpCode >> 9) & 3);
            di.siRegister = (byte)((di.OpCode >> 7) & 7);
            di.siIsNegative = ((di.OpCode >> 5) & 1) != 0;
            if (di.siIsNegative)
              di.siNumber = (byte)(0x100 - ((di.OpCode & 0x3F) | 0xC0));  // 6 bits for shift 1-64, 2 bits 11 to extends it back to 8 bit.
            else
              di.siNumber = (byte)(di.OpCode & 31);  // 5 bits + 1 implicit
            break;

          case InstrType.RegisterOperationInstruction:
          case InstrType.RegisterOperationInstructionBinary:
          case InstrType.RegisterOperationInstructionExt:
            // Register operation fields: bit 10 RAD, 9 C, 8 I, 7 CM1, 6 CLD, bits 3-5 source and
            // bits 0-2 destination.
            di.roRAD = (byte)((di.OpCode >> 10) & 1);
            di.roC = (byte)((di.OpCode >> 9) & 1);
            di.roI = (byte)((di.OpCode >> 8) & 1);
            di.roCM1 = (byte)((di.OpCode >> 7) & 1);
            di.roCLD = (byte)((di.OpCode >> 6) & 1);
            di.roSrc = (ROPRegister)((di.OpCode >> 3) & 7);
            di.roDst = (ROPRegister)(di.OpCode & 7);
            break;

          case InstrType.SkipInstruction:
            di.skpCondition = (SkipCondition)((di.OpCode >> 8) & 7);
            di.roSrc = (ROPRegister)((di.OpCode >> 3) & 7);
            di.roDst = (ROPRegister)(di.OpCode & 7);
            break;

          case InstrType.ArgumentInstruction: // LDA, LDB and LDXA
            di.mriDisplacement = (SByte)(di.OpCode & 0xFF); // 8 bits for displacement
            break;

          case InstrType.BitOperationInstruction:
            di.roDst = (ROPRegister)(di.OpCode & 7);
            di.bopBN = (byte)((di.OpCode >> 3) & 0xF);
            // When the destination is STS, the 4-bit bit number names a status flag.
            if (di.roDst == ROPRegister.STS)
              di.bopStatusRegister = (BOPStatusRegister)di.bopBN;
            break;

          case InstrType.SystemControlInstruction: // TRR
            di.mriDisplacement = (SByte)(di.OpCode & 0xFF); // 8 bits for Transfer vector
            break;

          case InstrType.SintranIIIControlInstructionMemory:  // Use default memory_adress
                                                              // MRI with different trap-bit!
            break;

          case InstrType.SintranIIIControlInstructionDisplacement:
            di.mriDisplacement = (SByte)((di.OpCode >> 3) & 7);
            break;

          case InstrType.RegisterBlockInstruction:
            di.rLevel = (byte)((di.OpCode >> 3) & 0xF);
            break;

          case InstrType.InterlevelRegisterInstruction:
            di.rLevel = (byte)((di.OpCode >> 3) & 0xF);
            di.roDst = (ROPRegister)(di.OpCode & 7);
            break;

          case InstrType.AccumulatorTransferInstruction:
            di.atiRegister = (Byte)(di.OpCode & 0xF);
            break;

          case InstrType.IOInstruction:
            // The low 11 bits give a device address of 0-2047.
            di.IOAddress = (ushort)(di.OpCode & 0x7FF);
            break;

          case InstrType.DecimalInstructions:
            di.mriDisplacement = (SByte)((di.OpCode >> 3) & 7);
            break;

          default:
            break;
        }
      }
      CalcEffectiveAddr(di, safeToCalcIndirectEA); // Preprepare the EA for most addressing modes. Complex indirect addressing is left out. Saves time in all easy cases.
    }

    // Calcs the effective address for Memory reference instructions and stores it in each fetchedInstruction for faster
    // subsequent handling. This may also optionally read out indirect values because no state changes have occred yet. Saves repeated runs.
    // Note that a side effect of PONI is handled here also. PONI OFF has its PC aligned to zero bit 0. Not important though for EA-address calc here. But it is for normal memory read by PC in the FETCH.
    internal void CalcEffectiveAddr(FetchedInstruction di, bool safeToLoadIndirectEA)
    {
      uint PC = di.StartAddress;

      switch (di.Adressingmode)
      {
        case AdressingMode.RelativeAdressing:
          // The sum wraps to 16 bits. Example: PC 0x0005 with displacement -8 gives 0xFFFD.
          di.EffectiveAddress = (int)((PC + di.mriDisplacement) & 0xFFFF);
          di.pageTable = PageTable.StandardPageTable;
          di.IsEffectiveAddressCalculated = true;
          break;
        case AdressingMode.BrelativeAddressing:
          di.EffectiveAddress = (int)(((regs.currentRegisters.B) + di.mriDisplacement) & 0xFFFF);
          di.pageTable = PageTable.AlternativePageTable;
          di.IsEffectiveAddressCalculated = true;
          break;
        case AdressingMode.IndirectPrelativeAddressing:
          // At decode (safe = false) an indirect read under PONI could fault and throw before the
          // instruction runs, so it is postponed to execution. With PONI off the mapping is
          // identity and no page or protection fault can occur.
          if (safeToLoadIndirectEA || (!regs.PONI))
          {
            di.EffectiveAddress = (int)((PC + di.mriDisplacement) & 0xFFFF);
            // The pointer is read through the standard table, but the operand it yields is
            // accessed through the alternative table.
            di.EffectiveAddress = ReadIndirectVirtualMemory((uint)di.EffectiveAddress, PageTable.StandardPageTable);
            di.pageTable = PageTable.AlternativePageTable;
            di.IsEffectiveAddressCalculated = true;
          }
          break;

        case AdressingMode.IndirectBrelativeAddressing: // Non blocking can only be done after NonBlocking Indirect adressing implemented
          if (safeToLoadIndirectEA || (!regs.PONI))
          {
            di.EffectiveAddress = (int)(((regs.currentRegisters.B) + di.mriDisplacement) & 0xFFFF);
            // This mode never sets IsEffectiveAddressCalculated, so ExecuteDecodedInstruction
            // recomputes it on every execution.
            di.EffectiveAddress = ReadIndirectVirtualMemory((uint)di.EffectiveAddress, PageTable.AlternativePageTable);
            di.pageTable = PageTable.AlternativePageTable;
          }
          break;

        case AdressingMode.XrelativeAddressing:
          di.EffectiveAddress = (int)(((regs.currentRegisters.X) + di.mriDisplacement) & 0xFFFF);
          di.pageTable = PageTable.AlternativePageTable;
          di.IsEffectiveAddressCalculated = true;
          break;

        case AdressingMode.BrelativeIndexedAddressing: // May be Call by reference - The instruction may modify BX!
          di.EffectiveAddress = (int)(((regs.currentRegisters.B + regs.currentRegisters.X) + di.mriDisplacement) & 0xFFFF);
          di.pageTable = PageTable.AlternativePageTable;
          di.IsEffectiveAddressCalculated = true;
          break;

        case AdressingMode.IndirectPrelativeIndexedAddressing:  // May be Call by reference - The instruction may modify BX!
          if (safeToLoadIndirectEA || (!regs.PONI))
          {
            di.EffectiveAddress = (int)((PC + di.mriDisplacement) & 0xFFFF);
            // Indexing is applied after the indirect read, and the result wraps to 16 bits.
            di.EffectiveAddress = ((regs.currentRegisters.X) + ReadIndirectVirtualMemory((uint)di.EffectiveAddress, PageTable.StandardPageTable)) & 0xFFFF;
            di.pageTable = PageTable.AlternativePageTable;
            di.IsEffectiveAddressCalculated = true;
          }
          break;

        case AdressingMode.IndirectBrelativeIndexedAddressing:  // May be Call by reference - The instruction may modify BX!
          if (safeToLoadIndirectEA || (!regs.PONI))
          {
            di.EffectiveAddress = (int)(((regs.currentRegisters.B) + di.mriDisplacement) & 0xFFFF);
            di.EffectiveAddress = ((regs.currentRegisters.X) + ReadIndirectVirtualMemory((uint)di.EffectiveAddress, PageTable.AlternativePageTable)) & 0xFFFF;
            di.pageTable = PageTable.AlternativePageTable;
            di.IsEffectiveAddressCalculated = true;
          }
          break;
        case AdressingMode.Undefined:
          // -1 means no effective address. The trace and dump code show an address only when it is
          // >= 0.
          di.EffectiveAddress = -1; // Not Relevant.
          if (di.Instruction != null)
          {
            if (di.Instruction.instrType == InstrType.ConditionalJump)
            {
              di.EffectiveAddress = (int)(PC + di.mriDisplacement);
              di.IsEffectiveAddressCalculated = true;
            }
          }
          break;
      }
    }

    internal void AttachNDBusHandler(NDBusMaster busMaster)
    {
      if (this.NDBus == null)
      {
        this.NDBus = busMaster;
        NDBus.OnInterruptBitsChanged += NDBus_OnInterruptBitsChanged;
        NDBus.OnIOFailedEvent += _NDBusHandler_OnIOFailedEvent;
        NDBus.OnReadWordByVirtualAddress += _NDBusHandler_OnReadWordByVirtualAddress;
        NDBus.OnWriteWordByVirtualAddress += _NDBusHandler_OnWriteWordByVirtualAddress;
        // Handlers are wired only once. A second bus master passed later is ignored.
        this.IOPort.OnIOReadEvent += NDBus.Handle_IOReadEvent;
        this.IOPort.OnIOWriteEvent += NDBus.Handle_IOWriteEvent;
      }
    }

    private void NDBus_OnInterruptBitsChanged()
    {
      ExternalInterruptUpdate();
    }

    private void _NDBusHandler_OnWriteWordByVirtualAddress(uint address, ushort data)
    {
      // Bus addresses are word addresses, so they are doubled to Memory's byte addresses.
      Memory?.WriteMemoryW(address << 1, data);
    }

    private void _NDBusHandler_OnReadWordByVirtualAddress(uint address, out int data)
    {
      data = Memory.ReadMemoryW(address << 1);
    }

    private void _NDBusHandler_OnIOFailedEvent(string source, uint address)
    {
      InternalInterruptLvl14(InternalInterrupt.IOX_ERROR, address, regs.PC, source);
    }

    internal int IdentBusDevice(ushort level)
    {
      if (NDBus != null)
      {
        // Without a bus, -1 is returned.
        return NDBus.IdentDevice(level);
      }
      else return (-1);
    }

    internal void CheckForInterruptSTS_Z()
    {
    }

    public bool CheckForLevelSwitch()
    {
      // RecalcInternalInterruptBits sets checkit again, so once raised this check runs at every
      // later instruction boundary.
      if (regs.checkit)
      {
        regs.checkit = false;
        RecalcInternalInterruptBits();

        // Check for a level switch, and register IIC

        if (regs.IONI == false)
          return false;

        byte PK = regs.PK;
        if (PK != regs.PIL)
        {
          bool res = ExecuteLevelShift(PK);
          // Set only when the switch lands on level 13.
          RtcClockHappened = (regs.PIL == 0x0D);

          if (regs.PVL == 13)
            ClearRTCInt();

          return res;
        }
      }
      return false;
    }

    private void ClearRTCInt()
    {
      if (NDBus != null)
        NDBus.ClearRTCInterrupt();
    }

    public void RecalcInternalInterruptBits()
    {
      // Internal Bit status update
      if (regs.currentRegisters.STS.Z)
      {
        // IID bit 5 (ERROR_FLAG) mirrors STS.Z.
        regs.IID = regs.IID | (uint)InternalInterrupt.ERROR_FLAG;
      }
      else
      {
        regs.IID &= ~(uint)InternalInterrupt.ERROR_FLAG;
      }

      // Always more checks after a instruction has run
      regs.checkit = true;

      // If nothing internal, continue to look at higher levels hardware priority interrupts
      if ((regs.IID & regs.IIE) != 0)
      {
        // generate an Internal level 14 interrupt
        regs.PID |= 1 << 14;
        regs.RecalculateIIC();
      }
    }

    public bool ExecuteLevelShift(byte PK)
    {
      if (IsBreakpoint(regs.PIL, Common.CPU.BreakpointType.LevelShift) || IsBreakpoint(PK, Common.CPU.BreakpointType.LevelShift))
      {
        Logger.Dbg("Virtual 'Level shift' " + regs.PIL + "->" + PK + " breakpoint at " + Numeric.Num2Str(regs.PC, 4), Logger.LogLevel.Normal, false);
        Debugger.hitBreakpoint = true;
      }

      if (Logger.IsLogEnabled(Logger.LogLevel.Normal))
      {
        Logger.Log("Switching Program level from [" + regs.PIL + "] to [" + PK + "] MM:" + regs.PONI + " INT:" + regs.IONI + "  PID:" + regs.PID.ToString("X2") + " PIE:" + regs.PIE + " PC[" + regs.PIL + "]:" + Numeric.Num2Str(regs.PC, 4) + " NewPC[" + PK + "]:" + Numeric.Num2Str(regs.generalRegisters[PK].P, 4));
      }
      return regs.SetProgramlevel(PK);
    }

    public void ExternalInterruptUpdate()  // External Interrupts Lev 3-13
    {
      if (NDBus == null)
        return; // No hardware NDBUS connected.

      ushort interruptBits = NDBus.interruptBits;
      // Only bits 10-13 of the bus word pass the mask. PID bits are ORed in here and never cleared
      // by this method.
      interruptBits &= 0x3C00;  // 3-13

      regs.PID |= interruptBits; // May generate a PID IRQ.
      regs.checkit = true;
    }

    public void InternalInterruptLvl14(InternalInterrupt ii, uint vectorAddress = 0, uint memoryAddress = 0, string source = "")
    {
      // These only get generated level 14, interrupts. The internal PIE control in Program_Interrupt page 17
      regs.checkit = true;
      uint uii = (uint)ii;
      regs.IID |= uii;

      // Only enabled sources are traced as generated; monitor calls are skipped. Disabled sources
      // still stay latched in IID.
      if ((regs.IID & regs.IIE) != 0 && (regs.IID & uii) != 0)
      {
        if (Logger.IsLogEnabled(Logger.LogLevel.Normal) && uii != (uint)InternalInterrupt.MONITOR_CALL) // Monitor call is very common and not to be logged.
          AddTextTrace("Internal Interrupt Lvl 14 generated - Sublevel:" + Numeric.Num2Str(uii, 4) + " Src:" + source);
      }
      else AddTextTrace("Internal Interrupt DETECTED - Sublevel:" + Numeric.Num2Str(uii, 4) + " Src:" + source);

      RecalcInternalInterruptBits();  // Recalc internal interrupts because IID may have been changed per instruction

      // Abort the running instruction for the sublevels that must not continue
      ushort iic = (ushort)uii;
      // Only sublevels 4 (protection), 8 (page fault) and 16 (illegal instruction) throw
      // CPUException and abort the instruction. Every other sublevel returns here, and the caller
      // carries on with the current instruction.
      if (iic != 0)
      {
        for (int i = 10; i > 0; i--)
        {
          if ((iic & (1 << i)) != 0)
          {
            switch (i)
            {
              case 2:
                throw new CPUException("Memory Protect violation", vectorAddress, memoryAddress, source);
              case 3:
                throw new CPUException("Page Fault", vectorAddress, memoryAddress, source);
              case 4:
                throw new CPUException("Illegal instruction", vectorAddress, memoryAddress, source);
            }
          }
        }
      }
    }

    public bool RtcClockHappened { get; set; }

    //Page 33 in specification
    public int mapVirtualToPhysical(uint virtualAddress, AccessMode am = AccessMode.READ, PageTable pt = PageTable.StandardPageTable)
    {
      // Wraps sums that went negative. Example: 0xFFFFFFFF becomes 0xFFFF.
      virtualAddress &= 0xFFFF; // - To allow negative values as input. (X-register minus numbers).
      byte pageTable = 0; // bits 1-2 for standard page table index (0-3), 
                          // CPU4X uses PC R-flag and CPU16 uses PC R-flag and L-Bit in instruction 
      ushort PCR = regs.PCR[regs.PIL]; // Automatic and always active. Sintran forces PR=0 when level(PIL) switching so TS is done at 0 level. and level 3 generates "Ring Downgrade Trap." and upgrades itself to PR=3
      byte ring = (byte)(PCR & 0x03);
      // Page 32 in paging manual - MMS1
      // Address 177740 - 177777 are always shadow memory for privileged accesses
      // In this MMS it is PR=0, PONI=1 and SEX=0  (not PDO-Mode)   
      if (ring == 3 && IsAddressShadowMemory(virtualAddress, false))
        return (int)(virtualAddress);

      // With PONI off, mapping is identity with no protection, ring or used-bit updates.
      if (!regs.PONI) // Only in MMS2 when PONI=OFF is virtualAddress mapping int he lower half of memory active
        return (int)virtualAddress & 0xFFFF;

      // Example: virtual 0x1C05 gives VPN 7 and offset 5. With ppn 0x123 the physical word address
      // is (0x123 << 10) | 5 = 0x48C05.
      uint pageOffset = virtualAddress & 1023; // 10 least significant bits are never passed on. (One page = 1024 16bit wide bytes = 2048 bytes. max 1k*64 pages = 65536, 16 bits
      uint VPN = (virtualAddress >> 10) & 0x3F; // Virtiual Page Number 0-63 page
      PageTableMode ptm = PageTableMode.Four;
      // The alternative table is taken only when STS.PTM is set and the caller asked for it.
      // Otherwise the standard-table field of PCR is used.
      if (regs.currentRegisters.STS.PTM && pt == PageTable.AlternativePageTable) // PTM is 1 = % and 0 is @
      {
        if (((PCR & 4) != 0) && (mmsType == MMSType.MMS2))
        {
          // 16-table mode needs MMS2 and PCR bit 2. The alternative field is bits 7-10 and the
          // standard field is bits 11-14. Example: PCR 0x1804 selects standard table 3.
          pageTable = (byte)((PCR >> 7) & 0x0F);
          ptm = PageTableMode.Sixteen;
        }
        else
        {
          // 4-table mode: the alternative field is bits 7-8 and the standard field is bits 9-10.
          pageTable = (byte)((PCR >> 7) & 0x03);
          ptm = PageTableMode.Four;
        }
      }
      else
      {
        if (((PCR & 4) != 0) && (mmsType == MMSType.MMS2))
        {
          pageTable = (byte)((PCR >> 11) & 0x0F);
          ptm = PageTableMode.Sixteen;
        }
        else
        {
          pageTable = (byte)((PCR >> 9) & 0x03);
          ptm = PageTableMode.Four;
        }
      }

      uint pageTableEntry = regs.pagingTables.GetPageTableEntry(pageTable, VPN, regs.SEXI, ptm);
      if (!checkPageProtection(VPN, pageTable, pageTableEntry, pt, am, virtualAddress))
      {
        return -1;
      }

      // The page's ring sits in entry bits 25-26.
      byte pageEntryRing = (byte)((pageTableEntry >> 25) & 0x03);
      // An instruction fetch (not the READ_FETCH of an indirect read) from ring 3 into a page of a
      // lower ring lowers the ring bits in PCR of the current level, and the change persists for
      // later accesses on that level. Because ring is updated too, the ring violation check below
      // then passes for this access.
      if (am == AccessMode.FETCH && pageEntryRing < ring && ring == 3)
      {
        if (Logger.IsLogEnabled(Logger.LogLevel.Normal))
          Logger.Log("[" + regs.PIL + "] Ring Downgrade Trap. From  Ring=" + ring + " to PT-Ring=" + pageEntryRing + " Accessmode =" + am + " PGS=" + Numeric.Num2Str(regs.PGS, 4) + " PageTable=" + pageTable + " VPN=" + VPN + " PageTableEntry=0x" + pageTableEntry.ToString("X8"));

        // Downgrade the Ring Protection and execute
        ring = pageEntryRing;
        regs.PCR[regs.PIL] = (ushort)(regs.PCR[regs.PIL] & 0xFFFC);
        regs.PCR[regs.PIL] = (ushort)(regs.PCR[regs.PIL] | ring);
      }

      // If r=3 generate an error. PT-r = 0
      if (ring < pageEntryRing)
      {
        UpdatePGS(pageTable, VPN, am);
        if (Logger.IsLogEnabled(Logger.LogLevel.Error))
          Logger.Log("[" + regs.PIL + "] Ring Protection Violation. Ring=" + ring + " PTRing=" + pageEntryRing + " Accessmode=" + am + " PGS=" + Numeric.Num2Str(regs.PGS, 4) + " PT=" + pageTable + " VPN=" + VPN + " PTe=0x" + pageTableEntry.ToString("X8"), Logger.LogLevel.Error);
        InternalInterruptLvl14(InternalInterrupt.MEMORY_PROTECTION_VIOLATION, pageTable, regs.PC, "");
        return -1;
      }

      // Mapping is correct. Calculate the new page frame and offset into a physical address.
      ushort ppn = 0;
      // With SEXI the frame number is 14 bits, giving a 24-bit word address. Without it the frame
      // number is 9 bits, giving a 19-bit word address.
      if (regs.SEXI)
      {
        ppn = (ushort)(pageTableEntry & 0x3FFF); // 14 bits
      }
      else
      {
        ppn = (ushort)(pageTableEntry & 0x01FF); // 9 bits
      }

      uint physicalMemoryAdress = (uint)(ppn << 10) | pageOffset;

      bool Failed = false;

      if (physicalMemoryAdress > MAX_MEMORY)
        Failed = true;

      if (!Failed)
      {
        // This probe read only checks that the frame exists. Its value is discarded, and an
        // exception from Memory counts as out of range.
        try
        {
          ushort data = Memory.ReadMemoryW(physicalMemoryAdress << 1);
        }
        catch (Exception ex)
        {
          Failed = true;
        }
      }

      if (Failed)
      {
        // CPU-MAN 2-23. Memory out of range here
        UpdatePGS(pageTable, VPN, am);
        if (Logger.IsLogEnabled(Logger.LogLevel.Error))
          Logger.Log("[" + regs.PIL + "] Memory out of range. Ring=" + ring + " PTRing=" + pageEntryRing + " Accessmode =" + am + " PGS=" + Numeric.Num2Str(regs.PGS, 4) + " PageTable=" + pageTable + " PageTableAddress=" + Numeric.Num2Str(VPN, 4) + " PageTableEntry=0x" + pageTableEntry.ToString("X8"), Logger.LogLevel.Error);


        // PEA gets bits 0-15 and PES bits 16-23. Example: 0x48C05 gives PEA 0x8C05 and PES 0x04.
        int physLo = (ushort)(physicalMemoryAdress & 0xFFFF);
        int physHi = (ushort)((physicalMemoryAdress >> 16) & 0xFF);

        regs.SetPEA((ushort)physLo); // PEABC = 0 Phycal Error Address
        regs.SetPES((ushort)physHi);
        // MEMORY_OUT_OF_RANGE does not throw, so the caller must act on the -1.
        InternalInterruptLvl14(InternalInterrupt.MEMORY_OUT_OF_RANGE, regs.PC, physicalMemoryAdress, "");
        return -1;
      }

      // The used bit is set on every successful mapping. The written bit is set only when the
      // access mode is exactly WRITE.
      pageTableEntry = regs.pagingTables.SetPageUsed(pageTable, VPN, regs.SEXI, ptm, pageTableEntry); // Euation Page 15 CPU-MAN
      if (am == AccessMode.WRITE)
        pageTableEntry = regs.pagingTables.SetPageWritten(pageTable, VPN, regs.SEXI, ptm, pageTableEntry); // Euation Page 15 CPU-MAN


      #region Parity/ECC Error handling
      /*
			 		ECCR settings
			 
				The 4 least significant bits of the ECCR should normally be disabled (set to 0). However a personnel producing uncorrectable errors
				can be done by enabling one or several of bits 0, 1, 2 or 4. The CPU will then produce a result as if an ECC error or Parity Error  had occurred.
				(A Two bit Error or a parity error have the same behavior). 
				1,8,2 => 3 ( Bit 0 Single bit error, Bit 1 Double bit error, Bit 2 Parity error ) 
				1 => 8 (Bit 0 Parity error single) 
				2 => 28 (Bit 1 Parity error double)
				4 => 13 (Bit 2 ECC error) (PAGE 38 ECC error Code adress error)

				Page 38 in CPU-MAN. Bit 11 is 0 when error occures in Page Table entry

					ERRCODE COMP
					14 = parity error 
					15 = uncorrectable double descriptor error 
					28 = parity error (double bit) 
					16 = address error 
					17 = uncorrectable bit 39 error 
					18 = uncorrectable double bit 39 error 
					33 = double bit ECC error 
					13 = parity error (single bit) 
					3 = parity error (double bit) 
					32 = memory out 
					8 = SEX error

				 */

      if ((regs.ECCR & 0x08) != 1) // Is the Parity detection enabled in ECCR?
      {
        int numErrorBits = 0;
        if ((regs.ECCR & 1) != 0)
          numErrorBits++;
        if ((regs.ECCR & 2) != 0)
          numErrorBits++;
        if ((regs.ECCR & 0x10) != 0)
          numErrorBits++;

        if (numErrorBits > 0)
        {

          int physLo = (ushort)(physicalMemoryAdress & 0xFFFF);
          int physHi = (ushort)((physicalMemoryAdress >> 16) & 0xFF);
          int errorCode = 0;
          // An error code is stored only when exactly one ECCR test bit is set; if several are
          // set, bit 13 is set instead. Example: only bit 1 set gives code 28, so PES |= 0x1C00.
          if (numErrorBits == 1)
          {
            if ((regs.ECCR & 1) != 0)
              errorCode = 3;
            if ((regs.ECCR & 2) != 0)
              errorCode = 28;
            if ((regs.ECCR & 0x10) != 0)
              errorCode = 13;
            physHi = physHi | errorCode << 8;
          }
          else physHi = physHi | 0x2000; // Bit 13

          // Any mode containing FETCH, including READ_FETCH, sets PES bit 15.
          if (am.HasFlag(AccessMode.FETCH))
            physHi = physHi | 0x8000; // Bit 15

          regs.SetPEA((ushort)physLo);
          regs.SetPES((ushort)physHi);

          // The parity interrupt does not throw, so the mapped address is still returned and the
          // access goes ahead.
          Logger.Log("Memory Parity Fault! Bits=" + numErrorBits + " ErrorCode=" + errorCode + " VirtualAddress=" + Numeric.Num2Str(virtualAddress, 4) + " PT=" + pageTable + " VPN=" + VPN + " PTe=" + pageTableEntry.ToString("X8") + " Accessmode=" + am + " PGS=" + Numeric.Num2Str(regs.PGS, 4), Logger.LogLevel.Error);
          // For PARITY Errors we need to generate the exact same address again, but with the PARITY Error Bit set.
          InternalInterruptLvl14(InternalInterrupt.MEMORY_PARITY_ERROR, pageTable, regs.PC);

        }
      }
      #endregion
      return (int)physicalMemoryAdress;
    }

    private void UpdatePGS(uint pageTable, uint VPN, AccessMode am, bool permitViolation = false)
    {
      // 30 Sintran Page 15.10.7
      ushort newPGS = (ushort)(pageTable << 6 | VPN);
      // Bit 15 marks a plain FETCH only. A READ_FETCH (indirect read) leaves it clear.
      if (am.HasFlag(AccessMode.FETCH))
      {
        if (am.HasFlag(AccessMode.READ))
        {
          Logger.Log("PGS update on Indirect read (READ_FETCH) PT=" + pageTable + " VPN=" + VPN + "  Accessmode=" + am + " PGS=" + Numeric.Num2Str(regs.PGS, 4), Logger.LogLevel.Error);
          // Indirect read is not a valid "Fetch" so don't generate a "Fetch" condition in PGS for this example
        }
        else
        {
          newPGS |= 0x8000;
        }
      }

      // Bit 14 is set by the page-fault and protection calls in checkPageProtection. Ring
      // violations and out-of-range leave it clear.
      if (permitViolation)
        newPGS |= 0x4000;

      regs.SetPGS(newPGS);
    }

    private bool checkPageProtection(uint VPN, byte pageTable, ulong pageTableEntry, PageTable pt, AccessMode am, uint virtualAddress)
    {
      ulong requiredPermissions = 0;
      // Entry bits 29-31 are the fetch, read and write permissions. When all three are clear the
      // page counts as not in memory.
      ulong pagesInMemoryFlagmasker = 0xE0000000;

      String ptInfo = "";
      if (am.HasFlag(AccessMode.READ))
      {
        requiredPermissions |= (1ul << 30);
      }
      if (am.HasFlag(AccessMode.WRITE))
      {
        requiredPermissions |= (1ul << 31);
      }
      if (am.HasFlag(AccessMode.FETCH))
      {
        requiredPermissions |= (1ul << 29);
      }

      if (Logger.IsLogEnabled(Logger.LogLevel.Error))
      {
        // Only to get generic values here - Access_Mode is not important
        ptInfo = regs.pagingTables.GetPageTableEntryDebugInfo(pageTableEntry, regs.SEXI);
      }
      // Page not in memory
      if ((pageTableEntry & pagesInMemoryFlagmasker) == 0) // Notinmemory
      {
        // We need to copyPGS when RPV and FPV are both OFF (it doesn't itself stop the SEX trap, but it should be done)
        UpdatePGS(pageTable, VPN, am, true);
        Logger.Log("Page Fault! VirtualAddress=" + Numeric.Num2Str(virtualAddress, 4) + " PT=" + pageTable + " VPN=" + VPN + " PTe=" + pageTableEntry.ToString("X8") + " (" + ptInfo + ") Accessmode=" + am + " PGS=" + Numeric.Num2Str(regs.PGS, 4) + " PAGE NOT IN MEMORY ", Logger.LogLevel.Error);
        InternalInterruptLvl14(InternalInterrupt.PAGE_FAULT, pageTable, regs.PC);
        return false;
      }

      // Memory protection
      if ((pageTableEntry & requiredPermissions) == 0) // Access fault when READ, WRITE, FETCH is 0
      {
        if (Logger.IsLogEnabled(Logger.LogLevel.Error))
          Logger.Log("Memory protection Violation. Accessmode =" + am + " PGS=" + Numeric.Num2Str(regs.PGS, 4) + " PT=" + pageTable + " VPN=" + VPN + "  PTe=" + pageTableEntry.ToString("X8") + " (" + ptInfo + ") " + am + " ACCESS DENIED", Logger.LogLevel.Error);
        UpdatePGS(pageTable, VPN, am, true);
        InternalInterruptLvl14(InternalInterrupt.MEMORY_PROTECTION_VIOLATION, pageTable, regs.PC);
        return false;
      }
      return true;
    }

    // We can check if this is shadow memory for one instruction without recalculating the page tables every fetch.
    private bool IsAddressShadowMemory(uint addr, bool privileged)
    {
      ushort PCR = regs.PCR[regs.PIL];
      int ring = (PCR & 0x03);
      bool use16b = (PCR & 0x04) != 0;

      // Shadow memory addresses
      if ((ring == 3 || !regs.PONI) || privileged)
      {
        if (regs.SEXI)
        {
          // Window sizes: MMS2 with 16 tables covers 0xF800-0xFFFF (2048 words). SEXI otherwise
          // covers 0xFE00-0xFFFF (512 words). SEX=0 covers 0xFF00-0xFFFF (256 words).
          if (mmsType == MMSType.MMS2 & use16b)
          {
            if (addr >= 0xF800 && addr <= 0xFFFF)               // MMS2
              return true;
          }
          else
          {
            if (addr >= 0xFE00 && addr <= 0xFFFF)               // Page 37 Paging manual, virtual address is always physical using addresses 177000-177777 when SEX=1
              return true;
          }
        }
        else // SEX=0
        {
          if (addr >= 0xFF00 && addr <= 0xFFFF)             // Page 36 Paging manual, virtual address is always physical using addresses 177400-177777 when SEX=0
            return true;
        }
      }
      return false;
    }




    public int ReadVirtualMemory(uint virtualAddress, PageTable pt)
    {
      if (IsBreakpoint(virtualAddress, Common.CPU.BreakpointType.VirtualMemoryRead))
      {
        Logger.Dbg("Virtual Memory READ breakpoint at " + Numeric.Num2Str(virtualAddress, 4, false) + "  PC=" + Numeric.Num2Str(regs.PC, 4, false), Logger.LogLevel.Verbose, false);
        Debugger.hitBreakpoint = true;
      }

      int address = mapVirtualToPhysical(virtualAddress, AccessMode.READ, pt);
      // Page faults and protection violations have already thrown by this point, so -1 here comes
      // from memory out of range. The read then yields 0.
      if (address == (-1)) // Memory protection fault.
      {
        Logger.Dbg("Memory Protection!! But it wasnt catchedd. Should have been aborted!", Logger.LogLevel.Warning, false);
        return 0;
      }

      return ReadPhysicalMemory((uint)address);
    }

    // Real hardware version should mask it. But it will fail not reading it
    // Page 34 State transition table ISY = 1 , PO = 1
    // Not real master as well because it should only look at standard pagetable. Fix later when this works. 
    public int ReadIndirectVirtualMemory(uint virtualAddress, PageTable pt)
    {
      if (IsBreakpoint(virtualAddress, Common.CPU.BreakpointType.VirtualMemoryRead))
      {
        Logger.Dbg("Virtual Memory READ breakpoint at " + Numeric.Num2Str(virtualAddress, 4, false) + "  PC=" + Numeric.Num2Str(regs.PC, 4, false), Logger.LogLevel.Verbose, false);
        Debugger.hitBreakpoint = true;
      }

      int address = mapVirtualToPhysical(virtualAddress, AccessMode.READ_FETCH, pt);
      if (address == (-1))
      { // Memory protection violation.
        Logger.Dbg("Memory Protection!! But it wasn't caught. Should have been aborted!", Logger.LogLevel.Warning, false); // mapVirtualToPhysical handles ticking TRAPS if necessary already
        return 0;
      }

      return ReadPhysicalMemory((uint)address);
    }

    public int FetchVirtualMemory(uint virtualAddress, PageTable pt)
    {
      if (IsBreakpoint(virtualAddress, Common.CPU.BreakpointType.VirtualMemoryRead))
      {
        Logger.Dbg("Virtual Memory READ breakpoint at " + Numeric.Num2Str(virtualAddress, 4, false) + "  PC=" + Numeric.Num2Str(regs.PC, 4, false), Logger.LogLevel.Verbose, false);
        Debugger.hitBreakpoint = true;
      }

      int address = mapVirtualToPhysical(virtualAddress, AccessMode.FETCH, pt);
      if (address == (-1))
      { // Memory protection violation.
        Logger.Dbg("Memory Protection!! But it wasn't caught. Should have been aborted!", Logger.LogLevel.Warning, false); // mapVirtualToPhysical handles ticking TRAPS if necessary already
        return 0;
      }

      return ReadPhysicalMemory((uint)address);
    }

    public void WriteVirtualMemory(uint virtualAddress, ushort value, PageTable pt, WriteMode wm = WriteMode.WORD)
    {
      if (IsBreakpoint(virtualAddress, Common.CPU.BreakpointType.VirtualMemoryWrite))
      {
        Logger.Dbg("Virtual Memory WRITE breakpoint at " + Numeric.Num2Str(virtualAddress, 4, false) + "  PC=" + Numeric.Num2Str(regs.PC, 4, false), Logger.LogLevel.Verbose, false);
        Debugger.hitBreakpoint = true;
      }

      // Byte writes also map with WRITE only. The read of the old word below is physical and is
      // not checked for READ permission.
      int address = mapVirtualToPhysical(virtualAddress, AccessMode.WRITE, pt);
      if (address == -1)
      { // Memory protection violation.
        Logger.Dbg("Memory Protection!! But it wasn't caught. Should have been aborted!", Logger.LogLevel.Warning, false); // mapVirtualToPhysical handles ticking TRAPS if necessary already
        return;
      }

      if (IsBreakpoint((uint)address, Common.CPU.BreakpointType.MemoryWrite))
      {
        Logger.Dbg("Memory WRITE breakpoint at " + Numeric.Num2Str(address, 4, false) + "  PC=" + Numeric.Num2Str(regs.PC, 4, false), Logger.LogLevel.Verbose, false);
        Debugger.hitBreakpoint = true;
      }

      ushort data = 0;
      switch (wm)
      {
        case WriteMode.MSB:
          data = (ushort)ReadPhysicalMemory((uint)address);
          // Read-modify-write. Example: old 0x1234 with value 0x00AB gives 0xAB34 for MSB and
          // 0x12AB for LSB.
          data = (ushort)((data & 0xFF) | ((value & 0xFF) << 8));
          break;
        case WriteMode.LSB:
          data = (ushort)ReadPhysicalMemory((uint)address);
          data = (ushort)((data & 0xFF00) | (value & 0xFF));
          break;
        case WriteMode.WORD:
          data = value;
          break;
      }
      WritePhysicalMemory((uint)address, data);
    }

    // Watch out when virtual addressing. These methods should sometimes be called with Virtual adress and sometimes physical address and have extensive support for "Virtual memory"
    // Register file interface is doing badly here, not able to recreate virtual memory support for SAVE and LOAD/MSTR/LDRB/STRB/SETR/C instructions.
    public int ReadPhysicalMemory(uint physicalAddress, bool privileged = false)
    {
      if (this.Memory == null)
        return 0;

      // A 24 bit physical address
      physicalAddress &= 0xFFFFFF; // Max 16M memory could be implemented. #defined in header. Check it consistently

      // The shadow check comes before the range check, so page-table registers can be reached even
      // where no memory is installed.
      if (IsAddressShadowMemory(physicalAddress, privileged))
      {
        return regs.pagingTables.Read(physicalAddress, regs.SEXI);
      }

      if (IsBreakpoint(physicalAddress, Common.CPU.BreakpointType.MemoryRead))
      {
        Logger.Dbg("Memory READ breakpoint at " + Numeric.Num2Str(physicalAddress, 4, false) + "  PC=" + Numeric.Num2Str(regs.PC, 4, false), Logger.LogLevel.Verbose, false);
        Debugger.hitBreakpoint = true;
      }

      bool Failed = false;

      if ((physicalAddress > MAX_MEMORY) || physicalAddress < 0)
        Failed = true;

      if (!Failed)
      {
        try
        {
          // Word addresses are doubled to byte addresses. Example: word 0x100 is read at byte
          // 0x200.
          return Memory.ReadMemoryW(physicalAddress << 1); // Real fetch. Memory always has 16bit cells. Never zero sized.
        }
        catch (Exception ex)
        {
          Failed = true;
        }
      }

      if (Failed)
      {
        HandleMemoryOutOfRange(physicalAddress);
      }
      return 0;
    }

    public void WritePhysicalMemory(uint physicalAddress, ushort value, bool privileged = false)
    {
      if (this.Memory == null)
        return;

      physicalAddress &= 0xFFFFFF; // Max 16M memory could be implemented. #defined in header

      if (IsAddressShadowMemory(physicalAddress, privileged))
      {
        regs.pagingTables.Write(physicalAddress, value, regs.SEXI);
        return;
      }

      if (IsBreakpoint(physicalAddress, Common.CPU.BreakpointType.MemoryWrite))
      {
        Logger.Dbg("Memory WRITE breakpoint at " + Numeric.Num2Str(physicalAddress, 4, false) + "  PC=" + Numeric.Num2Str(regs.PC, 4, false), Logger.LogLevel.Verbose, false);
        Debugger.hitBreakpoint = true;
      }

      bool Failed = false;

      if ((physicalAddress > MAX_MEMORY) || physicalAddress < 0)
        Failed = true;

      if (!Failed)
      {
        try
        {
          Memory.WriteMemoryW(physicalAddress << 1, value); // Memory always has 16bit cells.
        }
        catch (Exception ex)
        {
          Failed = true;
        }
      }

      if (Failed)
      {
        HandleMemoryOutOfRange(physicalAddress);
      }
    }

    private void HandleMemoryOutOfRange(uint physicalAddress)
    {
      // CPU-MAN 2-23. Memory out of range here. Covers Reading and Writing and fetching
      ushort physLo = (ushort)(physicalAddress & 0xFFFF);
      ushort physHi = (ushort)((physicalAddress >> 16) & 0xFF);

      regs.SetPEA(physLo); // PEABC = 0 Phycal Error Address
      regs.SetPES(physHi);
      InternalInterruptLvl14(InternalInterrupt.MEMORY_OUT_OF_RANGE, regs.PC, physicalAddress, "");
    }

    private bool CheckPriv()
    {
      // With PONI off every privileged instruction is allowed. With PONI on, only rings 2 and 3
      // may run them.
      if (!regs.PONI)
        return true;

      byte ring = (byte)(regs.PCR[regs.PIL] & 0x03);
      if (ring == 2 || ring == 3) // Privileged RINGS
        return true;

      return false;
    }
  }
}
