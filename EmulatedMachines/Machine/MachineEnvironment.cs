/*
 * Names the settings a machine can run in as an enum, numbered from 0 to 3.
 */
namespace EmulatedMachines.Machine {
    public enum MachineEnvironment {
        Console,
        GUI,
        Web,
        Test,
        /// <summary>
        /// GRAPHICS shares GUI's value 1, so the two names compare equal and cannot be told apart
        /// at run time.
        /// </summary>
        GRAPHICS = GUI,
    }
}
