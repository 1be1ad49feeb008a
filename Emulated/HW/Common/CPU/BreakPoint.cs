/*
 * Defines breakpoint kinds as bit flags, so one breakpoint can watch for several kinds at once,
 * and defines a breakpoint record holding an address, its kinds and a description.
 */
using Emulated.Lib;
using System;

namespace Emulated.HW.Common.CPU
{
    [Flags]
    public enum BreakpointType
    {
        Execution = 1,
        MemoryWrite = 2,
        MemoryRead = 4,
        VirtualMemoryRead = 8,
        VirtualMemoryWrite = 16,
        LevelShift = 0b00100000,
        /// <summary>
        /// ALL sets every bit of the low byte, which covers all six kinds.
        /// </summary>
        ALL = 0b11111111,
        EXEC = Execution, READ = MemoryRead, WRITE = MemoryWrite, VREAD = VirtualMemoryRead, VWRITE = VirtualMemoryWrite, LEVEL = LevelShift
    };




    public class BreakPoint
    {        
        public uint address;
        public BreakpointType type; //execution, read or write;
        public string description;

    }
}
