using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using miriDor.Settings;

namespace miriDor.Utilities.Logging
{
    /// <summary>
    /// Central log of the add-in. Every message that passes the configured log level
    /// (Properties.Settings.logLevel, compared by order) is appended to the log file in the
    /// add-in's log folder and handed to every registered secondary logger (e.g. the Chromium
    /// console or the remote logger).
    /// </summary>
    internal static class Logger
    {
        private const string LogFileName = "velveto.log";

        private static readonly object fileLock = new object();
        private static readonly object loggerLock = new object();
        private static List<ISecondaryLogger> secondaryLoggers = new List<ISecondaryLogger>();

        /// <summary>
        /// Set while a secondary logger runs on this thread, so a logger that logs itself (e.g. a
        /// failed remote call) does not loop back into the secondary loggers.
        /// </summary>
        [ThreadStatic]
        private static bool inSecondaryLogger;

        /// <summary>
        /// The log folder next to the add-in, the same folder the Chromium log and the support
        /// archive use.
        /// </summary>
        public static string LogFolder { get { return Path.Combine(Constants.AppDataFolder, "log"); } }

        public static string LogFile { get { return Path.Combine(LogFolder, LogFileName); } }

        public static void RegisterSecondaryLogger(ISecondaryLogger logger)
        {
            lock (loggerLock)
            {
                if (logger != null && !secondaryLoggers.Contains(logger))
                {
                    // Copy on write, so running log calls keep iterating their own list.
                    var list = new List<ISecondaryLogger>(secondaryLoggers);
                    list.Add(logger);
                    secondaryLoggers = list;
                }
            }
        }

        public static void UnregisterSecondaryLogger(ISecondaryLogger logger)
        {
            lock (loggerLock)
            {
                var list = new List<ISecondaryLogger>(secondaryLoggers);
                list.Remove(logger);
                secondaryLoggers = list;
            }
        }

        /// <summary>
        /// Logs a message.
        /// </summary>
        /// <param name="message">Text to log</param>
        /// <param name="level">Audience of the message; messages below the configured level are dropped</param>
        /// <param name="logStackTrace">Appends the current stack trace, used for states that should not happen</param>
        /// <param name="severity">Severity of the message</param>
        /// <param name="appNamespace">App the message belongs to</param>
        public static void Log(string message, LogLevel level = LogLevel.developer, bool logStackTrace = false,
            Severity severity = Severity.info, string appNamespace = "velveto")
        {
            if (!IsLogged(level))
                return;

            if (logStackTrace)
            {
                message += Environment.NewLine + "Stack trace: " + Environment.StackTrace;
            }

            WriteToFile(message, level, severity, appNamespace);
            ToSecondaryLoggers(logger => logger.Log(message, severity, level, appNamespace));
        }

        /// <summary>
        /// Logs a message together with the exception (type, message and stack trace).
        /// </summary>
        public static void LogWithException(string message, Exception ex, LogLevel level = LogLevel.enduser,
            Severity severity = Severity.error, string appNamespace = "velveto")
        {
            if (!IsLogged(level))
                return;

            WriteToFile(message + Environment.NewLine + "Exception occurred: " + ex, level, severity, appNamespace);
            ToSecondaryLoggers(logger => logger.LogException(message, ex, severity, level, appNamespace));
        }

        /// <summary>
        /// Logs an exception raised by an app (e.g. inside an API call of the app), so it is
        /// filed under the app's namespace.
        /// </summary>
        public static void LogAppException(string message, Exception ex, string appNamespace)
        {
            LogWithException(message, ex, LogLevel.enduser, Severity.error, appNamespace ?? "velveto");
        }

        private static void ToSecondaryLoggers(Action<ISecondaryLogger> log)
        {
            if (inSecondaryLogger)
                return;

            inSecondaryLogger = true;
            try
            {
                foreach (ISecondaryLogger logger in secondaryLoggers)
                {
                    try
                    {
                        log(logger);
                    }
                    catch { }
                }
            }
            finally
            {
                inSecondaryLogger = false;
            }
        }

        private static bool IsLogged(LogLevel level)
        {
            int configuredLevel;
            try
            {
                configuredLevel = Properties.Settings.Default.logLevel;
            }
            catch
            {
                configuredLevel = (int)LogLevel.enduser;
            }
            return (int)level >= configuredLevel;
        }

        private static void WriteToFile(string message, LogLevel level, Severity severity, string appNamespace)
        {
            StringBuilder line = new StringBuilder();
            line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            line.Append(" [").Append(severity).Append("]");
            line.Append(" [").Append(level).Append("]");
            line.Append(" [").Append(appNamespace).Append("]");
            line.Append(" [").Append(System.Threading.Thread.CurrentThread.ManagedThreadId).Append("] ");
            line.Append(message);

            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(LogFolder);
                    File.AppendAllText(LogFile, line.ToString() + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // Logging must never break the caller; a locked or read-only log file loses the line.
            }
        }
    }
}
