/*
 * Static two-channel logger for the virtual machine: Log and LogC use Level and Destination, while
 * Dbg and DbgC use DbgLevel and DbgDestination. Each call drops a message below its channel's
 * threshold, then writes it to the console, to System.Diagnostics.Trace, to event subscribers as a
 * CoreLogMessage, to an append-only file or, on the main channel, to NATS. All settings live in
 * static properties shared by the whole process, so the Set and Enable methods change behaviour
 * for every caller. Dbg output is also copied to the file when the main destination is File.
 */
using System;

namespace Emulated.Lib
{
    //Logger for the virtual machine

    public static class Logger
    {
        /// <summary>
        /// One log entry as handed to event subscribers; its timestamp is taken when it is built.
        /// </summary>
        public class CoreLogMessage
        {
            public string LogMessage { get; set; }


            public LogLevel LogLevel { get; set; }
            public UInt32 Address { get; set; }
            public DateTime LogTimeStamp { get; set; }
            public bool Handled { get; set; }
            public bool noLineEnding { get; internal set; }

            public CoreLogMessage(string message, LogLevel level = LogLevel.Debug, uint address = 0)
            {
                LogMessage = message;
                LogLevel = level;
                Address = address;
                LogTimeStamp = DateTime.Now;
            }
            public override string ToString()
            {
                // Address 0 means none, so it is left out; otherwise it is shown with Num2Str in
                // the current mode, such as @0x1234 in Hex.
                if (Address != 0)
                {
                    return $"{LogMessage}  - {LogLevel}  @{Numeric.Num2Str(Address, 4, false)}   #{LogTimeStamp.ToLongTimeString()}";
                }
                else
                {
                    return $"{LogMessage}  - {LogLevel}  #{LogTimeStamp.ToLongTimeString()}";

                }
            }
        };
        /// <summary>
        /// Aliases share values; IsLogEnabled relies on Disabled being the lowest.
        /// </summary>
        public enum LogDestination { Disabled, Console, Trace, Event, File, Nats,
            DESTNONE = Disabled, NONE = Disabled, DESTCONSOLE = Console, Continuous = Console, GUI = Event, DESTFILE = File, LOGFILE = File }

        /// <summary>
        /// By default the main channel is off and the debug channel prints Information and above to
        /// the console.
        /// </summary>
        internal static LogDestination Destination { get; set; } = LogDestination.Disabled;
        internal static LogDestination DbgDestination { get; set; } = LogDestination.Console;


        /// <summary>
        /// Order matters: a message is kept only if its level is at or above the threshold, so
        /// Opcodes is the most verbose level. Each level is one bit, so levels OR-ed together
        /// give the most verbose of them as the threshold (see Threshold).
        /// </summary>
        public enum LogLevel
        {
            Opcodes = 1,
            CPU = 2,
            Device = 4,
            Machine = 8,
            Trace = 16,
            Debug = 32,
            Information = 64,
            Warning = 128,
            Error = 256,
            Fatal = 512,
            Verbose = Opcodes, FINEST = Opcodes, Debug3 = Opcodes, CodeLog = Opcodes, FileLog = Opcodes,
            UniBus = Device, UniBus_CPUMEM = Device, Running = Machine, MONITOR_CALL = Machine,
            TRACE = Trace, DETAIL = Trace, debug = Debug, DEBUG = Debug, Dbg = Debug, Debugger = Debug, REFACTOR = Debug,
            Info = Information, INFO = Information, LOGINFO = Information, Normal = Information, normal = Information, Ok = Information,
            WARNING = Warning, WARN = Warning, ERROR = Error, error = Error, LOGERROR = Error,
            fatal = Fatal, Critical = Fatal, always = Fatal, LOGALWAYS = Fatal, RELEASE = Fatal, NONE = Fatal
        }

        /// <summary>
        /// The most verbose level in a set of OR-ed levels (its lowest bit).
        /// </summary>
        static LogLevel Threshold(LogLevel lvl) => (LogLevel)((int)lvl & -(int)lvl);

        internal static LogLevel Level { get; set; } = LogLevel.Debug;
        internal static LogLevel DbgLevel { get; set; } = LogLevel.Information;

        static string logFilName = null;
        static System.IO.FileStream logFile = null;

        public delegate void LogMessage(CoreLogMessage message);

        public static event LogMessage OnLogDebugMessage;

        public static event LogMessage OnLogDebugger;

        public static void SetDebuggerDestination(LogDestination dst)
        {
            DbgDestination = dst;
        }
        public static LogDestination GetDebuggerDestination()
        {
            return DbgDestination;
        }

        public static void SetDestination(LogDestination dst)
        {
            Destination = dst;
        }
        public static LogDestination GetDestination()
        {
            return Destination;
        }



        public static void SetDebuggerLevel(LogLevel lvl)
        {
            DbgLevel = lvl;
        }
        public static void SetLogLevel(LogLevel lvl)
        {
            Level = lvl;
        }

        public static LogLevel GetLogLevel()
        {
            return Level;
        }
    
