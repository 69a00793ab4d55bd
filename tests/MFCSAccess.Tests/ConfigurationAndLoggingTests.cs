/*
 * Each test gets its own database folder and saved configuration from MfcsDatabase. The tests
 * drive the adapter's public types, or reach the internal encryption class through reflection, and
 * then check files and console output. They cover a configuration round trip through its saved
 * XML, level filtering and size rotation in the file logger, and a Connection that writes to the
 * console when the logger environment variable asks for it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MFCSAccess.Adapter;
using MFCSAccess.Base;
using Xunit;

namespace MFCSAccess.Tests
{
    public class ConfigurationAndLoggingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test owns this folder; Dispose
        /// deletes the folder along with the log, the backup log and the saved configuration.
        /// </summary>
        private readonly MfcsDatabase db = new MfcsDatabase();

        public void Dispose() => db.Dispose();

        [Fact]
        public void Configuration_SavesToTheSimApiFolderAndLoadsBack()
        {
            db.Configuration.LogLevel = LogLevel.Trace;
            db.Configuration.LogMaxSize = 3;
            db.Configuration.Save();

            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Cynevel", "SimApi", "MFCSAccessSimApi" + db.Name + ".xml");
            // The saved file must not hold the name, yet Load restores it, so the name is carried
            // only by the file name.
            Assert.DoesNotContain(db.Name, File.ReadAllText(file));

            Configuration loaded = Configuration.Load(db.Name);
            Assert.Equal(db.Configuration.ToString(), loaded.ToString());
            Assert.Equal($"Name: {db.Name}\nDatabaseFolder: {db.Folder}\nDriver: Microsoft Access Driver (*.mdb, *.accdb)\n"
                + "LogLevel: Trace\nLogMaxSize: 3", loaded.ToString());

            // A missing file makes Load return null, while LoadOrCreate builds a new configuration
            // with that name and no database path; a null or empty name becomes "Default".
            Assert.Null(Configuration.Load(db.Name + "Missing"));
            Assert.Equal(db.Name + "Missing", Configuration.LoadOrCreate(db.Name + "Missing").Name);
            Assert.Null(Configuration.LoadOrCreate(db.Name + "Missing").DatabasePath);
            Assert.Equal("Default", new Configuration(null).Name);
            Assert.Equal("Default", Configuration.LoadOrCreate("").Name);
        }

        [Fact]
        public void SimplerAES_EncryptsWithTheKeyBesideTheConfigurationAndStillReadsTheFormerZeroKeyForm()
        {
            // The class is internal, so it is looked up by name in the adapter assembly and
            // created with non-public constructors allowed.
            Type type = typeof(Connection).Assembly.GetType("MFCSAccess.Adapter.SimplerAES");
            object aes = Activator.CreateInstance(type, true);
            Func<string, string, string> call = (method, text) => (string)type.GetMethod(method, new[] { typeof(string) }).Invoke(aes, new object[] { text });
            string former;
            // The former form is the same UTF-8 text encrypted with default AES settings and a
            // zero-filled key and IV, then Base64 encoded.
            using (var zero = Aes.Create())
            {
                byte[] plain = Encoding.UTF8.GetBytes("Pwd ä");
                former = Convert.ToBase64String(zero.CreateEncryptor(new byte[32], new byte[16]).TransformFinalBlock(plain, 0, plain.Length));
            }

            string encrypted = call("Encrypt", "Pwd ä");
            Assert.NotEqual(former, encrypted);
            // Two encryptions of the same text must differ, so Encrypt puts something new into
            // every output, yet Decrypt must read both that output and the former form.
            Assert.NotEqual(encrypted, call("Encrypt", "Pwd ä"));
            Assert.Equal("Pwd ä", call("Decrypt", encrypted));
            Assert.Equal("Pwd ä", call("Decrypt", former));
        }

        [Fact]
        public void FileLogger_KeepsTheConfiguredLevelUnlessForcedAndRotatesPastMaxSize()
        {
            db.Configuration.LogLevel = LogLevel.Debug;
            var logger = new FileLogger(db.Configuration);
            logger.LogMessage("Test", "trace", LogLevel.Trace);
            logger.LogMessage("Test", "debug", LogLevel.Debug);
            logger.LogMessage("Test", "forced", LogLevel.Trace, LogOptions.ForceToStdOut);
            // Leaving out header lines starting with "[" and the dash separators keeps only the
            // messages: the Trace entry is below the Debug level, but ForceToStdOut lets the
            // forced Trace entry through.
            Assert.Equal(new[] { "debug", "forced" }, File.ReadAllLines(db.LogFile).Where(line => !line.StartsWith("[") && !line.StartsWith("---")));

            // 1048577 bytes is one byte over 1 MiB; with LogMaxSize 0 even this size causes no
            // rotation, but with 1 the old file, ending in "unlimited" and its separator, moves to
            // .bak before "rotated" starts a new file.
            File.WriteAllText(db.LogFile, new string('x', 1048577));
            db.Configuration.LogMaxSize = 0;
            logger.LogMessage("Test", "unlimited", LogLevel.Error);
            Assert.False(File.Exists(db.LogFile + ".bak"));

            db.Configuration.LogMaxSize = 1;
            logger.LogMessage("Test", "rotated", LogLevel.Error);
            Assert.EndsWith("unlimited" + Environment.NewLine + "------------------------------" + Environment.NewLine,
                File.ReadAllText(db.LogFile + ".bak"));
            Assert.Contains("rotated", File.ReadAllText(db.LogFile));
            Assert.DoesNotContain("unlimited", File.ReadAllText(db.LogFile));
        }

        [Fact]
        public void Connection_LogsToTheConsoleWhenAskedAndHandsTheHostsMessagesOn()
        {
            db.Sql("MFCSCONF.mdb", "");
            db.Sql("MFCSBDIR.mdb", "");
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // The variable must be set before the Connection is built; finally restores it and the
            // console because the other tests share both.
            Environment.SetEnvironmentVariable("UM3_SIMAPI_LOGGER_TARGET", "Console");
            Console.SetOut(output);
            try
            {
                using (var connection = new Connection(db.Name))
                {
                    connection.LogMessage("Host", "from the host", LogLevel.Warning);
                }
            }
            finally
            {
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("UM3_SIMAPI_LOGGER_TARGET", null);
            }

            // Console entries split header and message with "\n", and with the console target no
            // log file is written.
            Assert.Contains("] [Warning] [Host]\nfrom the host\n", output.ToString());
            Assert.Contains("] [Information] [Connection.Connection]\nConnection established\n", output.ToString());
            Assert.False(File.Exists(db.LogFile));
        }
    }
}
