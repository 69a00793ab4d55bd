/*
 * Opens an ODBC connection to the MFCS configuration database described by a named Configuration
 * and builds one ProcessUnitNode for each fermenter row. It then serves read and write requests by
 * routing tags to their tag IO objects. The constructor loads the configuration and creates the
 * logger before anything else, so every later failure can be logged before it is rethrown. Each
 * read or write method groups the requested tags with GetTagIOs and hands each group, with the
 * tags' original positions, to its ITagIO, which fills or consumes the shared data array. Dispose
 * closes the database connection once.
 */
using MFCSAccess.Base;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;

namespace MFCSAccess.Adapter
{
    /** 
     *  Represents the MFCS database instance.
     *  Responsible for creating and adding nodes to itself as well as reading data from tags.
     */
    public class Connection : IConnection, IDisposable, ILogger
    {
        public Connection(string configurationName)
        {
            Configuration = Configuration.LoadOrCreate(configurationName);
            // The logger takes its level, size limit and file name from the loaded configuration,
            // so it must be created right after loading and before the try block.
            logger = CreateLogger(Configuration);

            string databaseFolderPath = Configuration.DatabasePath;
            string configurationDbPath = databaseFolderPath + @"\MFCSCONF.mdb";
            string systemDbPath = databaseFolderPath + @"\MFCSwin.mdw";
            string userName = Configuration.UserName;
            string password = Configuration.Password;
            string driver = Configuration.Driver;
            // ODBC requires the driver name in braces because it contains spaces. DBQ points at
            // the configuration database and SystemDB at the workgroup file in the same folder.
            string connectionString = "Driver={" + driver + "};DBQ=" + configurationDbPath + ";SystemDB=" + systemDbPath
                + ";Uid=" + userName + ";Pwd=" + password;

            logger.LogMessage("Connection.Connection", string.Format("Configuration loaded\n{0}",
                Configuration), LogLevel.Information);
            try
            {
                var connectionStopwatch = Stopwatch.StartNew();
                logger.LogMessage("Connection.Connection", $"Connecting to '{configurationDbPath}'", LogLevel.Debug);
                DbConnection = new OdbcConnection(connectionString);
                // An OdbcException from opening is caught below, logged as Critical with output
                // forced, and rethrown, so no Connection is returned.
                DbConnection.Open();
                logger.LogMessage("Connection.Connection", "Connection established", LogLevel.Information);

                using (OdbcCommand command = DbConnection.CreateCommand())
                {
                    // Only fermenter ids from 1 to 64 become nodes, and FermTag becomes the tag
                    // prefix of each node.
                    command.CommandText = "SELECT FermTag, FermId FROM Fermenter WHERE FermId <= 64 AND FermId > 0";
                    using (OdbcDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A failure for one row is logged as a warning and skipped, so the
                            // remaining fermenters still get nodes.
                            try
                            {
                                string tagPrefix = reader.GetString(0);
                                int fermId = reader.GetInt32(1);
                                logger.LogMessage("Connection.Connection", $"Creating process unit node '{tagPrefix}'", LogLevel.Debug);
                                var node = new ProcessUnitNode(this, tagPrefix, fermId, logger);
                                AddNode(node);
                            }
                            catch (Exception e)
                            {
                                string tagPrefix = reader.GetString(0);
                                logger.LogMessage("Connection.Connection", $"Creation of process unit node '{tagPrefix}' failed\n" +
                                    Utils.ExpandInnerExceptions(e), LogLevel.Warning);
                            }
                        }
                    }
                }

                string mdbdirPath = databaseFolderPath + @"\MFCSBDIR.mdb";
                // The exception message is the missing path, which the FileNotFoundException
                // handler below prints.
                if (!File.Exists(mdbdirPath))
                {
                    throw new FileNotFoundException(mdbdirPath);
                }

                connectionStopwatch.Stop();
                logger.LogMessage("Connection.Connection", $"Initialization complete, elapsed time {ElapsedTimeHelper.TicksToMilliseconds(connectionStopwatch.ElapsedTicks)} ms", LogLevel.Information);
            }
            catch (OdbcException e)
            {
                logger.LogMessage("Connection.Connection", $"Connection to '{configurationDbPath}' failed\n" + Utils.ExpandInnerExceptions(e), LogLevel.Critical, LogOptions.ForceToStdOut);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            catch (FileNotFoundException e)
            {
                logger.LogMessage("Connection.Connection", $"Initialization failed, '{e.Message}' could not be found", LogLevel.Critical, LogOptions.ForceToStdOut);
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, including one from the fermenter query or a node constructor
                // outside the per-row handler, is logged as Error without forcing output.
                logger.LogMessage("Connection.Connection", $"Initialization failed\n" + Utils.ExpandInnerExceptions(e), LogLevel.Error);
                throw;
            }
        }

