/*
 * Runs the emulator's console front end. It sets up logging, prints a banner with the version and
 * build stamp, reads command-line switches, runs an ini command script and then loops on a prompt
 * until a quit command or the end of input. Each line, whether it comes from the script or the
 * prompt, goes through parseCommand. That method handles a few commands itself (quit, clear
 * screen, file browser, GUI and emulation) and passes the rest to the shared CommandParser; the
 * script runner adds labels and GOTO jumps on top. The machine held by that CommandParser is the
 * state every path shares: the prompt shows its current address, GUI needs it, and EMU either runs
 * it or falls back to a machine menu.
 */
using System.Reflection;
using Emulated.Debugger;
using Emulated.Lib;
using Terminal.Gui;
using EmulatedMachines;
using Emulated.UI.Console.Emulation;

namespace ConsoleUI
{
    class Program
    {
        /// <summary>
        /// Shared by the script runner, the prompt loop and the GUI; its machine field decides
        /// whether GUI, EMU and RUN can act on a machine.
        /// </summary>
        private static CommandParser _commandParser;

        private static void Main(string[] args)
        {
            Logger.EnableLogger(Logger.LogLevel.Error | Logger.LogLevel.FileLog | Logger.LogLevel.CodeLog | Logger.LogLevel.Verbose | Logger.LogLevel.Warning, Logger.LogDestination.GUI);
            Logger.EnableDebugLogger(Logger.LogLevel.CodeLog | Logger.LogLevel.Verbose | Logger.LogLevel.Warning, Logger.LogDestination.Continuous);

            // Retrieve the executing assembly's version and build date.
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var customAttributes = assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>().ToList();

            // Both stamps come from assembly metadata keys; when a key is missing, its value
            // becomes an empty string below.
            var buildDateAttribute = customAttributes.FirstOrDefault(a => a.Key == "BuildDate");
            var buildTimeAttribute = customAttributes.FirstOrDefault(a => a.Key == "BuildTime");

            string buildDate = buildDateAttribute?.Value ?? "";
            string buildTime = buildTimeAttribute?.Value ?? "";


            // Trim drops the joining space when one part is empty: with only a date the suffix
            // becomes " (date)", and with neither it stays empty, so the banner shows just the
            // version.
            string buildInfo = (buildDate + " " + buildTime).Trim();
            if (!String.IsNullOrEmpty(buildInfo)) { buildInfo = " (" + buildInfo + ")"; }
            
            // The GUI command sets these same colours again after the GUI returns.
            Console.BackgroundColor = ConsoleColor.Black;
            Console.ForegroundColor = ConsoleColor.Green;
            _commandParser = new CommandParser(false);   // <------ Here we set quite mode for debugging relevant output
            Logger.Dbg($"Welcome to RetroCore Version {version}{buildInfo}");
            Logger.Dbg("H => HELP");
            Logger.Dbg("");

            bool exitLoop = false;
            // The default script name is the executable's name with .ini, so an executable named
            // ConsoleUI looks for ConsoleUI.ini relative to the working directory.
            string fn = Path.GetFileNameWithoutExtension(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + ".ini";
            bool debugStartUp = false;

            for(int i = 0; i < args.Length; i++) 
            {
                // -f and -s consume the following argument, and i++ skips it; a switch given as
                // the last argument is ignored. -s sets both the startup program passed to
                // emulation and the script file name.
                if(args[i] == "-f" && i+1 < args.Length) { fn = args[i+1]; i++; }
                if (args[i] == "-s" && i + 1 < args.Length) { _startupProg = fn = args[i+1]; i++; }
                
                // -i only prints which script file is looked up.
                if(args[i] == "-i") { debugStartUp = true; }
            }
            if(debugStartUp) { Console.WriteLine( "Looking for ini file " + fn ); }

            // Script commands run before the first prompt; if the script reaches a quit command,
            // exitLoop is already true and the prompt loop never starts.
            if (File.Exists(fn)) {
                exitLoop = parseCommands(File.ReadAllLines(fn));
            }

            Logger.Dbg("Enter command 'GUI' to enter GUI Debugger mode");
            Logger.Dbg("");

            while (!exitLoop)
            {
                // The prompt shows "-" when no machine is loaded, so it reads "#[-] "; otherwise
                // it shows the current address as formatted by Numeric.Num2Str with width 4.
                string ad = "-";
                if (_commandParser.machine != null)
                {
                    ad = Numeric.Num2Str(_commandParser.currentAddress, 4, false).Trim();
                }
                Logger.Dbg("#[" + ad + "] ", Logger.LogLevel.Debug, true);

                // Ctrl+C acts as the normal interrupt only while waiting for a line; outside
                // ReadLine it is delivered as input.
                Console.TreatControlCAsInput = false;
                string? line = Console.ReadLine();
                Console.TreatControlCAsInput = true;

                // The end of standard input ends the program as Q does.
                exitLoop = line == null || parseCommand(line);
            }
        }
        /// <summary>
        /// Finds the first line whose first token is a label (ends in ':') equal to gotoID without
        /// the colon, ignoring case, so "GOTO loop" finds a line starting "Loop:". Returns that
        /// line's index, or -1 if none matches.
        /// </summary>
        private static int findLineAddress(string[] lines, string gotoID)
        {
            for(int line=0;line<lines.Length;line++)
            {
                string[] tok = Parsing.parseStringToArray(lines[line]);
                if(tok.Length > 0 && tok[0].EndsWith(":")) {
                    if ( String.Compare(tok[0].Substring(0, tok[0].Length-1), gotoID, StringComparison.OrdinalIgnoreCase)==0) {
                        return line;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Runs script lines in order and returns true only if a command asked to quit. EOF stops
        /// early, blank lines and labels are skipped, and GOTO moves the line index; other lines go
        /// to parseCommand with isFromIniFile set, which blocks GUI.
        /// </summary>
        private static bool parseCommands(string[] lines)
        {
            bool exitLoop = false;
            bool exitLines = false;

            int line = 0;
            while (!exitLines)
            {
                // Running past the last line ends the script as EOF does.
                string? lineBuffer = line < lines.Length ? lines[line] : null;
                if (lineBuffer == null) {
                    exitLines = true;
                    continue;
                }
                string[] tok = Parsing.parseStringToArray(lineBuffer);
                if(tok.Length <= 0 || tok[0].EndsWith(":")) { line++; continue; }       // <------- Empty lines or labels, just skip

                string command = tok[0].ToUpper();
                switch (command)
                {
                    case "EOF": exitLines = true;  break;

                    case "GOTO":            // <--- Find line with "end" point "GOTO point" is sett in Commands.registeredGOTOPoint
                        {
                            if (tok.Length < 2) { break; }                      // Missing ending point
                            // A GOTO with no label or with an unknown label is ignored, and the
                            // script goes on with the next line.
                            int newLine = findLineAddress(lines, tok[1]);
                            if (newLine < 0) { break; }                         // Could not find ending point
                            // The index lands on the label line itself; continue skips the line++
                            // below, the label is then skipped as a label, and running resumes on
                            // the line after it.
                            line = newLine;                                     // Move line pointer to found label line
                        }
                        continue;

                    default:
                        exitLoop = parseCommand(lineBuffer, true);
                        break;
                }
                line++;
                if (line >= lines.Count())   { return exitLoop; }
                if ( exitLoop) { return exitLoop; }
            }
            return exitLoop;
        }
        /// <summary>
        /// Handles one command line and returns true only for Q, QUIT, EXIT or DIE. Command words
        /// are matched case-insensitively after trimming, and unknown words go to the
        /// CommandParser.
        /// </summary>
        private static bool parseCommand(string input, bool isFromIniFile = false)
        {
            bool exitLoop = false;

            // A blank line still reaches the CommandParser, as an empty command.
            if (String.IsNullOrWhiteSpace(input)) { _commandParser.ParseCommand(""); return exitLoop; }
            input = input.Trim();

            if (input.StartsWith("#")) { return exitLoop; }                      // Outcomment
            if (input.StartsWith("%")) { Logger.Dbg(input); return exitLoop; }  // Mets a message to the standard output, will be inputted before the usual ready prompt

            string[] commands = Parsing.parseStringToArray(input);
            if (commands == null) { return exitLoop; }
            if (commands.Length == 0) { return exitLoop; }

            switch (commands[0].ToUpper())
            {
                case "Q":
                case "QUIT":
                case "EXIT":
                case "DIE":
                    exitLoop = true;
                    break;
                case "FS":       // File browser with GUI
                    {
                        Emulated.UI.Console.FileSelectorGui.FileSelector.OpenFileSelector();
                        // Cancelling the browser leaves the selection empty; a chosen file is only
                        // printed here.
                        if (String.IsNullOrEmpty(Emulated.UI.Console.FileSelectorGui.FileSelector.SelectedFileURL)) { break; }
                        Console.WriteLine("Selected file to attach: " + Emulated.UI.Console.FileSelectorGui.FileSelector.SelectedFileURL);
                    }
                    break;
                case "EMU":     // Do emulation
                    runEmulation();
                    break;
                case "CLS":
                    Console.Clear();
                    break;
                case "CLEAR":
                    // Dropping the machine makes the prompt show "-", makes GUI refuse, and sends
                    // EMU to the machine menu.
                    _commandParser.machine = null;
                    break;
                case "GUI":
                    {
                        // GUI is refused from a script and when no machine exists; afterwards the
                        // screen is cleared and the startup colours are restored.
                        if (isFromIniFile) { Logger.Dbg("Cant start GUI from ini file"); break; }
                        if (_commandParser.machine == null) { Logger.Dbg("You need to initialize a machine first"); break; }

                        Emulated.UI.Console.GUI.ConsoleGUI gui = new Emulated.UI.Console.GUI.ConsoleGUI(_commandParser);
                        gui.RunGui();
                        Console.Clear();
                        Console.BackgroundColor = ConsoleColor.Black;
                        Console.ForegroundColor = ConsoleColor.Green;
                    }
                    break;

                // WGUI is accepted and does nothing, so it never reaches the CommandParser.
                case "WGUI":
                    break;
                default:
                    // RUN is taken here only when it is the whole line (in any case) and the
                    // machine's environment is GUI, where it starts emulation. RUN with arguments,
                    // or with other environments, goes to the CommandParser.
                    if (input.ToUpper() == "RUN" && _commandParser.machine != null && _commandParser.machine.Environment == EmulatedMachines.Machine.MachineEnvironment.GUI)
                    {
                        runEmulation();
                        return exitLoop;
                    }

                    _commandParser.ParseCommand(input);
                    break;

            }
            return exitLoop;
        }
        /// <summary>
        /// Set by the -s switch and passed to every emulation run; empty when the switch is not
        /// given.
        /// </summary>
        private static string _startupProg = ""; 
        /// <summary>
        /// With a machine, emulation starts on it; without one, the machine menu is shown instead
        /// and the chosen machine runs from there.
        /// </summary>
        private static void runEmulation()
        {
            Emulated.UI.Console.Emulation.RetroEmulation e = new Emulated.UI.Console.Emulation.RetroEmulation();
            if (_commandParser.machine == null)
            {
                SelectMachine();
                return;
            }
            e.Execute(_commandParser.machine, _startupProg);
        }
        /// <summary>
        /// Loops on a numbered menu until a valid pick, then runs that machine with the startup
        /// program. The end of input returns without running anything.
        /// </summary>
        private static void SelectMachine()
        {
            bool ok = false;
            int maxNumber = 0;
            Emulated.Machines.RetroMachine selectedMachine = Emulated.Machines.RetroMachine.NEC_8064;
            string? input = "";

            do
            {
                Console.Clear();
                Console.WriteLine($"Select machine..");
                Console.WriteLine($"");

                // Menu numbers are the enum value plus one, and maxNumber ends as the last value
                // listed; e.g. with values 0 to 2 the menu shows 1 to 3 and accepts input 1 to 3.
                foreach (int type in Enum.GetValues(typeof(Emulated.Machines.RetroMachine)))
                {
                    Emulated.Machines.RetroMachine machine = (Emulated.Machines.RetroMachine)type;

                    Console.WriteLine($" {type + 1}  {machine.ToString()}");
                    maxNumber = type;
                }
                Console.WriteLine($"");
                Console.Write($"#");
                input = Console.ReadLine();
                // The end of input leaves the menu with no pick.
                if (input == null) { return; }

                // An empty line redraws the menu: continue goes to the while test, where ok is
                // still false.
                if (String.IsNullOrEmpty(input)) { continue; }
                // Non-numeric input gives -1, so num is -2 and is rejected like any out-of-range
                // number; input "2" gives num 1.
                int num = SafeParse(input) - 1;
                if (num >= 0 && num <= maxNumber)
                {
                    selectedMachine = (Emulated.Machines.RetroMachine)num;
                    ok = true;
                }

            } while (!ok);

            Emulated.UI.Console.Emulation.RetroEmulation e = new Emulated.UI.Console.Emulation.RetroEmulation();
            e.Execute(selectedMachine, _startupProg);
        }
        /// <summary>
        /// Returns -1 for any text int.Parse rejects, including overflow, so callers see one
        /// invalid value.
        /// </summary>
        private static int SafeParse(string value)
        {
            try
            {
                return int.Parse(value);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        // Funtion to read a line from the console
        private static string ReadConsoleLine(CommandParser dbg)
        {
            string command = "";

            while (true)
            {
                // Check if there is input available
                if (Console.KeyAvailable)
                {
                    // Read the key information
                    ConsoleKeyInfo key = Console.ReadKey();

                    // Check if the key pressed is Backspace
                    if (key.Key == ConsoleKey.Backspace)
                    {
                        // Remove the last character from the command
                        if (command.Length > 0)
                        {
                            command = command.Substring(0, command.Length - 1);
                        }
                    }
                    else
                    {
                        char ch = key.KeyChar;
                        if (ch == '\n') { continue; }
                        if (ch == '\r')
                        {
                            // Finalize the input and return it
                            Logger.Dbg("");
                            return command.Trim();
                        }
                        // Append the character to the command
                        command += ch;
                    }
                    if (command.Length > 80) { return command; }
                }
                else
                {
                    // No input available, tick the debugger
                    dbg.TickDebugger();
                }
            }
        }
    }
}
