/*
 * The constructor seeds the configuration database with process units and variables, the batch
 * directory with batches around T0, and two batch databases with process data, all times given as
 * seconds after T0 through Unix. The tests then open a Connection on that folder and check its
 * nodes, tags, current and historical values, batch lookups, start-up failures and disposal.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using MFCSAccess.Adapter;
using MFCSAccess.Base;
using Xunit;

namespace MFCSAccess.Tests
{
    /// <summary>
    /// The jobs of the adapter through Connection, as the SimApi host joins it.
    /// </summary>
    public class ConnectionTests : IDisposable
    {
        private readonly MfcsDatabase db = new MfcsDatabase();

        public ConnectionTests()
        {
            // Units with ids 0 and 65 fall outside 1 to 64 and get no node; pH and Temp belong to
            // unit 1, and DO belongs to unit 2.
            db.Sql("MFCSCONF.mdb", "INSERT INTO Fermenter VALUES ('F1', 1), ('F2', 2), ('Off', 0), ('Far', 65);"
                + "INSERT INTO Variable VALUES ('pH', 1), ('Temp', 1), ('DO', 2);");
            string batches = db.Folder + @"\Batches\";
            // Rows give name, unit, a further column, start and end in seconds after T0, file and
            // folder. B1's end of 0 leaves it running, no file is ever made for Deleted, and B2 on
            // unit 2 ended at -500 s, so F2 has no running batch.
            db.Sql("MFCSBDIR.mdb", "INSERT INTO BatchDirectory VALUES "
                + $"('Old', 1, 2, {MfcsDatabase.Unix(-5000)}, {MfcsDatabase.Unix(-4000)}, 'Old.mdb', '{batches}'),"
                + $"('B0', 1, 2, {MfcsDatabase.Unix(-300)}, {MfcsDatabase.Unix(150)}, 'B0.mdb', '{batches}'),"
                + $"('Deleted', 1, 2, {MfcsDatabase.Unix(170)}, {MfcsDatabase.Unix(200)}, 'Deleted.mdb', '{batches}'),"
                + $"('B1', 1, 1, {MfcsDatabase.Unix(240)}, 0, 'B1.mdb', '{batches}'),"
                + $"('Later', 1, 2, {MfcsDatabase.Unix(1000)}, {MfcsDatabase.Unix(2000)}, 'Later.mdb', '{batches}'),"
                + $"('B2', 2, 2, {MfcsDatabase.Unix(-1000)}, {MfcsDatabase.Unix(-500)}, 'B2.mdb', '{batches}');");
            // Rows carry variable, value, time and property; rows with property 11 are left out of
            // reads, so 99.0 never shows up.
            db.Sql(@"Batches\B0.mdb", "INSERT INTO ProcessData VALUES "
                + $"('pH', 6.9, {MfcsDatabase.Unix(-100)}, 10), ('Temp', 37.0, {MfcsDatabase.Unix(0)}, 10),"
                + $"('pH', 7.0, {MfcsDatabase.Unix(30)}, 10), ('pH', 99.0, {MfcsDatabase.Unix(50)}, 11),"
                + $"('pH', 7.1, {MfcsDatabase.Unix(100)}, 10);");
            // In SQLite 1e999 overflows to infinity, which the adapter is expected to return as
            // null.
            db.Sql(@"Batches\B1.mdb", "INSERT INTO ProcessData VALUES "
                + $"('pH', 7.15, {MfcsDatabase.Unix(290)}, 10), ('pH', 7.2, {MfcsDatabase.Unix(300)}, 10),"
                + $"('pH', 99.0, {MfcsDatabase.Unix(310)}, 11), ('Temp', 1e999, {MfcsDatabase.Unix(300)}, 10);");
        }

        public void Dispose() => db.Dispose();

        /// <summary>
        /// Single throws unless exactly one node has the name.
        /// </summary>
        private static INode Node(Connection connection, string name) => connection.Nodes.Single(node => node.GetName() == name);

        private static ITag[] Tags(INode node) => Enumerable.Range(0, node.GetNumTags()).Select(node.GetTag).ToArray();

        [Fact]
        public void Connect_CreatesANodePerProcessUnitOfIdOneTo64()
        {
            using (var connection = new Connection(db.Name))
            {
                Assert.Equal(new[] { "F1", "F2" }, connection.Nodes.Select(node => node.GetName()));
                Assert.Equal(db.Folder, connection.Configuration.DatabasePath);
            }
        }

        [Fact]
        public void Connect_FailsOnAMissingBatchDirectoryOrDatabase()
        {
            File.Delete(db.PathOf("MFCSBDIR.mdb"));
            // With the configuration database present but no batch directory, start-up throws
            // FileNotFoundException; once the configuration database is gone too, the ODBC open
            // fails first.
            Assert.Throws<FileNotFoundException>(() => new Connection(db.Name));
            File.Delete(db.PathOf("MFCSCONF.mdb"));
            Assert.Throws<OdbcException>(() => new Connection(db.Name));

            string log = File.ReadAllText(db.LogFile);
            // Both failures are expected to be logged at Critical under the Connection.Connection
            // source.
            Assert.Contains("[Critical] [Connection.Connection]" + Environment.NewLine + "Initialization failed, '", log);
            Assert.Contains("[Critical] [Connection.Connection]" + Environment.NewLine + "Connection to '", log);
        }

        [Fact]
        public void Browse_GivesTheBatchIdTagAndOneTagPerVariable()
        {
            using (var connection = new Connection(db.Name))
            {
                INode node = Node(connection, "F1");
                // The "<BatchId>" tag comes first, followed by the unit's variables, and nodes
                // have no child nodes.
                Assert.Equal(new[] { "<BatchId>", "pH", "Temp" }, Tags(node).Select(tag => tag.GetName()));
                Assert.Equal(0, node.GetNumNodes());
                Assert.Equal(new[] { "<BatchId>", "DO" }, Tags(Node(connection, "F2")).Select(tag => tag.GetName()));
            }
        }

        [Fact]
        public void ReadCurrentData_GivesTheRunningBatchsLastValues()
        {
            using (var connection = new Connection(db.Name))
            {
                ITag[] tags = Tags(Node(connection, "F1")).Concat(Tags(Node(connection, "F2"))).ToArray();
                var data = new object[tags.Length];
                // The tags run F1 <BatchId>, pH, Temp, then F2 <BatchId>, DO; pH reads 7.2 from
                // 300 s, because the 310 s row has property 11.
                connection.ReadCurrentData(tags, data);

                // F1: running batch B1, property 11 left out, infinity becomes null; F2: no running batch
                Assert.Equal(new object[] { "B1", 7.2, null, null, null }, data);
            }
        }

        [Fact]
        public void ReadHistoricalData_SamplesEachBatchOnTheSampleGrid()
        {
            using (var connection = new Connection(db.Name))
            {
                ITag[] tags = Tags(Node(connection, "F1"));
                object[][] data = Enumerable.Range(0, 8).Select(_ => new object[tags.Length]).ToArray();
                // Eight samples are taken from T0 every 60 s, at 0 to 420 s, and each takes the
                // batch running at that time and each variable's last value at or before it. At 60
                // s pH is 7.0 from 30 s, while Temp stays 37.0 from 0 s. At 240 s B1 has started
                // but has no data until 290 s. At 300 s the row at exactly 300 s counts.
                connection.ReadHistoricalData(tags, data, MfcsDatabase.T0, TimeSpan.FromSeconds(60));

                // B0 finishes at 150 s, between two samples; the database of "Deleted" (170 s to 200 s) is gone.
                object[][] expected =
                {
                    new object[] { "B0", 6.9, 37.0 },
                    new object[] { "B0", 7.0, 37.0 },
                    new object[] { "B0", 7.1, 37.0 },
                    new object[] { "Deleted", null, null },
                    new object[] { "B1", null, null },
                    new object[] { "B1", 7.2, null },
                    new object[] { "B1", 7.2, null },
                    new object[] { "B1", 7.2, null },
                };
                Assert.Equal(expected, data);
            }
        }

        [Fact]
        public void GetActiveBatches_GivesTheBatchesOverlappingTheWindow()
        {
            using (var connection = new Connection(db.Name))
            {
                // Of unit 1's batches, Old ends and Later starts outside 0 to 420 s; the other
                // three are returned in this order, with B1's open end given as DateTime.MinValue.
                var batches = Node(connection, "F1").GetActiveBatches(MfcsDatabase.T0, MfcsDatabase.T0.AddSeconds(420));

                Assert.Equal(new[]
                {
                    new BatchInfo("B0", MfcsDatabase.T0.AddSeconds(-300), MfcsDatabase.T0.AddSeconds(150)),
                    new BatchInfo("Deleted", MfcsDatabase.T0.AddSeconds(170), MfcsDatabase.T0.AddSeconds(200)),
                    new BatchInfo("B1", MfcsDatabase.T0.AddSeconds(240), DateTime.MinValue),
                }, batches);
            }
        }

        [Fact]
        public void GetBatchInfo_GivesTheBatchOrEmpty()
        {
            using (var connection = new Connection(db.Name))
            {
                INode node = Node(connection, "F1");
                Assert.Equal(new BatchInfo("B0", MfcsDatabase.T0.AddSeconds(-300), MfcsDatabase.T0.AddSeconds(150)),
                    node.GetBatchInfo("B0", MfcsDatabase.T0));
                Assert.Equal(new BatchInfo("B1", MfcsDatabase.T0.AddSeconds(240), DateTime.MinValue), node.GetBatchInfo("B1", MfcsDatabase.T0));
                // An unknown name gives BatchInfo.Empty rather than null or an exception.
                Assert.Equal(BatchInfo.Empty, node.GetBatchInfo("Unknown", MfcsDatabase.T0));
            }
        }

        [Fact]
        public void Dispose_ClosesTheDatabaseOnce()
        {
            var connection = new Connection(db.Name);
            connection.Dispose();
            // The second Dispose must neither throw nor log again, since exactly one "Connection
            // closed" line is expected.
            connection.Dispose();

            Assert.Equal(ConnectionState.Closed, connection.DbConnection.State);
            Assert.Single(File.ReadAllLines(db.LogFile), line => line.StartsWith("Connection closed"));
        }
    }
}
