/*
 * Exposes one process unit as a node whose tags read their values from ODBC databases. The
 * constructor registers a reserved batch-identifier tag and then one tag per variable row of the
 * unit in the configuration database. Every variable tag shares one TagIO, while the
 * batch-identifier tag has its own IO object. Both IO classes first query the batch directory for
 * the unit. They then either report the current batch or open each batch's own database for
 * process data, and they pass history to SamplerHelper to fill fixed-interval sample grids. Each
 * query opens and disposes its own connection through OpenConnectionTo, and errors are logged
 * rather than thrown to callers.
 */
using System;
using MFCSAccess.Base;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Data;
using System.Diagnostics;

namespace MFCSAccess.Adapter
{
    /// <summary>
    /// Represents a process unit, which may be a continuous process unit, a batch process unit, or an area of continuous equipment
    /// </summary>
    class ProcessUnitNode : Node
    {
        /// <summary>
        /// Used only to label log messages; the base class receives the name separately.
        /// </summary>
        private string ProcessUnitName { get; }
        /// <summary>
        /// Restricts the batch-directory query in GetActiveBatches; the nested IO and tag classes
        /// get the same id through their constructors.
        /// </summary>
        private int ProcessUnitId { get; }

        // helpers
        private readonly ITagIO tagIO;
        /// <summary>
        /// The same logger is handed to both IO classes, so every message from this node goes to
        /// one sink.
        /// </summary>
        private readonly ILogger logger;

        // configuration
        private Configuration Configuration { get; }

        // database
        private string DbPath { get; }
        /// <summary>
        /// Passed as SystemDB in every connection string, together with UserId and Password as Uid
        /// and Pwd.
        /// </summary>
        private string SystemDb { get; }
        private string UserId { get; }
        private string Password { get; }

        /// <summary>
        /// Builds the tag list in a fixed order: the batch-identifier tag first, then one Tag per
        /// Variable row. Because the reserved tag is added before any database access, it exists
        /// even when the configuration query fails. Such failures are logged, and the node is still
        /// constructed with whatever tags were added before the error.
        /// </summary>
        public ProcessUnitNode(Connection connection, string processUnitName, int processUnitId, ILogger logger)
            : base(connection, processUnitName)
        {
            this.ProcessUnitName = processUnitName;
            this.ProcessUnitId = processUnitId;
            // A single TagIO serves every variable tag created below; its read methods take a
            // whole list of tags, each paired with its slot index in the data array.
            this.tagIO = new TagIO(this, processUnitId, logger);

            // configuration
            this.Configuration = connection.Configuration;
            this.logger = logger;

            // The Open* helpers append a backslash and a file name to DbPath; for example, a
            // DbPath of D:\X gives D:\X\MFCSBDIR.mdb.
            this.DbPath = this.Configuration.DatabasePath;
            this.SystemDb = DbPath + @"\MFCSwin.mdw";
            this.UserId = this.Configuration.UserName;
            this.Password = this.Configuration.Password;

            // add process batch tag
            AddTag(new BatchIdentifierTag(this, processUnitId, new BatchIdentifierTagIO(this, processUnitId, logger)));

            try
            {
                Stopwatch sw = Stopwatch.StartNew();

                // The configuration database lists each variable of the unit by VarFermId, and
                // every VarTag found becomes a tag name.
                using (OdbcConnection conn = OpenConfigurationDb())
                using (OdbcCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = String.Format("SELECT VarTag FROM Variable WHERE VarFermId={0}", processUnitId);
                    using (OdbcDataReader reader = comm.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // add a tag for each variable
                            string tagName = reader.GetString(0);
                            // TagIO later matches database rows to this tag by comparing its
                            // GetName result with PDatAVarTag.
                            ITag tag = new Tag(tagName, tagIO);

                            AddTag(tag);
                        }
                    }
                }

                sw.Stop();

                // log time elapsed
                logger.LogMessage("ProcessUnitNode.ProcessUnitNode",
                    String.Format("Node '{0}' initialized with {1} tags, elapsed time {2} ms",
                    ProcessUnitName, GetNumTags(), ElapsedTimeHelper.TicksToMilliseconds(sw.ElapsedTicks)), LogLevel.Debug);
            }
            catch (OdbcException e)
            {
                // ODBC errors are logged here with the node name, including a failed open that
                // OpenConnectionTo has already logged; the node keeps the tags added before the
                // error.
                logger.LogMessage("ProcessUnitNode.ProcessUnitNode", "Failed to enumerate tags for node '" + ProcessUnitName + "'\n"
                    + Utils.ExpandInnerExceptions(e), LogLevel.Error);
            }
            catch (Exception e)
            {
                logger.LogMessage("ProcessUnitNode.ProcessUnitNode", "Initialization of node '" + ProcessUnitName + "' failed\n"
                    + Utils.ExpandInnerExceptions(e), LogLevel.Error);
            }
        }