        public Configuration Configuration { get; }
        public OdbcConnection DbConnection { get; }

        protected virtual void Dispose(bool disposing)
        {
            // This guard makes repeated Dispose calls harmless; the connection is closed only on
            // the first call with disposing set to true.
            if (this.isDisposed)
                return;

            if (disposing)
            {
                var stopwatch = Stopwatch.StartNew();
                logger.LogMessage("Connection.Dispose", "Closing connection", LogLevel.Debug);
                DbConnection.Close();
                stopwatch.Stop();
                logger.LogMessage("Connection.Dispose", $"Connection closed, elapsed time {ElapsedTimeHelper.TicksToMilliseconds(stopwatch.ElapsedTicks)} ms", LogLevel.Information);
            }

            this.isDisposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public System.DateTime CurrentTime
        {
            // Always UTC, whatever the machine's time zone.
            get { return DateTime.UtcNow; }
        }

        public IEnumerable<INode> Nodes
        {
            get { return this.nodes; }
        }

        public void ReadCurrentData(ITag[] tags, object[] data)
        {
            try
            {
                // GetTagIOs leaves out tags without a tag IO, so their slots in data are not set
                // here. An exception from one IO ends the loop, and the groups after it are not
                // read.
                foreach (var tagIOAndTags in GetTagIOs(tags))
                {
                    tagIOAndTags.Key.ReadCurrentData(tagIOAndTags.Value, data);
                }
            }
            catch (Exception e)
            {
                logger.LogMessage("Connection.ReadCurrentData", $"Error: {Utils.ExpandInnerExceptions(e)}", LogLevel.Error);
                throw;
            }
        }

        public void ReadHistoricalData(ITag[] tags, object[][] data, DateTime begin, TimeSpan interval)
        {
            try
            {
                // Uses the same grouping as ReadCurrentData. Each IO receives the whole jagged
                // array and indexes it by the positions paired with its tags.
                foreach (var tagIOAndTags in GetTagIOs(tags))
                {
                    tagIOAndTags.Key.ReadHistoricalData(tagIOAndTags.Value, data, begin, interval);
                }
            }
            catch (Exception e)
            {
                logger.LogMessage("Connection.ReadHistoricalData", $"Error: {Utils.ExpandInnerExceptions(e)}", LogLevel.Error);
                throw;
            }
        }

        public void ReadBatchData(ITag[] tags, object[] data, string batchId, DateTime hint)
        {
            try
            {
                foreach (KeyValuePair<ITagIO, IList<KeyValuePair<ITag, int>>> tagIOAndTags in GetTagIOs(tags))
                {
                    tagIOAndTags.Key.ReadBatchData(tagIOAndTags.Value, data, batchId, hint);
                }
            }
            catch (Exception e)
            {
                logger.LogMessage("Connection.ReadBatchData", $"Error: {Utils.ExpandInnerExceptions(e)}", LogLevel.Error);
                throw;
            }
        }

        public void ReadDiscreteData(ITag[] tags, object[][] data, string batchId, DateTime hint)
        {
            try
            {
                foreach (var tagIOAndTags in GetTagIOs(tags))
                {
                    tagIOAndTags.Key.ReadDiscreteData(tagIOAndTags.Value, data, batchId, hint);
                }
            }
            catch (Exception e)
            {
                logger.LogMessage("Connection.ReadDiscreteData", $"Error: {Utils.ExpandInnerExceptions(e)}", LogLevel.Error);
                throw;
            }
        }

        public void WriteHistoricalData(ITag[] tags, object[][] data, DateTime begin, TimeSpan interval)
        {
            try
            {
                // Writes go one IO at a time. If one IO throws after earlier ones succeeded, those
                // earlier writes are not undone here.
                foreach (var tagIOAndTags in GetTagIOs(tags))
                {
                    tagIOAndTags.Key.WriteHistoricalData(tagIOAndTags.Value, data, begin, interval);
                }
            }
            catch (Exception e)
            {
                logger.LogMessage("Connection.WriteHistoricalData", $"Error: {Utils.ExpandInnerExceptions(e)}", LogLevel.Error);
                throw;
            }
        }

        public void WriteBatchData(ITag[] tags, object[] data, string batchId, DateTime hint)
        {
            try
            {
                foreach (KeyValuePair<ITagIO, IList<KeyValuePair<ITag, int>>> tagIOAndTags in GetTagIOs(tags))
                {
                    tagIOAndTags.Key.WriteBatchData(tagIOAndTags.Value, data, batchId, hint);
                }
            }
            catch (Exception e)
            {
                logger.LogMessage("Connection.WriteBatchData", $"Error: {Utils.ExpandInnerExceptions(e)}", LogLevel.Error);
                throw;
            }
        }

        public void LogMessage(string context, string message, LogLevel logLevel, LogOptions logOptions)
        {
            logger.LogMessage(context, message, logLevel, logOptions);
        }

        public void LogMessage(string context, string message, LogLevel logLevel)
        {
            logger.LogMessage(context, message, logLevel);
        }

        /// <summary>
        /// Groups tags by their ITagIO and keeps each tag's index in the caller's array. For tags
        /// [A(io1), B(io2), C(io1)] the result is io1 → [(A,0),(C,2)] and io2 → [(B,1)]. The
        /// dictionary uses the IO objects' own equality, so two tags share a group only when their
        /// IOs compare equal.
        /// </summary>
        private static IDictionary<ITagIO, IList<KeyValuePair<ITag, int>>> GetTagIOs(ITag[] tags)
        {
            var ios = new Dictionary<ITagIO, IList<KeyValuePair<ITag, int>>>();
            for (int i = 0; i < tags.Length; ++i)
            {
                var tag = tags[i];
                var io = tag.GetTagIO();
                // Tags with no IO get no group and are never passed to any IO.
                if (io == null)
                    continue;

                IList<KeyValuePair<ITag, int>> ioTags;
                if (!ios.TryGetValue(io, out ioTags))
                {
                    ioTags = new List<KeyValuePair<ITag, int>>();
                    ios.Add(io, ioTags);
                }
                ioTags.Add(new KeyValuePair<ITag, int>(tag, i));
            }
            return ios;
        }

        /// <summary>
        /// Unlike Node.AddNode, this does not sort, so nodes keep the order of the query result.
        /// </summary>
        protected void AddNode(INode node)
        {
            this.nodes.Add(node);
        }

        private List<INode> nodes = new List<INode>();
        private ILogger logger;
        private bool isDisposed;

        private static ILogger CreateLogger(Configuration configuration)
        {
            // Setting UM3_SIMAPI_LOGGER_TARGET to "console", in any letter case, sends logging to
            // standard output. Any other value, or none, selects the file logger.
            if (String.Equals(Environment.GetEnvironmentVariable("UM3_SIMAPI_LOGGER_TARGET"), "console", StringComparison.OrdinalIgnoreCase)) {
                return new ConsoleLogger(configuration);
            } else {
                return new FileLogger(configuration);
            }
        }
    }
}
