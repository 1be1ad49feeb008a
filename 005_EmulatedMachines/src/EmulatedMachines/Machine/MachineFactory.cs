using Emulated.Lib;
using Emulated.Machines;
using EmulatedMachines.DragonData.Dragon32;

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
                case RetroMachine.Dragon32:
                    return new Dragon32Machine(env, configID);
                case RetroMachine.Dragon64:
                    return new Dragon64Machine(env, configID);
                default:
                    Logger.Dbg($"Machine {machine} is not built yet");
                    return null;
            }
        }
    }
}
