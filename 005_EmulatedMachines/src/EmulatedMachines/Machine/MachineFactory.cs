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
                case RetroMachine.Commodore64:
                    return new EmulatedMachines.Commodore.C64.C64Machine(env, configID);
                default:
                    Logger.Dbg($"Machine {machine} is not built yet");
                    return null;
            }
        }
    }
}
