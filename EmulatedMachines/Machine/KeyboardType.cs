/*
 * Tells apart two keyboard kinds, Matrix (0, the default) and Console (1).
 */
namespace EmulatedMachines.Machine {

    public enum KeyboardType {
        Matrix,
        Console
    }
}
