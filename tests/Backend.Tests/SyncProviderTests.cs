/*
 * Exercises the SQL Server Compact client sync provider against a real database file set up
 * through the shared fixture. The tests cover schema creation for tracked tables, each table
 * creation option, how the client id is made and kept, and per-table anchors. They also check that
 * the file is created on first use and released on dispose. Every check reads the database back
 * through INFORMATION_SCHEMA or the provider's own __sys tables. Each query row is expected as its
 * column values joined by "|", with nulls as empty text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServerCe;
using Xunit;

namespace Backend.Tests
{
    public class SyncProviderTests : SyncFixture
    {
        [Fact]
        public void CreateSchemaCreatesTrackedTablesWithTheirKeysAndRelations()
        {
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                List<string> events = new List<string>();
                provider.CreatingSchema += (s, e) => events.Add("creating " + e.Table.TableName);
                provider.SchemaCreated += (s, e) => events.Add("created " + e.Table.TableName);
                CreateTables(provider, "Orders", "Lines");

                // Both events fire for one table before the next table starts, in the order the
                // tables were passed.
                Assert.Equal(new[] { "creating Orders", "created Orders", "creating Lines", "created Lines" }, events);
                // Each tracked table keeps its own columns in declared order and gets two bigint
                // tracking columns after them. For example, Orders has four columns of its own and
                // then __sysInsertTxBsn and __sysChangeTxBsn.
                Assert.Equal(new[]
                {
                    "Lines|orderId|int||", "Lines|line|smallint||", "Lines|qty|int||",
                    "Lines|__sysInsertTxBsn|bigint||", "Lines|__sysChangeTxBsn|bigint||",
                    "Orders|id|int||", "Orders|name|nvarchar|50|", "Orders|amount|numeric||28",
                    "Orders|created|datetime||", "Orders|__sysInsertTxBsn|bigint||", "Orders|__sysChangeTxBsn|bigint||",
                }, Query(provider, "SELECT TABLE_NAME, COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION" +
                                   " FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME IN ('Orders', 'Lines') ORDER BY TABLE_NAME, ORDINAL_POSITION"));
                // The composite key of Lines keeps its column order: orderId at position 1, then
                // line at position 2.
                Assert.Equal(new[] { "Lines|orderId|1", "Lines|line|2", "Orders|id|1" },
                    Query(provider, "SELECT TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION FROM INFORMATION_SCHEMA.INDEXES" +
                                    " WHERE PRIMARY_KEY = 1 AND TABLE_NAME IN ('Orders', 'Lines') ORDER BY TABLE_NAME, ORDINAL_POSITION"));
                Assert.Equal(new[] { "FK_Lines_Orders|Lines|Orders" },
                    Query(provider, "SELECT * FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS"));
                Assert.Equal(new[] { "Lines", "Orders" }, Query(provider, "SELECT TableName FROM __sysSyncArticles ORDER BY TableName"));
                // A NULL in the key column is rejected, so key columns are created NOT NULL.
                Assert.Throws<SqlCeException>(() => Execute(provider, "INSERT INTO Orders (id, name) VALUES (NULL, 'no key')"));
            }
        }

        [Fact]
        public void EachCreationOptionTreatsAnExistingTableItsOwnWay()
        {
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                CreateTables(provider, "Orders", "Lines");
                Execute(provider, "INSERT INTO Orders (id, name) VALUES (1, 'one')", "INSERT INTO Lines (orderId, line, qty) VALUES (1, 1, 5)");
                SyncSchema schema = Schema();

                // Under the default creation option, an existing table is an error rather than
                // being reused.
                SyncException exists = Assert.Throws<SyncException>(() => provider.CreateSchema(new SyncTable("Orders"), schema));
                Assert.Contains("Table [Orders] already exists", exists.Message);

                SyncTable legacy = new SyncTable("Lines");
                legacy.CreationOption = TableCreationOption.LegacySnapshotUpdate;
                provider.CreateSchema(legacy, schema);
                // LegacySnapshotUpdate keeps the existing row, and both tracking columns read 0 in
                // it.
                Assert.Equal(new[] { "1|1|5|0|0" }, Query(provider, "SELECT * FROM Lines"));

                SyncTable keep = new SyncTable("Lines");
                keep.CreationOption = TableCreationOption.KeepExistingAndDeleteRows;
                // KeepExistingAndDeleteRows keeps the table but removes its rows.
                provider.CreateSchema(keep, schema);
                Assert.Empty(Query(provider, "SELECT * FROM Lines"));

                // dropping Orders drops the foreign key that refers to it
                SyncTable drop = new SyncTable("Orders");
                drop.CreationOption = TableCreationOption.DropExistingOrCreateNewTable;
                provider.CreateSchema(drop, schema);
                Assert.Empty(Query(provider, "SELECT * FROM Orders"));
                Assert.Empty(Query(provider, "SELECT * FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS"));

                SyncTable missing = new SyncTable("Missing");
                missing.CreationOption = TableCreationOption.TableNotModified;
                // TableNotModified needs the table to exist already, and a null schema is accepted
                // for this option.
                Assert.Contains("Table [Missing] does not exist", Assert.Throws<SyncException>(() => provider.CreateSchema(missing, null)).Message);
            }
        }

        [Fact]
        public void AnExistingTableIsTrackedWhenLeftUnmodifiedAndATableWithoutKeyOnlyAsASnapshot()
        {
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                // Reading ClientId is needed before the raw CREATE TABLE statements, because those
                // run against the file it creates.
                Assert.NotEqual(Guid.Empty, provider.ClientId);    // creates the database
                Execute(provider, "CREATE TABLE Notes (id int NOT NULL PRIMARY KEY, text nvarchar(20))",
                                  "CREATE TABLE Log (text nvarchar(20))", "INSERT INTO Notes VALUES (1, 'old')");

                SyncTable notes = new SyncTable("Notes");
                notes.CreationOption = TableCreationOption.TableNotModified;
                provider.CreateSchema(notes, null);
                // The existing row gains the two tracking columns, and both are null: "1|old||" is
                // id, text and two empty values.
                Assert.Equal(new[] { "1|old||" }, Query(provider, "SELECT * FROM Notes"));

                SyncTable log = new SyncTable("Log");
                log.CreationOption = TableCreationOption.TableNotModified;
                // An unkeyed table can't be tracked, but with the Snapshot direction the same call
                // succeeds.
                Assert.Contains("has no primary key", Assert.Throws<SyncException>(() => provider.CreateSchema(log, null)).Message);
                log.SyncDirection = SyncDirection.Snapshot;
                provider.CreateSchema(log, null);
                // Only Notes is registered, so a snapshot table is never added to
                // __sysSyncArticles.
                Assert.Equal(new[] { "Notes" }, Query(provider, "SELECT TableName FROM __sysSyncArticles"));
            }
        }

        [Fact]
        public void TheClientIdIsCreatedOnceAndASetIdIsUsedForANewSubscription()
        {
            Guid clientId;
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                clientId = provider.ClientId;
                Assert.NotEqual(Guid.Empty, clientId);
                // Repeated reads on one provider return the same id, and a second provider on the
                // same file also gets it.
                Assert.Equal(clientId, provider.ClientId);
            }
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                Assert.Equal(clientId, provider.ClientId);
            }

            Guid set = Guid.NewGuid();
            // Deleting the file forces a fresh database, so the id set below starts a new
            // subscription.
            System.IO.File.Delete(File);
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                provider.ClientId = set;
                CreateTables(provider, "Orders");
                Assert.Equal(set, provider.ClientId);
                // The subscription is stored with the set id and an empty machine id.
                Assert.Equal(new[] { set + "|" + Guid.Empty }, Query(provider, "SELECT ClientId, MachineId FROM __sysSyncSubscriptions"));
            }
            // a subscription stored for another machine gets a new id, kept for the next read
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                clientId = provider.ClientId;
                Assert.NotEqual(Guid.Empty, clientId);
                Assert.NotEqual(set, clientId);
            }
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                // The replacement id is written back, so a later provider reads the same value.
                Assert.Equal(clientId, provider.ClientId);
            }
        }

        [Fact]
        public void AnchorsAreStoredPerTableAndKeptInTheFile()
        {
            // The sent anchor is the eight bytes of a long and the received anchor is three raw
            // bytes; the test only compares them byte for byte.
            SyncAnchor sent = new SyncAnchor(BitConverter.GetBytes(42L));
            SyncAnchor received = new SyncAnchor(new byte[] { 1, 2, 3 });
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                CreateTables(provider, "Orders", "Lines");
                // A tracked table with no stored anchor gives an anchor object whose IsNull is
                // true. A name that isn't tracked gives a null reference, and setting an anchor
                // for it throws.
                Assert.True(provider.GetTableSentAnchor("Orders").IsNull());
                provider.SetTableSentAnchor("Orders", sent);
                provider.SetTableReceivedAnchor("Orders", received);
                Assert.True(provider.GetTableSentAnchor("Lines").IsNull());
                Assert.Null(provider.GetTableSentAnchor("Unknown"));
                SyncException unknown = Assert.Throws<SyncException>(() => provider.SetTableReceivedAnchor("Unknown", received));
                Assert.Contains("ReceivedAnchor of table [Unknown]", unknown.Message);
            }
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                // Anchor lookup ignores square brackets and letter case in the table name.
                Assert.Equal(sent.Anchor, provider.GetTableSentAnchor("[Orders]").Anchor);
                Assert.Equal(sent.Anchor, provider.GetTableSentAnchor("orders").Anchor);
                Assert.Equal(received.Anchor, provider.GetTableReceivedAnchor("Orders").Anchor);
            }
        }

        [Fact]
        public void TheDatabaseFileIsCreatedOnFirstUseUnlessTurnedOffAndReleasedOnDispose()
        {
            // With the second argument false, the provider won't create the file, so the first
            // ClientId read fails and no file appears.
            SqlCeClientSyncProvider off = new SqlCeClientSyncProvider("Data Source=" + File, false);
            Assert.Throws<SqlCeException>(() => off.ClientId);
            Assert.False(System.IO.File.Exists(File));
            off.Dispose();

            SqlCeClientSyncProvider provider = NewProvider();
            Assert.True(provider.CreateDatabaseIfNotExists);
            Assert.Equal("Data Source=" + File, provider.ConnectionString);
            CreateTables(provider, "Orders");
            Assert.True(System.IO.File.Exists(File));
            provider.Connection.Open();
            // An opened connection holds exactly one descriptor on the file. Dispose closes it and
            // clears Connection.
            Assert.Equal(1, OpenHandles());
            provider.Dispose();
            Assert.Equal(0, OpenHandles());
            Assert.Null(provider.Connection);
        }

        /// <summary>
        /// readlink comes from the C library and reads a /proc symlink, so these handle checks rely
        /// on a Linux procfs.
        /// </summary>
        [DllImport("libc")]
        private static extern int readlink(string path, byte[] target, int size);

        // the file descriptors of this process that are open on the database file
        private int OpenHandles()
        {
            // Each entry in /proc/self/fd links to the path its descriptor has open. readlink
            // writes that path without a terminator and returns its length, or -1 on error.
            // Math.Max turns -1 into an empty string, which never equals File.
            byte[] target = new byte[4096];
            return Directory.GetFiles("/proc/self/fd").Count(fd => File == Encoding.UTF8.GetString(target, 0, Math.Max(0, readlink(fd, target, target.Length))));
        }
    }
}
