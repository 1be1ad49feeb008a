/*
 * Holds debug switches shared with the CPU: ROM debugging, debug logging and a breakpoint-hit
 * flag, with enable and disable helpers for the first two. CpuBase.RunMemoryHook can also set the
 * first two directly.
 */
using System.Net.Http;
using System.Text.Json.Serialization;

namespace Emulated.HW.Common.CPU
{
    public class CpuDebugger
    {
        public bool DebugROM;
        public bool DebugLogEnabled;
       
        public bool hitBreakpoint;

        public void EnableDebugLog()
        {
            DebugLogEnabled = true;
        }
        public void DisableDebugLog()
        {
            DebugLogEnabled = false;
        }

        public void EnableRomDebugging()
        {
            DebugROM = true;
        }

        public void DisableRomDebugging()
        {
            DebugROM = false;
        }
    }
}
