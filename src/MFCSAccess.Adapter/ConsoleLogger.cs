/*
 * Writes log entries to standard output, filtered by the configured level. An entry is written
 * when ForceToStdOut is set, when there is no configuration, or when its level compares less than
 * or equal to the configured level. Every exception is swallowed, so logging never fails the
 * caller.
 */
using MFCSAccess.Base;
using System;

namespace MFCSAccess.Adapter
{
    public class ConsoleLogger : ILogger
    {
        public ConsoleLogger(Configuration configuration)
        {
            this.configuration = configuration;
        }

        public void LogMessage(string context, string message, LogLevel logLevel, LogOptions logOptions)
        {
            try
            {
                if ((logOptions & LogOptions.ForceToStdOut) == LogOptions.ForceToStdOut ||
                    this.configuration == null || logLevel <= this.configuration.LogLevel)
                {
                    WriteLogMessage(context, message, logLevel);
                }
            }
            catch (Exception) { /* ignore */ }
        }

        public void LogMessage(string context, string message, LogLevel logLevel)
        {
            LogMessage(context, message, logLevel, LogOptions.None);
        }

        private static void WriteLogMessage(string context, string message, LogLevel logLevel)
        {
            try
            {
                const string newLine = "\n";
                // Each entry has a header line with an ISO 8601 timestamp, thread id, level and
                // context, then the message, then a dashed separator line.
                Console.WriteLine($"[{System.DateTimeOffset.Now:O}] [TID:{System.Threading.Thread.CurrentThread.ManagedThreadId}] [{logLevel}] [{context}]" +
                    $"{newLine}{message.Replace("\n", newLine)}{newLine}------------------------------");
            }
            catch (Exception) { /* ignore */ }
        }

        private Configuration configuration;
    }
}