        public static void EnableLogger(LogLevel lvl = LogLevel.Warning, LogDestination dst = LogDestination.Trace)
        {
            Level = lvl;
            Destination = dst;
        }
        public static void EnableDebugLogger(LogLevel lvl = LogLevel.Debug, LogDestination dst = LogDestination.Console)
        {
            DbgLevel = lvl;
            DbgDestination = dst;

        }

        public static void LogC( string message,  Logger.LogLevel level = LogLevel.Debug)
        {
            Log(message, level, 0, true);
        }


        public static void Log(string message, Logger.LogLevel level = LogLevel.Debug, uint address = 0, bool noLineEnding = false)
        {

            // With Level set to Device | Warning (4 | 128 = 132), the threshold is 132 & -132 = 4,
            // so Device and every more severe level pass.
            if (level < Threshold(Level))
                    return;
            
            switch (Destination)
            {
                // Disabled returns here, after the level test, so nothing is built or written.
                case Logger.LogDestination.Disabled:
                    return;
                case Logger.LogDestination.Console:
                    if (noLineEnding)
                    { Console.Write(message); }
                    else
                    { Console.WriteLine(message); }

                    break;

                case Logger.LogDestination.Trace:
                    if (noLineEnding)
                    { System.Diagnostics.Trace.Write(message); }
                    else
                    { System.Diagnostics.Trace.WriteLine(message); }
                    break;

                case Logger.LogDestination.Event:
                    // The message object is built only when someone is subscribed, and handlers
                    // run on the calling thread before Log returns.
                    if (OnLogDebugMessage != null)
                    {
                        CoreLogMessage m = new CoreLogMessage(message, level, address);
                        m.noLineEnding = noLineEnding;
                        OnLogDebugMessage.Invoke(m);
                    }
                    break;

                case Logger.LogDestination.File:
                    // File lines read "level; message" and always end a line, whatever
                    // noLineEnding says.
                    FileLog($"{level}; {message}");
                    break;
                case Logger.LogDestination.Nats:
                    // The client is created on first use and kept; Send connects on demand and
                    // reports failure by returning false, which is ignored here.
                    if (natsClient == null)
                    {
                        natsClient = new NatsClient();
                    }

                    natsClient.Send("LOG", $"{level}; {message}");
                    break;
            }

            
        } //Log()
        static NatsClient natsClient;

        /// <summary>
        /// The path, a trace subfolder of the user's local application data folder, is worked out
        /// once, and the stream is opened once in Append mode and kept open, so later runs add to
        /// the same file.
        /// </summary>
        static void FileLog(string message)
        {
            if (logFilName == null)
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                path = System.IO.Path.Combine(path, "trace");
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                logFilName = System.IO.Path.Combine(path, "file-trace.txt");
            }

            if (logFile == null)
            {
                logFile = new System.IO.FileStream(logFilName, System.IO.FileMode.Append);
            }

            var bytes = System.Text.Encoding.UTF8.GetBytes(message + "\r\n");
            logFile.Write(bytes);
            // Flushing after each line hands it to the operating system before the call returns.
            logFile.Flush();

        }

        /// <summary>
        /// Both DbgC overloads send at Information without a line ending, so they show only while
        /// the threshold of DbgLevel is Information or lower.
        /// </summary>
        public static void DbgC(char c)
        {

            Dbg($"{c}", LogLevel.Information, true);

        }

        public static void DbgC(string message)
        {

            Dbg(message, Logger.LogLevel.Information, true);

        }
        public static void Dbg(string message = "", Logger.LogLevel lvl = LogLevel.Information, bool noLineEnding = false)
        {
            // Filtered by DbgLevel alone; the main channel's Level plays no part, even for the
            // file copy below.
            if (lvl < Threshold(DbgLevel))
                return;

            // Only Console, Trace and Event produce output on this channel; other destinations
            // leave the switch with no output.
            switch (DbgDestination)
            {
                case Logger.LogDestination.Console:
                    if (noLineEnding)
                    { Console.Write(message); }
                    else
                    { Console.WriteLine(message); }

                    break;

                case Logger.LogDestination.Trace:
                    if (noLineEnding)
                    { System.Diagnostics.Trace.Write(message); }
                    else
                    { System.Diagnostics.Trace.WriteLine(message); }
                    break;

                case Logger.LogDestination.Event:
                    if (OnLogDebugger != null)
                    {
                        CoreLogMessage m = new CoreLogMessage(message, lvl);
                        m.noLineEnding = noLineEnding;
                        OnLogDebugger.Invoke(m);
                    }
                    break;
            }
            // The copy follows the main channel's destination and is tagged Console in place of a
            // level.
            if (Destination == LogDestination.File)
            {
                FileLog($"Console; {message}");
            }
        }

        /// <summary>
        /// Applies the same two tests as Log, so callers can skip building a message; it answers
        /// true for Event even with no subscriber.
        /// </summary>
        public static bool IsLogEnabled(Logger.LogLevel level)
        {

            if (Destination < Logger.LogDestination.Console)
                return false;

            if (level < Threshold(Logger.Level))
                return false;

            return true;


        }

    } //CLASS Logger
} //namespace Emulated.Lib
