/*
 * Binds an address and a description to a callback; CpuBase runs the callback when PC equals the
 * address and acts on the MemoryHookInfo it returns.
 */
using System;

namespace Emulated.HW.Common.CPU
{
    public class MemoryHook
    {
        public UInt16 MemoryAddress;
        public ReturnInfoDelegateVoid Execute;
        public string Description;
        public MemoryHook(ushort address, string description, ReturnInfoDelegateVoid operationsLogic)
        {
            MemoryAddress = address;
            Execute = operationsLogic;
            Description = description;
        }
    }
}
