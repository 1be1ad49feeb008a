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
                case RetroMachine.PDP11:
                    return new Emulated.Machines.Digital.PDP11.PDP11Machine(env, configID);
                default:
                    Logger.Dbg($"Machine {machine} is not built yet");
                    return null;
            }
        }
    }
}
