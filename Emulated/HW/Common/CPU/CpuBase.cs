/*
 * Abstract base for emulated CPUs. It holds the machine memory, register set, I/O ports and
 * debugger switches, plus services a concrete CPU's clock loop calls into: Stopwatch-based pacing
 * to a clock speed, a bounded execution trace, per-address memory hooks, breakpoints, symbols,
 * disassembly listing and loading bytes into memory. Load, LoadRom and DisassembleDetails return
 * early while Memory is null. ExecuteClockOut raises OnClockOut on every call, and raises
 * OnOpcodeComplete once the register cycle count reaches zero.
 */
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.Lib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Emulated.HW.Common.CPU
{
    /// <summary>
    /// HW.CPU.CpuBase
    /// </summary>
    public abstract class CpuBase
    {
        public static class TrapVector
        {
            public const ushort ODD_ADDRESS_EMIT_TRAP = 4;
        }

        public MachineMemory Memory = null;

        public delegate void OpcodeCompleteEvent(uint PC);
        /// <summary>
        /// Raised by OpcodeCompleted with the current PC; it is never raised while CpuRegisters is
        /// null.
        /// </summary>
        public event OpcodeCompleteEvent OnOpcodeComplete;

        public  RegistersBase CpuRegisters;
        public IOPorts IOPort = new IOPorts();
        public string CPUName = "";
        public ushort ResetVector = 0;

        /// <summary>
        /// One entry per address; adding another kind at the same address merges its flag into the
        /// existing entry.
        /// </summary>
        private Dictionary<uint, BreakPoint> breakpoints = new Dictionary<uint, BreakPoint>();
        /// <summary>
        /// Used as a FIFO that CpuTrace keeps at no more than cpuTraceLen entries.
        /// </summary>
        private System.Collections.ObjectModel.Collection<ExecutionTrace> traces = new Collection<ExecutionTrace>();
        private System.Collections.ObjectModel.Collection<OSSymbol> osSymbols = new Collection<OSSymbol>();        

        public byte MemoryAddressBits { get; internal set; } = 16;


        public CpuDebugger Debugger = new CpuDebugger();
        private Stopwatch sw = new Stopwatch();

        /// <summary>
        /// Holds Stopwatch ticks per emulated clock tick, as computed by the ClockSpeed setter; it
        /// is 0 when ClockSpeed is 0.
        /// </summary>
        internal float _ms_pr_clocktick = 0.0f;
        internal float _ClockSpeed = 0.0f;


        string cpuTraceHeader = string.Empty;
        internal int cpuTraceLen = 0;
        public abstract uint ExecuteOneClockCycle( bool IsStepping);

        /// <summary>
        /// Keyed by address; RunMemoryHook looks up the current PC here.
        /// </summary>
        public Dictionary<uint, MemoryHook> memoryHooks = new Dictionary<uint, MemoryHook>();




        public abstract void SetIrqFlag(IrqType type);
        public abstract List<string> DumpOpCodes();
        public abstract Dictionary<UInt32, string> Disassemble(UInt32 address, UInt32 endAddress);
        public abstract List<string> DumpCode(uint startAddress);

        public DataMemoryWidth DataMemoryWidth { get; internal set; }

        internal void AttachCpuRegisters(RegistersBase regs)
        {
            CpuRegisters = regs;
        }


       
        public float ClockSpeed {
            get { return _ClockSpeed; }
            set {
                _ClockSpeed = value;
                if (_ClockSpeed == 0) 
                { _ms_pr_clocktick = 0; return; }
                // Example: at 1,000,000 Hz with a Stopwatch.Frequency of 10,000,000, each emulated
                // tick lasts 10 Stopwatch ticks.
                _ms_pr_clocktick = (1.0f / value) * Stopwatch.Frequency;                
            }
        }


        /// <summary>
        /// DelayClockSpeedTicks does nothing until this has started the stopwatch.
        /// </summary>
        internal void StartTickTimer()
        {
            sw.Restart();
        }

        /// <summary>
        /// Waits until the time elapsed since the last StartTickTimer reaches ticks times the
        /// per-tick length. The stopwatch is not restarted here, so the count is measured from that
        /// start. At 10 Stopwatch ticks per emulated tick, ticks = 4 spins until 40 have elapsed.
        /// </summary>
        internal void DelayClockSpeedTicks(int ticks)
        {
            if (_ClockSpeed<=0)
            {
                return;
            }

            if (!sw.IsRunning) return;
            
            while (sw.ElapsedTicks < (ticks) * _ms_pr_clocktick)
            {
                // The returned task is not awaited, so this loop is a busy wait.
                Task.Delay(0);
            }
        }


        /// <summary>
        /// Unlike DelayClockSpeedTicks, this restarts the stopwatch itself and does not check
        /// ClockSpeed. With a per-tick length of 0, the loop exits at once.
        /// </summary>
        private void WaitForTicks(int ticks)
        {
            sw.Restart();
            while (sw.ElapsedTicks < (ticks)* _ms_pr_clocktick)
            {


            }
               
        }

        /// <summary>
        /// External logic can setup a OnClockOut which is called when 1 instruction is executed - 
        /// </summary>
        public event Action<bool> OnClockOut;
        /// <summary>
        /// Meant to be called once per clock. A null CpuRegisters makes the Cycles test false, so
        /// no completion event is raised in that case.
        /// </summary>
        internal void ExecuteClockOut()
        {
            if (OnClockOut!= null)
                OnClockOut(true);

            if (CpuRegisters?.Cycles==0)
                OpcodeCompleted();
        }

        #region Tracing



        

        /// <summary>
        /// num 0 prints every stored trace; otherwise only the newest num are printed. With 100
        /// stored and num 10, printing starts at index 90. The first line dereferences
        /// CpuRegisters, so it must be attached.
        /// </summary>
        public void PrintCpuTrace(UInt16 num = 0)
        {
            Logger.Dbg($"Max lines traced = {cpuTraceLen}, Total instructions executed = {this.CpuRegisters.TotalInstructionsExecuted}");
            Logger.Dbg("");
            if (traces.Count == 0)
            {
                Logger.Dbg("No traces collected");
                return;
            }
            if (!string.IsNullOrEmpty(cpuTraceHeader))
            {
                Logger.Dbg(cpuTraceHeader);
            }
            int start = 0;
            if (num > 0 && traces.Count > num)
            {
                start = traces.Count - num;
            }
            for (int i = start; i < traces.Count; i++)
            {
                Logger.Dbg(traces[i].Text);
            }
        }

        public void SetCpuTraceHeader(string header)
        {
            cpuTraceHeader = header;
        }

        /// <summary>
        /// A len of 0 or less leaves tracing disabled. Either way, earlier traces are discarded.
        /// </summary>
        public void EnableCpuTrace(int len)
        {
            cpuTraceLen = len;
            CpuTraceEnabled = len>0;
            traces.Clear();
        }

        public void DisableCpuTrace()
        {
            cpuTraceLen = 0;
            CpuTraceEnabled = false;
            traces.Clear();
        }

        public bool CpuTraceEnabled { get; internal set; } = false;

        /// <summary>
        /// Appends a trace entry and throws away the oldest ones, so the buffer holds at most
        /// cpuTraceLen entries.
        /// </summary>
        internal void CpuTrace(ExecutionTrace t)
        {

            // Recording is gated on cpuTraceLen, not on CpuTraceEnabled.
            if (cpuTraceLen <= 0)
            {
                return;
            }

            // A loop instead of a single removal trims the buffer even if cpuTraceLen was lowered
            // without clearing. With len 3 and 3 entries, one is removed before the add, so 3
            // remain.
            while (traces.Count >= cpuTraceLen)
            {
                traces.RemoveAt(0);
            }
            traces.Add(t);

        }
        #endregion

        #region events

        /// <summary>
        /// This is fired when an opcode is complete
        /// </summary>
        internal void OpcodeCompleted()
        {
            if (CpuRegisters == null)
                return;
            if (OnOpcodeComplete!=null)
                OnOpcodeComplete(this.CpuRegisters.PC);
        }

        #endregion

        #region Memory hooks

        /// <summary>
        /// If a hook already exists at the address, the new one is ignored and the first hook
        /// stays.
        /// </summary>
        public void AddMemoryHook(ushort address, string description, ReturnInfoDelegateVoid operationsLogic)
        {
            MemoryHook h = new MemoryHook(address, description, operationsLogic);

            if (!memoryHooks.ContainsKey(address))
                memoryHooks.Add(address, h);
        }

        /// <summary>
        /// Matches hooks by Description text, not by address.
        /// </summary>
        public void RemoveMemoryHook(string description)
        {
            foreach (KeyValuePair<UInt32, MemoryHook> kvh in memoryHooks)
            {
                if (kvh.Value.Description==description)
                {
                    memoryHooks.Remove(kvh.Key);

                }
                    
            }
        }
        #endregion

        #region Dissasembly



        /// <summary>
        /// Because the loop runs while cnt &lt;= opcodecnt, it decodes opcodecnt + 1 instructions;
        /// opcodecnt 2 yields 3 entries. Each step advances by the decoded OpcodeLength. An
        /// OpcodeLength of 0 would revisit the same address and make dict.Add throw on the
        /// duplicate key.
        /// </summary>
        public Dictionary<UInt32, DissasmInfo> DisassembleDetails(UInt32 startAddress, UInt32 opcodecnt, bool fillHelperText = false)
        {

            if (this.Memory==null)
            {
                return null;
            }

            Dictionary<UInt32, DissasmInfo> dict = new Dictionary<UInt32, DissasmInfo>();

            uint cnt = 0;
            var address = startAddress;
            while (cnt <= opcodecnt)
            {

                DissasmInfo d = Disassemble(address);
                // The base Disassemble always returns null, so unless it is overridden, each entry
                // becomes a one-byte raw listing.
                if (d == null)
                {
                    d = new DissasmInfo(address)
                    {
                        AssemblyText = "Not implemented for this CPU",
                        opcode = new byte[1],
                    };
                    d.opcode[0] = Memory.ReadMemory(address);
                    d.OpcodeLength = 1;
                }




                d.HasBreakpoint = IsBreakpoint(address, BreakpointType.Execution);


                dict.Add(d.Address, d);

                address += d.OpcodeLength;
                cnt++;
            }

            return dict;
        }





        /// <summary>
        /// Derived CPUs override this; DisassembleDetails handles the null returned here.
        /// </summary>
        public virtual DissasmInfo Disassemble(uint address)
        {
            return null;
        }

        /// <summary>
        /// This will create bytes ready to be loaded into CPU.Load()
        /// </summary>
        public virtual byte[] AssembleStatement(string statement)
        {
            return null;
        }


        /// <summary>
        /// The base has no assembler and returns null; LoadAssemblyOutputToMemory likewise returns
        /// false.
        /// </summary>
        public virtual byte[] AssembleFile(string fileName, string outputFileName)
        {
            return null;
        }





        public virtual bool LoadAssemblyOutputToMemory(byte[] target)
        {
            return false;
        }



        #endregion

        #region Symbols

        public void ClearSymbols()
        {
            osSymbols.Clear();

        }
        public void AddSymbol(uint address, string name)
        {
            OSSymbol os = new OSSymbol();
            os.Address = address;
            os.Name = name;
            osSymbols.Add(os);
        }

        /// <summary>
        /// Joins every name stored for the address with commas. Two symbols A and B give "A,B", and
        /// an address with none gives an empty string.
        /// </summary>
        public string GetSymbols(uint address)
        {
            string ret = "";
            foreach (OSSymbol os in osSymbols)
            {
                if (os.Address == address)
                {
                    if (ret.Length > 0)
                        ret += ",";
                    ret += os.Name;
                }
            }
            return ret;

        }
        #endregion

        #region BreakPoints

        public bool IsBreakpoint(UInt32 addr, BreakpointType type)
        {
            if (breakpoints.Count == 0)
                return false;

            BreakPoint bp;
            // A hit needs any one bit of the requested kinds to be set. A breakpoint stored as
            // Execution|MemoryRead answers false for MemoryWrite.
            if (breakpoints.TryGetValue(addr, out bp) && ((bp.type & type) != 0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// For an existing address, the description is replaced only when a non-empty one is given.
        /// </summary>
        public void AddBreakpoint(UInt32 addr, BreakpointType type, string description = "")
        {
            BreakPoint bp;
            if (!breakpoints.TryGetValue(addr, out bp))
            {
                // add a new breakpoint
                bp = new BreakPoint();
                bp.address = addr;
                bp.type = type;
                bp.description = description;
                breakpoints.Add(bp.address, bp);
            }
            else
            {
                // breakpoint already exists, so update it
                bp.type |= type;
                if (!string.IsNullOrEmpty(description))
                {
                    bp.description = description;
                }
            }
        }

        public bool RemoveBreakpoint(UInt32 addr, BreakpointType type)
        {
            BreakPoint bp;
            if (breakpoints.TryGetValue(addr, out bp))
            {
                if ((bp.type & type) != 0)
                {
                    // Clears only the requested bits. Stored Execution|MemoryRead (5) minus
                    // MemoryRead (4) leaves 1, and true is returned. If no requested bit was set,
                    // or there is no entry, the result is false.
                    bp.type = (BreakpointType)((int)bp.type & ~(int)type);
                    if (bp.type == 0)
                    {
                        // remove breakpoint completely if all types have been removed
                        breakpoints.Remove(addr);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns how many addresses had breakpoints before clearing.
        /// </summary>
        public int ClearBreakpoints()
        {

            int cnt = breakpoints.Count;
            breakpoints.Clear();
            return cnt;
        }

        public List<string> ListBreakpoints()
        {
            int cnt = 0;
            List<string> ret = new List<string>();
            // An empty table yields a single "No breakpoints" line and no total line.
            if (breakpoints.Count == 0)
            {
                ret.Add("No breakpoints");
                return ret;
            }
            foreach (BreakPoint bp in breakpoints.Values)
            {
                string line = "Address: " + Numeric.Num2Str(bp.address, 4) + " ";
                if ((bp.type & BreakpointType.Execution) != 0) line += "Execution ";
                if ((bp.type & BreakpointType.MemoryRead) != 0) line += "Read ";
                if ((bp.type & BreakpointType.MemoryWrite) != 0) line += "Write ";
                if ((bp.type & BreakpointType.VirtualMemoryRead) != 0) line += "VirtualRead ";
                if ((bp.type & BreakpointType.VirtualMemoryWrite) != 0) line += "VirtualWrite ";
                if ((bp.type & BreakpointType.LevelShift) != 0) line += "LevelShift ";
                if (bp.description.Length > 0)
                    line += "// " + bp.description;
                ret.Add(line);
                cnt++;
            }
            ret.Add($"Total number of breakpoints {cnt}");
            return ret;
        }

        #endregion

        /// <summary>
        /// Byte i goes to (ushort)(location + i), so writes wrap past 0xFFFF. Four bytes at 0xFFFE
        /// land at FFFE, FFFF, 0000 and 0001.
        /// </summary>
        public void Load(byte[] executable, ushort location = 0)
        {
            if (this.Memory == null) return;
            for (uint i = 0; i < executable.Length; i++)
            {
                this.Memory.WriteMemory((ushort)(i + location), executable[i]);
            }
        }

        
        public MemoryBase? LoadRom(MemoryType romtype, byte[] rombytes)
        {

            if (this.Memory == null) return null;

            return this.Memory.LoadRom(romtype, rombytes);
            
        }


        /// <summary>
        /// Returns NoHookFound when no hook sits at the current PC. Otherwise the hook is invoked
        /// again for as long as it answers EverythingOkCallmeAgain. Each other recognised answer
        /// applies its side effect and is returned as is, and an unrecognised answer throws.
        /// </summary>
        internal MemoryHookInfo RunMemoryHook()
        {
            MemoryHookInfo t = MemoryHookInfo.NoHookFound;

            if (memoryHooks.ContainsKey(CpuRegisters.PC))
            {

                MemoryHook mh = memoryHooks[CpuRegisters.PC];
                
                Logger.Log($"Executing MemoryHook {this.CpuRegisters.PC:X4}  {mh.Description}", Logger.LogLevel.INFO);
                t = MemoryHookInfo.EverythingOK;

                while (true)
                {
                    t = (MemoryHookInfo)mh.Execute.DynamicInvoke();
                    switch (t)
                    {
                        case MemoryHookInfo.ReturnWithRTS:
                            goto case MemoryHookInfo.EverythingOK;
                        case MemoryHookInfo.ReturnWithRTSEnableDebuglog:

                            Debugger.DebugLogEnabled = true;
                            goto case MemoryHookInfo.EverythingOK;
                        case MemoryHookInfo.EverythingOkCallmeAgain:


                            break;
                        case MemoryHookInfo.EverythingOK:
                            // Every path except the repeat request reaches this point, so the
                            // caller receives exactly the value the hook returned.
                            if (t != MemoryHookInfo.EverythingOkCallmeAgain)
                                return t;
                            else
                                break;
                        case MemoryHookInfo.EverythingOKEnableDebugLog:
                            Debugger.DebugLogEnabled = true;
                            Debugger.DebugROM = true;
                            goto case MemoryHookInfo.EverythingOK;
                        case MemoryHookInfo.StopExecuting:
                            Logger.Dbg($"Stopping after {CpuRegisters.TotalInstructionsExecuted} instructions");
                            // Marks the register set as crashed before returning StopExecuting to
                            // the caller.
                            CpuRegisters.Crashed = true;
                            goto case MemoryHookInfo.EverythingOK;
                        default:
                            throw new Exception("Unexpected returnvalue from MemoryHook");
                    }
                } 
            }
            return t;
        }



    }
}
