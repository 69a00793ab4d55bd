using System;
using System.Diagnostics;
using System.IO;
using MFCSAccess.Adapter;

// The tests share the configuration folder, the logger's environment variable and the console.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MFCSAccess.Tests
{
    /// <summary>
    /// An MFCS database folder of SQLite files made from stubs/mfcs.sql, read through the
    /// stand-in Access driver, and a saved configuration of its own that points at it.
    /// </summary>
    internal sealed class MfcsDatabase : IDisposable
    {
        public static readonly DateTime T0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly string root = Path.Combine(Path.GetTempPath(), "mfcs-" + Guid.NewGuid().ToString("N"));

        public MfcsDatabase()
        {
            Directory.CreateDirectory(root);
            // Name's initializer has already run here, so the configuration is saved under this
            // instance's unique name.
            Configuration = new Configuration(Name) { DatabasePath = Folder };
            Configuration.Save();
        }

        public string Name { get; } = "Test" + Guid.NewGuid().ToString("N");
        public string Folder => Path.Combine(root, "db");
        public Configuration Configuration { get; }
        public string LogFile => Configuration.GetLogFilePath(Name);

        // seconds after T0, as MFCS stores times
        public static long Unix(long seconds) => 1767225600 + seconds;

        // The adapter joins Windows paths: on Linux, "db\MFCSCONF.mdb" is one file name.
        public string PathOf(string file) => Folder + @"\" + file;

        public void Sql(string file, string sql)
        {
            string path = PathOf(file);
            if (!File.Exists(path))
            {
                // Only a new file gets the schema first; later calls on the same file run just
                // their own SQL against the existing tables.
                sql = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mfcs.sql")) + sql;
            }
            var start = new ProcessStartInfo("sqlite3", "\"" + path + "\"") { RedirectStandardInput = true };
            using (Process sqlite = Process.Start(start))
            {
                sqlite.StandardInput.Write(sql);
                // Closing standard input ends sqlite3's input so it exits; otherwise WaitForExit
                // would not return.
                sqlite.StandardInput.Close();
                sqlite.WaitForExit();
            }
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
            // The log files lie outside root, so each is deleted on its own; File.Delete does
            // nothing for a missing file.
            File.Delete(LogFile);
            File.Delete(LogFile + ".bak");
            File.Delete(Path.ChangeExtension(LogFile, ".xml"));
        }
    }
}
