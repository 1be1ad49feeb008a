using Emulated.Lib;
using Emulated.Machines;
using Emulated.Machines.RiscV.RV32I;

namespace EmulatedMachines.Machine
{
    /// <summary>
    /// Creates the machine that the EMU menu picks.
    /// </summary>
    public static class MachineFactory
    {
        public static MachineBase CreateMachine(RetroMachine machine, MachineEnvironment env, string configID)
        {
            switch (machine)
            {
                case RetroMachine.GenericRiscV:
                    return new GenericRiscV(env, configID);
                default:
                    Logger.Dbg($"Machine {machine} is not built yet");
                    return null;
            }
        }
    }
}
