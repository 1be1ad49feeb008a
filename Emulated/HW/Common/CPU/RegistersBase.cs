/*
 * Common register state for emulated CPUs: a virtual PC, one interrupt-request flag per IrqType,
 * crash and stop flags, cycle and instruction counters, and a reference to the fetched
 * instruction. ExecuteFetchedInstruction runs that instruction's delegate. GetRegisterInfo exposes
 * PC for display, and derived register sets can override it to add more.
 */
namespace Emulated.HW.Common.CPU
{
    public class RegistersBase
    {             
        //The virtual on Program counter is needed for MCO6502VM and maybe others
        public virtual UInt32 PC { get; set; }

        public bool Crashed { get; set; } = false;

        /// <summary>
        /// Sized to IrqType.MAX and indexed by enum value, so aliases such as Hardware share the
        /// slot of IRQ.
        /// </summary>
        private bool[] IrqFlags = new bool[(byte)IrqType.MAX];

        public RegistersBase()
        {
            ClearAllIrqFlags();
        }

        public void ClearAllIrqFlags()
        {

            for (var i = IrqType.RESET; i < IrqType.MAX; i++)
                ClearIrqFlag(i);

        }


        public void ClearIrqFlag(IrqType type)
        {
            IrqFlags[(byte)type] = false;            
        }


        public void SetIrqFlag(IrqType type)
        {
            IrqFlags[(byte)type] = true;

        }

        public bool ReadIrqFlag(IrqType type)
        {
            return IrqFlags[(byte)type];
        }

        public bool CpuStopped { get; internal set; }

        /// <summary>
        /// CpuBase.ExecuteClockOut treats 0 here as meaning the current instruction has completed.
        /// </summary>
        public byte Cycles = 0;

        public long TotalInstructionsExecuted = 0;
        public long TotalInstructionsLost = 0; //we need to lose some when we skip clocks

        public FetchedInstructionBase fetchedInstructionRef = null;

        /// <summary>
        /// Returns false without running anything when there is no fetched instruction or it has no
        /// delegate.
        /// </summary>
        public bool ExecuteFetchedInstruction()
        {
            var ex = fetchedInstructionRef?.instruction?.Execute;
            if (ex == null)
                return false;
            ex();                       
            return true;
        }


        public virtual RegisterInfo GetRegisterInfo()
        {
            RegisterInfo ri = new RegisterInfo();

            ri.Flags = "";


            // PC is a UInt32, so the UInt32 overload is chosen and the size is recorded as 8.
            ri.AddRegister(new RegisterDetail("PC", this.PC));
            return ri;

        }

        public virtual void ClearHalt()
        {
        }
    }




}
