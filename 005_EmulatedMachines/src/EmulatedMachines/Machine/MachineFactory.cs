using Emulated.Lib;
using Emulated.Machines;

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
                case RetroMachine.Generic8086:
                    return new Emulated.Machines.Intel.Generic8086.Generic8086Machine(env, configID);
                default:
                    Logger.Dbg($"Machine {machine} is not built yet");
                    return null;
            }
        }
    }
}
