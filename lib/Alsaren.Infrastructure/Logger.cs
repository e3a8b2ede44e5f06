/*
 * Every WriteLine method funnels into Write. Write drops a message whose level exceeds LogLevel,
 * formats it, and prefixes the time, tag and thread id. It then writes the line under one lock,
 * either to stderr or to the configured file. LogLevel and the file name are read through
 * ResourceManager when the class is first used. LogLevel can be changed afterwards, but the file
 * name cannot. The If variants test their condition before doing any work.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Alsaren.Infrastructure.Times;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// Writes log lines to stderr, or appended to the file named by [DebugLog] LogFile. The level
    /// comes from [DebugLog] LogLevel; ForceWriteLine writes whatever the level.
    /// </summary>
    public static class Logger
    {
        private static readonly object _sync = new object();
        private static readonly string _logFile;

        static Logger()
        {
            // Warning is used when the setting is absent or names no level. The text is parsed
            // ignoring case, so "verbose" works as well as "Verbose".
            LogLevel = ResourceManager.GetValue("DebugLog", "LogLevel", LogLevelEnum.Warning);
            // An empty or absent LogFile sends every line to stderr.
            _logFile = ResourceManager.GetValue("DebugLog", "LogFile", string.Empty);
        }

        /// <summary>
        /// Settable at run time; Write compares each message's level against it on every call.
        /// </summary>
        public static LogLevelEnum LogLevel { get; set; }

        /// <summary>
        /// Runs from the first use of the logger; callers use it to rate-limit repeated errors.
        /// </summary>
        public static CpuClock ErrorMonitorClock { get; } = new CpuClock();

        public static void WriteLineError(string format, params object[] args)
        {
            Write(LogLevelEnum.Error, "Error", format, args);
        }

        public static void WriteLineErrorIf(bool condition, string format, params object[] args)
        {
            if (condition) Write(LogLevelEnum.Error, "Error", format, args);
        }

        public static void WriteLineWarning(string format, params object[] args)
        {
            Write(LogLevelEnum.Warning, "Warning", format, args);
        }

        public static void WriteLineWarningIf(bool condition, string format, params object[] args)
        {
            if (condition) Write(LogLevelEnum.Warning, "Warning", format, args);
        }

        public static void WriteLineInfo(string format, params object[] args)
        {
            Write(LogLevelEnum.Info, "Info", format, args);
        }

        public static void WriteLineInfoIf(bool condition, string format, params object[] args)
        {
            if (condition) Write(LogLevelEnum.Info, "Info", format, args);
        }

        public static void WriteLineDebug(string format, params object[] args)
        {
            Write(LogLevelEnum.Debug, "Debug", format, args);
        }

        public static void WriteLineVerbose(string format, params object[] args)
        {
            Write(LogLevelEnum.Verbose, "Verbose", format, args);
        }

        public static void WriteLineVerboseIf(bool condition, string format, params object[] args)
        {
            if (condition) Write(LogLevelEnum.Verbose, "Verbose", format, args);
        }

        /// <summary>
        /// Level None is never above any LogLevel, so these lines are written even when LogLevel
        /// itself is None.
        /// </summary>
        public static void ForceWriteLine(string format, params object[] args)
        {
            Write(LogLevelEnum.None, "Force", format, args);
        }

        public static void ForceWriteLineIf(bool condition, string format, params object[] args)
        {
            if (condition) Write(LogLevelEnum.None, "Force", format, args);
        }

        private static void Write(LogLevelEnum level, string tag, string format, object[] args)
        {
            // The order of the enum decides. With LogLevel Info, Debug and Verbose messages return
            // here, while Error, Warning and Info messages pass.
            if (level > LogLevel)
            {
                return;
            }

            // A message without arguments is written as is: it may be an interpolated string
            // that holds braces.
            string message = format ?? string.Empty;
            if (args != null && args.Length > 0)
            {
                try
                {
                    message = string.Format(CultureInfo.InvariantCulture, message, args);
                }
                catch (FormatException)
                {
                    // A format that does not match its arguments, such as "{1}" with one argument,
                    // keeps the raw format and appends the arguments comma-separated instead of
                    // throwing.
                    message = message + " | " + string.Join(", ", args);
                }
            }

            // The line is the local time to milliseconds, then the tag and managed thread id in
            // brackets, then the message, as in "[Warning] [12] text" after the time.
            string line = string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} [{1}] [{2}] {3}",
                DateTime.Now, tag, Thread.CurrentThread.ManagedThreadId, message);
            // The lock keeps each line whole when several threads log at once, whether to the file
            // or to the stream.
            lock (_sync)
            {
                try
                {
                    if (string.IsNullOrEmpty(_logFile))
                    {
                        Console.Error.WriteLine(line);
                    }
                    else
                    {
                        // The file is opened, appended to and closed again for every single line.
                        File.AppendAllText(_logFile, line + Environment.NewLine);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // Logging never breaks the caller.
                }
            }
        }
    }
}
