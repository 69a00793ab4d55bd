/*
 * Logging contract taking a context, a message and a severity ordered from Critical to Trace; the
 * optional flags can force output to standard out.
 */
using System;

namespace MFCSAccess.Base
{
    [Flags]
    public enum LogOptions
    {
        None  = 0,
        ForceToStdOut = 1
    }

    public enum LogLevel
    {
        Critical,
        Error,
        Warning,
        Information,
        Debug,
        Trace
    }

    public interface ILogger
    {
        void LogMessage(string context, string message, LogLevel logLevel, LogOptions logOptions);
        void LogMessage(string context, string message, LogLevel logLevel);
    }
}
