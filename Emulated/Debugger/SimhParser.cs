/*
 * Parses text from a SIMH console that arrives in arbitrary fragments into register and memory
 * tables. ParseString appends each fragment to a buffer and handles only complete
 * newline-terminated lines, so a line split across calls is handled once its newline arrives. A
 * line of the form "key: value" has its value read as octal and stored under a register name when
 * the key matches one, otherwise under an octal memory address. The nine names in registerName
 * start at 0, and memory entries exist only once parsed.
 */
using Emulated.Lib;

namespace Emulated.Debugger 
{

    public class SimhParser
    {
        /// <summary>
        /// Register keys are matched exactly and case-sensitively, including any spaces left around
        /// the name.
        /// </summary>
        public static readonly string[] registerName = [
            "R0", "R1", "R2", "R3", "R4", "R5", "SP", "PC", "PSW"
        ];
        private Dictionary<string, int> regValues = new();
        private Dictionary<int, int> memValues = new();
        private bool trackMemoryVariables = true;
        /// <summary>
        /// Holds the unfinished tail after the last newline between calls.
        /// </summary>
        string workingString = "";

        public SimhParser() 
        {
            foreach(var r in registerName)
            {
                regValues.Add(r, 0);
            }
        }
        /// <summary>
        /// Only tabs and line breaks are removed; spaces remain.
        /// </summary>
        string cleanString(string s) 
        {
            s = s.Replace("\t", "");
            s = s.Replace("\r", "");
            s = s.Replace("\n", "");
            return s;
        }
        /// <summary>
        /// Stored values come from at most six octal digits and are never negative, so -1 cannot be
        /// a real value.
        /// </summary>
        public int GetRegValue(string reg) 
        {
            if (regValues.ContainsKey(reg))
            {
                return regValues[reg];
            }
            return -1;
        }
        public int GetMemValue(int addr)
        {
            if (memValues.ContainsKey(addr))
            {
                return memValues[addr];
            }
            return -1;
        }
        public void ParseString(string data) 
        {
            try
            {
                workingString += data;
                // Each pass takes one whole line, newline included, and leaves the rest buffered.
                int e = workingString.IndexOf("\n");
                while(e >= 0) {
                    var s = workingString.Substring(0, e + 1);
                    workingString = workingString.Substring(e + 1);

                    // Handle step/trace aborted...
                    string sCheckAbort = "Step expired";
                    if (s.StartsWith(sCheckAbort))
                    {
                        Logger.Dbg(s, Logger.LogLevel.TRACE, false);
                    }

                    // Handle normal 
                    else if (s.Contains(":"))
                    {
                        s = cleanString(s);
                        // Every colon splits, so the value field is the text between the first and
                        // second colons.
                        var strArr = s.Split(':');
                        var str = strArr[0];
                        // Cap values to 6 digits, i.e. PC could be: "Y PC: 000000   SIMH> "
                        var val = strArr[1].TrimStart().Substring(0, Math.Min(strArr[1].TrimStart().Length, 6));

                        // For a key that is not octal, this yields 0, which is why the check below
                        // treats 0 specially.
                        var addr = parseOctVal(str);
                        var value = parseOctVal(val);
                        // Known register names take precedence; any other key that is all octal digits
                        // is a memory address, and other keys are ignored.
                        if (regValues.ContainsKey(str))
                        {
                            regValues[str] = value;
                        }
                        else if (trackMemoryVariables)
                        {
                            // A key that parses to 0 counts only if it is truly zeros: "000" plus
                            // "1" parses to 1, while "foo1" fails and gives 0, so "foo" is
                            // ignored.
                            if (addr > 0 || (str.Trim().Length > 0 && parseOctVal(str + "1") == 1))
                            {
                                if (memValues.ContainsKey(addr))
                                {
                                    memValues[addr] = value;
                                }
                                else
                                {
                                    memValues.Add(addr, value);
                                }
                            }
                        }
                    }

                    e = workingString.IndexOf("\n");
                }
            } catch (Exception) 
            {
                throw;
            }

        }
        /// <summary>
        /// Any malformed or null input gives 0 instead of throwing.
        /// </summary>
        public int parseOctVal(string valStr)
        {
            try
            {
                return Convert.ToInt32(valStr, 8);
            }
            catch(Exception)
            {
                return 0;
            }
        }
    }

    public enum CommandType
    {
        Debugger,
        CpuDebug,
        InitializeMachines,
    }
    public delegate void DebuggerDelegate(string[] cmd);

}