        /// <summary>
        /// Returns each batch of this unit whose run overlaps the begin to end window: it started
        /// at or before end, and it either has status 1 or finished at or after begin. For example,
        /// with a window of 10:00 to 11:00, a batch from 09:00 to 10:15 is included and one that
        /// finished at 09:59 is not. On any error an empty array is returned, so callers cannot
        /// tell a failure from an absence of batches.
        /// </summary>
        public override IList<BatchInfo> GetActiveBatches(DateTime begin, DateTime end)
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();

                // query batch directory for batches that have started in the time window
                List<BatchInfo> batches = new List<BatchInfo>();
                using (OdbcConnection directoryConn = OpenBatchDirectoryDb())
                using (OdbcCommand directoryComm = directoryConn.CreateCommand())
                {
                    // preferred query is SELECT * FROM BatchDirectory WHERE BDirFermId=[id] AND BDirBatchStatus=1
                    // but that is slow in some cases so this more complicated query is used instead
                    directoryComm.CommandText = "SELECT BDirBatchStatus, BDirBatchTag, BDirStartTimeGMT, BDirFinishTimeGMT FROM BatchDirectory "
                        + String.Format("WHERE BDirFermId={0} ", ProcessUnitId)
                        + String.Format("AND BDirStartTimeGMT <= {0} ", Utils.ManagedTimeToUnixTime(end))
                        + String.Format("AND ((BDirBatchStatus = 1) OR (BDirFinishTimeGMT >= {0}))", Utils.ManagedTimeToUnixTime(begin));
                    using (OdbcDataReader reader = directoryComm.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // build batch info
                            int status = reader.GetInt32(0);
                            string batchTag = reader.GetString(1);
                            DateTime start = Utils.UnixTimeToManagedTime(reader.GetInt64(2));
                            long finishTime = reader.GetInt64(3);
                            // Status 1 or a zero finish time both give DateTime.MinValue as the
                            // stop time, so a finish time of 0 is never converted.
                            DateTime stop = (status == 1) || (finishTime == 0) ? DateTime.MinValue : Utils.UnixTimeToManagedTime(finishTime);
                            BatchInfo info = new BatchInfo(batchTag, start, stop);
                            batches.Add(info);
                        }
                    }
                }

                sw.Stop();

                // log time elapsed
                logger.LogMessage("ProcessUnitNode.GetActiveBatches",
                    String.Format("Get active batches complete, elapsed time {0} ms", ElapsedTimeHelper.TicksToMilliseconds(sw.ElapsedTicks)), LogLevel.Trace);

                return batches.ToArray();
            }
            catch (Exception e)
            {
                logger.LogMessage("ProcessUnitNode.GetActiveBatches", "Get active batches failed\n"
                    + Utils.ExpandInnerExceptions(e), LogLevel.Error);
                return new BatchInfo[0];
            }
        }

        /// <summary>
        /// Looks up a batch by BDirBatchTag alone, without filtering by unit, and uses only the
        /// first row the reader returns. Returns BatchInfo.Empty when nothing matches or when any
        /// error occurs.
        /// </summary>
        public override BatchInfo GetBatchInfo(string batchId, DateTime hint)
        {
            BatchInfo info = BatchInfo.Empty;

            try
            {
                Stopwatch sw = Stopwatch.StartNew();

                // query batch directory for batch info
                using (OdbcConnection directoryConn = OpenBatchDirectoryDb())
                using (OdbcCommand directoryComm = directoryConn.CreateCommand())
                {
                    directoryComm.CommandText = "SELECT BDirBatchStatus, BDirBatchTag, BDirStartTimeGMT, BDirFinishTimeGMT FROM BatchDirectory "
                        + "WHERE BDirBatchTag=?";
                    // ODBC binds the ? placeholder by position, so the @batchTag name has no
                    // effect; a null id is sent as an empty string.
                    directoryComm.Parameters.AddWithValue("@batchTag", batchId ?? "");
                    using (OdbcDataReader reader = directoryComm.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // build batch info
                            int status = reader.GetInt32(0);
                            string batchTag = reader.GetString(1);
                            DateTime start = Utils.UnixTimeToManagedTime(reader.GetInt64(2));
                            long finishTime = reader.GetInt64(3);
                            // Same stop rule as GetActiveBatches: MinValue when the status is 1 or
                            // the finish time is 0.
                            DateTime stop = (status == 1) || (finishTime == 0) ? DateTime.MinValue : Utils.UnixTimeToManagedTime(finishTime);
                            info = new BatchInfo(batchTag, start, stop);
                        }
                    }
                }

                sw.Stop();
                // log time elapsed
                logger.LogMessage("ProcessUnitNode.GetBatchInfo",
                    String.Format("Get batch info complete, elapsed time {0} ms", ElapsedTimeHelper.TicksToMilliseconds(sw.ElapsedTicks)), LogLevel.Trace);

            }
            catch (Exception e)
            {
                logger.LogMessage("ProcessUnitNode.GetBatchInfo", "Get batch info failed\n"
                    + Utils.ExpandInnerExceptions(e), LogLevel.Error);
            }

            return info;
        }

        /// <summary>
        /// Provides methods to read batch directory tags
        /// </summary>
        private class BatchIdentifierTag : ITag
        {
            private readonly ProcessUnitNode node;
            private readonly int processUnitId;
            private readonly ITagIO tagIO;

            /// <summary>
            /// Create a BatchIdentifierTag.
            /// </summary>
            /// <param name="processUnitId">the process unit ID</param>
            public BatchIdentifierTag(ProcessUnitNode node, int processUnitId, ITagIO tagIO)
            {
                this.node = node;
                this.processUnitId = processUnitId;
                this.tagIO = tagIO;
            }

            /// <summary>
            /// Returns a fixed reserved name, so every process unit exposes its batch identifier
            /// under the same tag name.
            /// </summary>
            public string GetName()
            {
                // This is a reserved tag name for reading the current batch id associated with the process unit
                return "<BatchId>";
            }

            /// <summary>
            /// Reports the current UTC time on each call, so the tag always appears freshly
            /// updated.
            /// </summary>
            public DateTime GetUpdateTime()
            {
                return DateTime.UtcNow;
            }

            public ITagIO GetTagIO()
            {
                return tagIO;
            }
        }

        /// <summary>
        /// Provides methods to read data from batch directory tags
        /// </summary>
        private class BatchIdentifierTagIO : ITagIO
        {
            private readonly ProcessUnitNode node;
            private readonly int processUnitId;
            private readonly ILogger logger;

            public BatchIdentifierTagIO(ProcessUnitNode node, int processUnitId, ILogger logger)
            {
                this.node = node;
                this.processUnitId = processUnitId;
                this.logger = logger;
            }

            /// <summary>
            /// Finds the unit's row with status 1 in the batch directory and writes the string from
            /// its first column into the slot of every requested tag. If there is no such row, the
            /// method returns at once, leaving data unchanged and logging nothing.
            /// </summary>
            public void ReadCurrentData(IList<KeyValuePair<ITag, int>> tags, object[] data)
            {
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    string batchId = "";// used to pass BDirBatchTag into inner loop

                    using (OdbcConnection directoryConn = node.OpenBatchDirectoryDb())
                    using (OdbcCommand directoryComm = directoryConn.CreateCommand())
                    {
                        directoryComm.CommandText = "SELECT * FROM BatchDirectory WHERE BDirFermId=" + processUnitId + " AND BDirBatchStatus=1";

                        using (OdbcDataReader reader = directoryComm.ExecuteReader())
                        {
                            // When several rows have status 1, only the first one the reader
                            // returns is used.
                            if (reader.Read())
                            {
                                batchId = reader.GetString(0);
                            }
                            else
                            {
                                return;
                            }
                        }
                    }

                    // An empty identifier writes nothing, but the trace message is still logged.
                    if (batchId.Length > 0)
                    {
                        foreach (KeyValuePair<ITag, int> tag in tags)
                        {
                            // tag.Value is the slot index for that tag in data, so every requested
                            // slot receives the same identifier.
                            data[tag.Value] = batchId;
                        }
                    }
                    sw.Stop();
                    logger.LogMessage("BatchIdentifierTagIO.ReadCurrentData",
                        String.Format("Read current data complete, elapsed time {0} ms", ElapsedTimeHelper.TicksToMilliseconds(sw.ElapsedTicks)), LogLevel.Trace);
                }
                catch (Exception e)
                {
                    logger.LogMessage("BatchIdentifierTagIO.ReadCurrentData", "Read current data failed\n"
                        + Utils.ExpandInnerExceptions(e), LogLevel.Error);
                }
            }

            /// <summary>
            /// Fills each sample row of data with the identifier of the batch in effect at that
            /// sample time. Directory rows that overlap the window are copied into a table. Each
            /// row is then appended to activeBatchTable as a step that starts at its start time,
            /// and DoSampling fills only the samples inside that batch's clamped range. A later
            /// batch whose range overlaps an earlier one overwrites those samples, and samples
            /// outside every batch are left untouched.
            /// </summary>
            public void ReadHistoricalData(IList<KeyValuePair<ITag, int>> tags, object[][] data, DateTime begin, TimeSpan interval)
            {
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();

                    int numSamples = data.Length;
                    // lastTime is the time of the final sample row; for example, 4 rows at a
                    // 1-minute interval from 10:00 give 10:03.
                    DateTime lastTime = begin + TimeSpan.FromTicks(interval.Ticks * (numSamples - 1));

                    using (OdbcConnection directoryConn = node.OpenBatchDirectoryDb())
                    using (OdbcCommand directoryComm = directoryConn.CreateCommand())
                    {
                        // The directory rows are copied into this table first, and the sampling
                        // loop below runs only after the reader has been disposed.
                        DataTable directoryTable = new DataTable();
                        directoryTable.Columns.Add("BDirBatchTag", typeof(string));
                        directoryTable.Columns.Add("BDirStartTimeGMT", typeof(long));
                        directoryTable.Columns.Add("BDirFinishTimeGMT", typeof(long));
                        directoryTable.Columns.Add("BDirBatchStatus", typeof(int));

                        // preferred query is SELECT * FROM BatchDirectory WHERE BDirFermId=[id] AND BDirBatchStatus=1
                        // but that is slow in some cases so this more complicated query is used instead
                        directoryComm.CommandText = "SELECT BDirBatchTag, BDirStartTimeGMT, BDirFinishTimeGMT, BDirBatchStatus FROM BatchDirectory "
                            + "WHERE BDirFermId=" + processUnitId + " "
                            + "AND BDirStartTimeGMT <= " + Utils.ManagedTimeToUnixTime(lastTime) + " "
                            + "AND ((BDirBatchStatus = 1) OR (BDirFinishTimeGMT >= " + Utils.ManagedTimeToUnixTime(begin) + "))";
                        using (OdbcDataReader directoryReader = directoryComm.ExecuteReader())
                        {
                            while (directoryReader.Read())
                            {
                                DataRow directoryRow = directoryTable.NewRow();
                                directoryRow["BDirBatchTag"] = directoryReader.GetString(0);
                                directoryRow["BDirStartTimeGMT"] = directoryReader.GetInt64(1);
                                directoryRow["BDirFinishTimeGMT"] = directoryReader.GetInt64(2);
                                directoryRow["BDirBatchStatus"] = directoryReader.GetInt32(3);
                                directoryTable.Rows.Add(directoryRow);
                            }
                        }

                        // Grows by one row per directory row. Each DoSampling call sees every row
                        // added so far and needs at least one, which the row added just before the
                        // call guarantees.
                        DataTable activeBatchTable = new DataTable();
                        activeBatchTable.Columns.Add("value", typeof(string));
                        activeBatchTable.Columns.Add("time", typeof(long));

                        foreach (DataRow directoryRow in directoryTable.Rows)
                        {
                            DataRow activeBatchRow = activeBatchTable.NewRow();
                            activeBatchRow["value"] = directoryRow.Field<string>("BDirBatchTag");
                            activeBatchRow["time"] = directoryRow.Field<long>("BDirStartTimeGMT");
                            activeBatchTable.Rows.Add(activeBatchRow);

                            long batchStartTimeGMT = directoryRow.Field<long>("BDirStartTimeGMT");
                            long batchFinishTimeGMT = directoryRow.Field<long>("BDirFinishTimeGMT");
                            int batchStatus = directoryRow.Field<int>("BDirBatchStatus");

                            // limit begin and end to fit inside requested range
                            long batchBegin = (batchStartTimeGMT > Utils.ManagedTimeToUnixTime(begin))
                                ? batchStartTimeGMT : Utils.ManagedTimeToUnixTime(begin);
                            // A batch with status 1 always runs to lastTime; otherwise its end is
                            // its finish time capped at lastTime. Example: for a window of 10:00
                            // to 10:30, a finished batch from 09:50 to 10:20 gives a batchBegin of
                            // 10:00 and a batchEnd of 10:20.
                            long batchEnd = (batchFinishTimeGMT > Utils.ManagedTimeToUnixTime(lastTime)) || (batchStatus == 1)
                                ? Utils.ManagedTimeToUnixTime(lastTime) : batchFinishTimeGMT;

                            // Every requested tag gets the same identifier series, each written
                            // into its own column, tag.Value.
                            foreach (KeyValuePair<ITag, int> tag in tags)
                            {
                                SamplerHelper.DoSampling(begin, Utils.UnixTimeToManagedTime(batchBegin), Utils.UnixTimeToManagedTime(batchEnd),
                                    interval, activeBatchTable, data, tag);
                            }
                        }
                    }
                    sw.Stop();
                    logger.LogMessage("BatchIdentifierTagIO.ReadHistoricalData",
                        String.Format("Read historical data complete, elapsed time {0} ms", ElapsedTimeHelper.TicksToMilliseconds(sw.ElapsedTicks)), LogLevel.Trace);
                }
                catch (Exception e)
                {
                    logger.LogMessage("BatchIdentifierTagIO.ReadHistoricalData", "Read historical data failed\n"
                        + Utils.ExpandInnerExceptions(e), LogLevel.Error);
                }
            }

            public void ReadBatchData(IList<KeyValuePair<ITag, int>> tags, object[] data, string batchId, DateTime hint)
            {
            }

            public void ReadDiscreteData(IList<KeyValuePair<ITag, int>> tags, object[][] data, string batchId, DateTime hint)
            {
            }

            public void WriteBatchData(IList<KeyValuePair<ITag, int>> tags, object[] data, string batchId, DateTime hint)
            {
            }

            public void WriteHistoricalData(IList<KeyValuePair<ITag, int>> tags, object[][] data, DateTime begin, TimeSpan interval)
            {
            }
        }

        /// <summary>
        /// Provides methods to read data from process unit tags
        /// </summary>
        private class TagIO : ITagIO
        {
            private readonly ProcessUnitNode node;
            private readonly int processUnitId;
            private readonly ILogger logger;
            /// <summary>
            /// SQL fragment appended to every ProcessData query in this class, so only rows that
            /// satisfy it are read.
            /// </summary>
            private readonly string variablePropertyEqualsValue = "PDatAVarProperty=10";

            public TagIO(ProcessUnitNode node, int processUnitId, ILogger logger)
            {
                this.node = node;
                this.processUnitId = processUnitId;
                this.logger = logger;
            }

            /// <summary>
            /// Reads the latest value of each requested tag from the database of the unit's batch
            /// with status 1. The directory lookup supplies the batch id, which names the running
            /// batch database under DbPath\Batches. If there is no such batch, the method returns
            /// without touching data. Rows are matched back to data slots by tag name, and tags
            /// with no rows keep their previous value.
            /// </summary>
            public void ReadCurrentData(IList<KeyValuePair<ITag, int>> tags, object[] data)
            {
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();

                    // find the current batch
                    string batchId = "";

                    using (OdbcConnection directoryConn = node.OpenBatchDirectoryDb())
                    using (OdbcCommand directoryComm = directoryConn.CreateCommand())
                    {
                        directoryComm.CommandText = String.Format("SELECT * FROM BatchDirectory WHERE BDirFermId={0} AND BDirBatchStatus=1", processUnitId);

                        using (OdbcDataReader reader = directoryComm.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // The first column of the first matching row is used as the
                                // running batch database name.
                                batchId = reader.GetString(0);
                            }
                            else
                            {
                                return;
                            }
                        }
                    }

                    if (batchId.Length > 0)
                    {
                        // query the current batch database 
                        using (OdbcConnection processConn = node.OpenRunningBatchDb(batchId))
                        using (OdbcCommand processComm = processConn.CreateCommand())
                        {
                            // One ? placeholder per tag; ODBC binds parameters by position, so
                            // they are added below in the same order as tags.
                            string tagList = String.Join(",", tags.Select(tag => "?"));

                            // LAST picks the PDatValue of the last row in each tag group, giving
                            // one row for each tag that has data.
                            processComm.CommandText = "SELECT PDatAVarTag, LAST(PDatValue) FROM ProcessData WHERE PDatAVarTag IN (" + tagList + ") AND " + variablePropertyEqualsValue + " GROUP by PDatAVarTag";
                            foreach (KeyValuePair<ITag, int> tag in tags)
                            {
                                processComm.Parameters.AddWithValue("@tag", tag.Key.GetName() ?? "");
                            }

                            using (OdbcDataReader reader = processComm.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // set the value in the data array
                                    string tagName = reader.GetString(0);
                                    // A row whose name matches no requested tag gives -1 and is
                                    // skipped.
                                    int valueIndex = FindTagIndex(tags, tagName);
                                    if (valueIndex >= 0)
                                    {
                                        // FixValue turns a double that is infinite or equal to
                                        // Double.MaxValue or Double.MinValue into null.
                                        data[valueIndex] = ValueHelper.FixValue(reader.GetValue(1));
                                    }
                                }
                            }
                        }
                    }

                    sw.Stop();
                    logger.LogMessage("TagIO.ReadCurrentData",
                        String.Format("Read current data complete, elapsed time {0} ms", ElapsedTimeHelper.TicksToMilliseconds(sw.ElapsedTicks)), LogLevel.Trace);
                }
                catch (Exception e)
                {
                    logger.LogMessage("TagIO.ReadCurrentData", "Read current data failed\n"
                        + Utils.ExpandInnerExceptions(e), LogLevel.Error);
                }
            }

            /// <summary>
            /// Fills data, one row per sample time from begin in steps of interval, for each
            /// requested tag across every batch of the unit that overlaps the window. For each
            /// directory row, it opens that batch's own database and seeds each tag with its last
            /// value at or before the clamped start. It then reads the values after that point up
            /// to the clamped end and lets DoSampling write the step series into the tag's column.
            /// A batch that raises an OdbcException is skipped silently; any other per-batch error
            /// is logged, and the next batch is still processed.
            /// </summary>
            public void ReadHistoricalData(IList<KeyValuePair<ITag, int>> tags, object[][] data, DateTime begin, TimeSpan interval)
            {
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();

                    int numSamples = data.Length;
                    // lastTime is begin plus (numSamples - 1) intervals, which is the time of the
                    // last sample row.
                    DateTime lastTime = begin + TimeSpan.FromTicks(interval.Ticks * (numSamples - 1));

                    using (OdbcConnection directoryConn = node.OpenBatchDirectoryDb())
                    using (OdbcCommand directoryComm = directoryConn.CreateCommand())
                    {
                        DataTable directoryTable = new DataTable();
                        directoryTable.Columns.Add("batchDbName", typeof(string));
                        directoryTable.Columns.Add("batchDbDirectory", typeof(string));
                        directoryTable.Columns.Add("BDirStartTimeGMT", typeof(long));
                        directoryTable.Columns.Add("BDirFinishTimeGMT", typeof(long));
                        directoryTable.Columns.Add("BDirBatchStatus", typeof(int));

                        // Selects batches that started no later than lastTime and either have
                        // status 1 or finished at or after begin, which are the batches
                        // overlapping the sample window.
                        directoryComm.CommandText =
                            "SELECT BDirDBName, BDirDBDirectory, BDirStartTimeGMT, BDirFinishTimeGMT, BDirBatchStatus FROM BatchDirectory "
                            + String.Format("WHERE BDirFermId={0} ", processUnitId)
                            + String.Format("AND BDirStartTimeGMT <= {0} ", Utils.ManagedTimeToUnixTime(lastTime))
                            + String.Format("AND ((BDirBatchStatus = 1) OR (BDirFinishTimeGMT >= {0}))", Utils.ManagedTimeToUnixTime(begin));
                        using (OdbcDataReader directoryReader = directoryComm.ExecuteReader())
                        {
                            while (directoryReader.Read())
                            {
                                DataRow directoryRow = directoryTable.NewRow();
                                directoryRow["batchDbName"] = directoryReader.GetString(0);
                                directoryRow["batchDbDirectory"] = directoryReader.GetString(1);
                                directoryRow["BDirStartTimeGMT"] = directoryReader.GetInt64(2);
                                directoryRow["BDirFinishTimeGMT"] = directoryReader.GetInt64(3);
                                directoryRow["BDirBatchStatus"] = directoryReader.GetInt32(4);
                                directoryTable.Rows.Add(directoryRow);
                            }
                        }

                        foreach (DataRow directoryRow in directoryTable.Rows)
                        {
                            string batchDbName = directoryRow.Field<string>("batchDbName");
                            string batchDbDirectory = directoryRow.Field<string>("batchDbDirectory");
                            long batchStartTimeGMT = directoryRow.Field<long>("BDirStartTimeGMT");
                            long batchFinishTimeGMT = directoryRow.Field<long>("BDirFinishTimeGMT");
                            int batchStatus = directoryRow.Field<int>("BDirBatchStatus");
                            // limit begin and end to fit inside requested range
                            long batchBegin = (batchStartTimeGMT > Utils.ManagedTimeToUnixTime(begin))
                                ? batchStartTimeGMT : Utils.ManagedTimeToUnixTime(begin);
                            // Status 1 forces batchEnd to lastTime; a finished batch ends at its
                            // finish time, capped at lastTime.
                            long batchEnd = (batchFinishTimeGMT > Utils.ManagedTimeToUnixTime(lastTime)) || (batchStatus == 1)
                                ? Utils.ManagedTimeToUnixTime(lastTime) : batchFinishTimeGMT;

                            try
                            {
                                // The path is the directory and the name joined with nothing
                                // between them, so BDirDBDirectory has to carry its own trailing
                                // separator.
                                using (OdbcConnection batchConn = node.OpenHistoricalBatchDb(batchDbDirectory, batchDbName))
                                using (OdbcCommand batchComm = batchConn.CreateCommand())
                                {
                                    DataTable batchTable = new DataTable();
                                    batchTable.Columns.Add("name", typeof(string));
                                    batchTable.Columns.Add("time", typeof(long));
                                    batchTable.Columns.Add("value", typeof(object));

                                    string tagList = String.Join(",", tags.Select(tag => "?"));
                                    // Seed query: the last value per tag with a timestamp at or
                                    // before batchBegin, so the first samples get the value
                                    // already in force.
                                    batchComm.CommandText = "SELECT PDatAVarTag, LAST(PDatValue) FROM ProcessData WHERE PDatAVarTag IN (" + tagList + ") "
                                        + String.Format("AND PDatTimeGMT <= {0} ", batchBegin)
                                        + "AND " + variablePropertyEqualsValue
                                        + " GROUP by PDatAVarTag";
                                    foreach (KeyValuePair<ITag, int> tag in tags)
                                    {
                                        batchComm.Parameters.AddWithValue("@tag", tag.Key.GetName() ?? "");
                                    }
                                    using (OdbcDataReader batchReader = batchComm.ExecuteReader())
                                    {
                                        while (batchReader.Read())
                                        {
                                            string name = batchReader.GetString(0);
                                            object value = batchReader.GetValue(1);

                                            DataRow row = batchTable.NewRow();
                                            row["name"] = name;
                                            // The seed is stored at batchBegin rather than at its
                                            // real timestamp, so DoSampling treats it as valid
                                            // from the clamped start onward.
                                            row["time"] = batchBegin;
                                            row["value"] = value;
                                            batchTable.Rows.Add(row);
                                        }
                                    }

                                    foreach (KeyValuePair<ITag, int> tag in tags)
                                    {
                                        DataTable valueTable = new DataTable();
                                        valueTable.Columns.Add("time", typeof(long));
                                        valueTable.Columns.Add("value", typeof(object));

                                        // use the last value up to the batch begin as the starting value
                                        IEnumerable<DataRow> previousRows = batchTable.Select("name = '" + (tag.Key.GetName() ?? "").Replace("'", "''") + "'").AsEnumerable();
                                        // A tag with no earlier value gets no seed row, so samples
                                        // taken before its first reading in the batch come out
                                        // null.
                                        if (previousRows.Count() > 0)
                                        {
                                            DataRow lastRow = previousRows.Last();
                                            DataRow row = valueTable.NewRow();
                                            row["time"] = lastRow.Field<long>("time");
                                            row["value"] = lastRow.Field<object>("value");
                                            valueTable.Rows.Add(row);
                                        }

                                        // query data values
                                        batchComm.CommandText = "SELECT PDatValue, PDatTimeGMT FROM ProcessData WHERE PDatAVarTag=? "
                                            + String.Format("AND PDatTimeGMT > {0} ", batchBegin)
                                            + String.Format("AND PDatTimeGMT <= {0} ", batchEnd)
                                            + "AND " + variablePropertyEqualsValue + " "
                                            + "ORDER BY PDatTimeGMT ASC;";
                                        // Removes the parameters left over from the seed query, so
                                        // the single ? receives only this tag's name.
                                        batchComm.Parameters.Clear();
                                        batchComm.Parameters.AddWithValue("@tag", tag.Key.GetName() ?? "");
                                        // Rows arrive in ascending time after the seed row, which
                                        // keeps the whole table in time order as DoSampling
                                        // requires.
                                        using (OdbcDataReader valueReader = batchComm.ExecuteReader())
                                        {
                                            while (valueReader.Read())
                                            {
                                                DataRow row = valueTable.NewRow();
                                                row["time"] = valueReader.GetInt64(1);
                                                row["value"] = valueReader.GetValue(0);
                                                valueTable.Rows.Add(row);
                                            }
                                        }

                                        // A tag with neither a seed nor any reading in this batch
                                        // is skipped, because DoSampling needs at least one row;
                                        // its samples keep whatever earlier batches wrote.
                                        if (valueTable.Rows.Count != 0)
                                        {
                                            SamplerHelper.DoSampling(begin, Utils.UnixTimeToManagedTime(batchBegin), Utils.UnixTimeToManagedTime(batchEnd), interval, valueTable, data, tag);
                                        }
                                    }
                                }
                            }
                            catch (OdbcException)
                            {
                                // opening batch database failed;
                                // here we can safely ignore the exception because
                                // opening historical batch databases may fail all the time if
                                // the database was already deleted (which is not what we can check
                                // beforehand from the server).
                            }
                            catch (Exception e)
                            {
                                // Other errors are logged with the batch path, and the loop
                                // continues with the next batch.
                                logger.LogMessage("TagIO.ReadHistoricalData", "Read historical data failed for batch " + batchDbDirectory + batchDbName + "\n"
                                    + Utils.ExpandInnerExceptions(e), LogLevel.Error);
                            }
                        }
                    }

                    sw.Stop();
                    logger.LogMessage("TagIO.ReadHistoricalData",
                        String.Format("Read historical data complete, elapsed time {0} ms", ElapsedTimeHelper.TicksToMilliseconds(sw.ElapsedTicks)), LogLevel.Trace);
                }
                catch (Exception e)
                {
                    // An error outside the per-batch block, such as in the directory query, ends
                    // the whole read; rows already written stay in data.
                    logger.LogMessage("TagIO.ReadHistoricalData", "Read historical data failed\n"
                        + Utils.ExpandInnerExceptions(e), LogLevel.Error);
                }
            }

            public void ReadBatchData(IList<KeyValuePair<ITag, int>> tags, object[] data, string batchId, DateTime hint)
            {
            }

            public void ReadDiscreteData(IList<KeyValuePair<ITag, int>> tags, object[][] data, string batchId, DateTime hint)
            {
            }

            public void WriteHistoricalData(IList<KeyValuePair<ITag, int>> tags, object[][] data, DateTime begin, TimeSpan interval)
            {
            }

            public void WriteBatchData(IList<KeyValuePair<ITag, int>> tags, object[] data, string batchId, DateTime hint)
            {
            }

            // helper function
            private int FindTagIndex(IList<KeyValuePair<ITag, int>> tags, string tagName)
            {
                // Returns the slot index of the first tag whose name equals tagName by an exact,
                // case-sensitive comparison, or -1 when no tag matches.
                foreach (KeyValuePair<ITag, int> tag in tags)
                {
                    if (tag.Key.GetName() == tagName)
                    {
                        return tag.Value;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Each Open* helper returns an already opened connection that the caller owns and
        /// disposes; every helper except OpenHistoricalBatchDb places its file under DbPath.
        /// </summary>
        OdbcConnection OpenConfigurationDb()
        {
            string configDb = DbPath + @"\MFCSCONF.mdb";
            return OpenConnectionTo(configDb);
        }

        OdbcConnection OpenBatchDirectoryDb()
        {
            string batchDirectory = DbPath + @"\MFCSBDIR.mdb";
            return OpenConnectionTo(batchDirectory);
        }

        OdbcConnection OpenRunningBatchDb(string batchDbName)
        {
            // A running batch is stored as a file named after batchDbName with .mdb, in the
            // Batches folder under DbPath.
            string batchDb = DbPath + @"\Batches\" + batchDbName + ".mdb";
            return OpenConnectionTo(batchDb);
        }

        OdbcConnection OpenHistoricalBatchDb(string batchDbPath, string batchDbName)
        {
            string batchDb = batchDbPath + batchDbName;
            return OpenConnectionTo(batchDb);
        }

        /// <summary>
        /// Builds the connection string from the configured driver name in braces, the database
        /// file, SystemDb and the credentials, then opens the connection. An OdbcException is
        /// logged with the path and driver and then rethrown, so the caller's handler still runs;
        /// other exceptions propagate without being logged here.
        /// </summary>
        OdbcConnection OpenConnectionTo(string dbq)
        {
            string driver = this.Configuration.Driver;
            OdbcConnection conn = new OdbcConnection("Driver={" + driver + "};" + "DBQ=" + dbq + ";" + "SystemDB=" + SystemDb + ";" + "Uid=" + UserId + ";" + "Pwd=" + Password);
            try
            {
                conn.Open();
            }
            catch (OdbcException e)
            {
                logger.LogMessage("ProcessUnitNode.OpenConnectionTo", "Failed to open connection to: '" + dbq + "' using driver '" + driver + "'\n" + Utils.ExpandInnerExceptions(e), LogLevel.Error);
                throw;
            }

            return conn;
        }
    }
}
