using System;
namespace miriDor.Utilities.Logging
{
    /// <summary>
    /// Namespace defaults to "velveto" when none is given.
    /// </summary>
    internal interface ISecondaryLogger
    {
        /// <summary>
        /// Takes the message and the exception together with both severity and level.
        /// </summary>
        void LogException(string message, Exception ex, Severity severity, LogLevel level, string appNamespace = "velveto");

        void Log(string message, Severity severity, LogLevel level, string appNamespace = "velveto");
    }
}
