/*
 * Parameterless delegate types returning a byte, a MemoryHookInfo, or nothing.
 */
namespace Emulated.HW.Common.CPU
{
    public delegate byte ReturnByteDelegateVoid();
    public delegate MemoryHookInfo ReturnInfoDelegateVoid();
    public delegate void VoidDelegate();
}
