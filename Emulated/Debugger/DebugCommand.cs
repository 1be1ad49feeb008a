/*
 * Holds one debugger command: its name, its type, the delegate that runs it and its help text. The
 * constructor copies each argument into a public field, defaulting to no description and both
 * flags false.
 */
namespace Emulated.Debugger
{
    public class DebugCommand
    {
        public DebugCommand(string cmd, CommandType ctype, DebuggerDelegate exec, string desc = "", bool requireMachine = false, bool alias = false)
        {
            command = cmd;
            cmdType = ctype;
            executeFunction = exec;
            description = desc;
            requireInitializedMachine = requireMachine;
            isAlias = alias;
        }
        public string command;
        public CommandType cmdType;
        public DebuggerDelegate executeFunction;
        public string description = "";
        public bool requireInitializedMachine;
        public bool isAlias;
    }
}
