/*
 * Appends log entries to a text file named after the configuration. It uses the same level filter
 * as ConsoleLogger and rotates the file by size, keeping one backup. Each call opens the file,
 * appends to it and closes it again, and every exception is swallowed, so logging cannot fail the
 * caller.
 */
using MFCSAccess.Base;
using System;
using System.IO;
using System.Text;

namespace MFCSAccess.Adapter
{
    public class FileLogger : ILogger
    {
        public FileLogger(Configuration configuration)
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
                    // Without a configuration the name is empty, which gives MFCSAccessSimApi.log.
                    // A configuration's name is never empty, so the default one gives
                    // MFCSAccessSimApiDefault.log.
                    string logFilePath = Configuration.GetLogFilePath(this.configuration != null ? this.configuration.Name : "");

                    // Size is in MB
                    UInt64 maxSizeBytes =
                        this.configuration == null ?
                        (UInt64)10 * 1048576 :
                        this.configuration.LogMaxSize * 1048576;

                    // For example, LogMaxSize 10 gives 10485760 bytes. A file larger than that is
                    // renamed to .log.bak, replacing any older backup, and the entry then goes to
                    // a new file.
                    try
                    {
                        FileInfo fi = new FileInfo(logFilePath);
                        // A limit of 0 turns rotation off. FileInfo.Length throws
                        // FileNotFoundException when the file does not exist yet, and the handler
                        // below catches it.
                        if (maxSizeBytes > 0 && (UInt64)fi.Length > maxSizeBytes)
                        {
                            string logFilePathBackup = logFilePath + ".bak";
                            File.Delete(logFilePathBackup);
                            File.Move(logFilePath, logFilePathBackup);
                        }
                    }
                    catch (FileNotFoundException) { /* ignore */ }

                    WriteLogMessage(logFilePath, context, message, logLevel);
                }
            }
            catch (Exception) { /* ignore */ }
        }

        public void LogMessage(string context, string message, LogLevel logLevel)
        {
            LogMessage(context, message, logLevel, LogOptions.None);
        }

        private static void WriteLogMessage(string logFilePath, string context, string message, LogLevel logLevel)
        {
            try
            {
                using (var stream = new System.IO.FileStream(logFilePath,
                        System.IO.FileMode.Append))
                using (var writer = new System.IO.StreamWriter(stream, new UTF8Encoding()))
                {
                    // Line breaks in the message are converted to the writer's NewLine, so each
                    // entry uses the same line endings throughout.
                    writer.WriteLine($"[{System.DateTimeOffset.Now:O}] [TID:{System.Threading.Thread.CurrentThread.ManagedThreadId}] [{logLevel}] [{context}]" +
                        $"{writer.NewLine}{message.Replace("\n", writer.NewLine)}{writer.NewLine}------------------------------");
                }
            }
            catch (Exception) { /* ignore */ }
        }

        private Configuration configuration;
    }
}
