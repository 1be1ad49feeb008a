/*
 * Tracks pending interrupt and trap conditions for the PDP-11 CPU and holds per-model CPU
 * configuration. An interrupt request can be staged in IRQ_DELAY, which UpdateIRQState promotes to
 * IRQ on its next call, delaying it by one update. Only TRAP_TF, TRAP_SP and TRAP_MMU count as
 * deferred traps; TRAP_LAST and TRAP_RED are cleared only together with all trap flags.
 */
namespace Emulated.HW.DEC.CPU.PDP11
{
    public class CpuTrapFlags
    {
        public enum Flag
        {
            NONE,
            TRAP_TF, TRAP_SP, TRAP_MMU // The flags that require deferring execution until after the next instruction is executed
        }

        public bool IRQ_DELAY = false;
        public bool IRQ = false;
        public bool TRAP_TF = false; 
        public bool TRAP_SP = false; 
        public bool TRAP_MMU;       

        public bool TRAP_LAST = false;
        public bool TRAP_RED = false;

        public bool HasDeferredTraps()
        {
            return TRAP_MMU || TRAP_SP || TRAP_TF;
        }

        /// <summary>
        /// Clear both IRQ and trap flags
        /// </summary>
        public void Clear()
        {
            this.IRQ_DELAY = false;
            this.IRQ = false;
            ClearTrapFlags();
        }

        /// <summary>
        /// Clear all trap flags, but not the IRQ flags.
        /// </summary>
        public void ClearTrapFlags()
        {
            TRAP_TF = false;
            TRAP_SP = false;
            TRAP_MMU = false;
            TRAP_LAST = false;
            TRAP_RED = false;
        }

        /// <summary>
        /// NONE clears nothing, and TRAP_LAST and TRAP_RED cannot be cleared one at a time here.
        /// </summary>
        public void ClearTrapFlag(Flag flag)
        {
            switch (flag)
            {
                case Flag.TRAP_TF:
                    TRAP_TF = false;
                    break;
                case Flag.TRAP_SP:
                    TRAP_SP = false;
                    break;
                case Flag.TRAP_MMU:
                    TRAP_MMU = false;
                    break;
            }
        }

        public void ClearIRQ()
        {
            this.IRQ_DELAY = false;
            this.IRQ = false;
        }

        public void SetDelayedIRQ()
        {
            // IRQ is dropped so the request stays hidden until UpdateIRQState runs: after this
            // call IRQ is false; after one update IRQ is true and IRQ_DELAY false.
            this.IRQ = false;
            this.IRQ_DELAY = true;
        }

        public void UpdateIRQState()
        {
            if (this.IRQ_DELAY)
            {
                this.IRQ = true;
                this.IRQ_DELAY = false;
            }
        }
    }
    public class RegistersCPUConfig
    {
        public string CpuName { get; internal set; }
        public bool HasMFPT { get; internal set; }
        /// <summary>
        /// Where the mfpt exists (0177546)
        /// </summary>
        public byte MFPT { get; internal set; }
        public bool HasUnibusMap { get; internal set; }
        /// <summary>
        /// HasMFPT stays at its default false and MFPT at 1 until a model setting changes them.
        /// </summary>
        public RegistersCPUConfig()
        {
            CpuName = "PDP11_Unknown";
            MFPT = 1;
            HasUnibusMap = false;
        }
    }
}
