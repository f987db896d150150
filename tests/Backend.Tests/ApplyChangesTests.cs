/*
 * Tests that SqlCeClientSyncProvider.ApplyChanges writes a server change set into a client Orders
 * table, against client edits made after a baseline. ServerChanges encodes each change in the
 * DataRow state: Added for inserts, Modified for updates, Deleted for deletes. ConflictingChanges
 * builds a client whose edits collide with the server's on every row. The tests then check the
 * counts and conflicts in the SyncContext progress, the rows left in the table, the anchor and the
 * change tracking. They cover the default resolution, ServerWins, ClientWins and a handler on
 * ApplyChangeFailed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServerCe;
using Xunit;

namespace Backend.Tests
{
    public class ApplyChangesTests : SyncFixture
    {
        /// <summary>
        /// A server change set of Orders: rows to add, to modify (id, new name) and to delete (id).
        /// </summary>
        private static DataSet ServerChanges(int[] added, object[][] modified, int[] deleted)
        {
            DataSet dataSet = new DataSet();
            DataTable orders = dataSet.Tables.Add("Orders");
            orders.Columns.Add("id", typeof(int));
            orders.Columns.Add("name", typeof(string));
            foreach (int id in added)
            {
                orders.Rows.Add(id, "server " + id);
            }
            foreach (object[] change in modified)
            {
                orders.Rows.Add(change[0], "before").AcceptChanges();
                // The row just added is the last one, so Count - 1 picks it, and setting name
                // turns it from Unchanged into Modified.
                orders.Rows[orders.Rows.Count - 1]["name"] = change[1];
            }
            foreach (int id in deleted)
            {
                orders.Rows.Add(id, "gone").AcceptChanges();
                // A deleted row keeps only its original values, so "gone" is what a handler sees
                // as the server's name for a delete.
                orders.Rows[orders.Rows.Count - 1].Delete();
            }
            return dataSet;
        }

        /// <summary>
        /// Rows 1, 2, 3 sent; then the client updates 1 and 2, deletes 3 and adds 5, and the server
        /// updates 1, deletes 2, updates 3 and adds 5.
        /// </summary>
        private SqlCeClientSyncProvider ConflictingChanges(out DataSet server)
        {
            SqlCeClientSyncProvider provider = NewProvider();
            CreateTables(provider, "Orders");
            Execute(provider, "INSERT INTO Orders (id, name) VALUES (1, 'one')", "INSERT INTO Orders (id, name) VALUES (2, 'two')",
                              "INSERT INTO Orders (id, name) VALUES (3, 'three')");
            // Marks rows 1 to 3 as already sent, so only the edits below count as client changes.
            provider.AcceptChanges("Orders");
            Execute(provider, "UPDATE Orders SET name = 'client 1' WHERE id = 1", "UPDATE Orders SET name = 'client 2' WHERE id = 2",
                              "DELETE FROM Orders WHERE id = 3", "INSERT INTO Orders (id, name) VALUES (5, 'client 5')");
            server = ServerChanges(new[] { 5 }, new[] { new object[] { 1, "server 1" }, new object[] { 3, "server 3" } }, new[] { 2 });
            return provider;
        }

        /// <summary>
        /// Formats the counts and lists each conflict's type with the id of its server row, in the
        /// order recorded; a row with a null id leaves only a trailing space after its type.
        /// </summary>
        private static string Outcome(SyncContext context)
        {
            SyncTableProgress progress = context.GroupProgress.FindTableProgress("Orders");
            return string.Format("applied {0}, failed {1}: {2}", progress.ChangesApplied, progress.ChangesFailed,
                string.Join(", ", progress.Conflicts.Select(c => c.ConflictType + " " + c.ServerChange.Rows[0]["id"])));
        }

        [Fact]
        public void ApplyChangesAppliesTheServerRowsAndSetsTheReceivedAnchor()
        {
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                CreateTables(provider, "Orders");
                Execute(provider, "INSERT INTO Orders (id, name) VALUES (1, 'one')", "INSERT INTO Orders (id, name) VALUES (3, 'three')");
                provider.AcceptChanges("Orders");
                List<string> events = new List<string>();
                provider.ApplyingChanges += (s, e) => events.Add("applying " + e.DataSet.Tables[0].Rows.Count);
                provider.ChangesApplied += (s, e) => events.Add("applied");
                provider.SyncProgress += (s, e) => events.Add(e.SyncStage.ToString());

                // Three rows: insert 10, update 1 and delete 3, all without conflict, since the
                // client changed nothing after AcceptChanges.
                SyncContext context = provider.ApplyChanges("Orders", ServerChanges(new[] { 10 }, new[] { new object[] { 1, "server 1" } }, new[] { 3 }),
                    new SyncAnchor(new byte[] { 9 }));
                Assert.Equal("applied 3, failed 0: ", Outcome(context));
                // The events run in a fixed order: ApplyingChanges sees all three rows first, then
                // the stages go deletes, inserts and updates, and ChangesApplied comes last.
                Assert.Equal(new[] { "applying 3", "ApplyingDeletes", "ApplyingInserts", "ApplyingUpdates", "applied" }, events);

                SyncGroupMetadata group = new SyncGroupMetadata();
                group.TablesMetadata.Add(new SyncTableMetadata("Orders"));
                group.NewAnchor = new SyncAnchor(new byte[] { 10 });
                // This overload takes the anchor from group.NewAnchor, so the received anchor
                // checked below is 10 from this call, not the 9 from the first.
                provider.ApplyChanges(group, ServerChanges(new[] { 11 }, new object[0][], new int[0]), new SyncSession());

                Assert.Equal(new[] { "1|server 1", "10|server 10", "11|server 11" }, Query(provider, "SELECT id, name FROM Orders ORDER BY id"));
                Assert.Equal(new byte[] { 10 }, provider.GetTableReceivedAnchor("Orders").Anchor);
                // Rows written by ApplyChanges must not come back as client changes, or the next
                // sync would upload them to the server.
                Assert.Empty(ChangeTrackingTests.Changes(provider.GetChanges("Orders"), "Orders"));

                // a column named like the system columns, but for its underscores, is applied too
                Execute(provider, "CREATE TABLE Flags (id int NOT NULL PRIMARY KEY, IsSystem bit)");
                DataSet flags = new DataSet();
                flags.Tables.Add("Flags").Columns.Add("id", typeof(int));
                flags.Tables[0].Columns.Add("IsSystem", typeof(bool));
                flags.Tables[0].Rows.Add(1, true);
                provider.ApplyChanges("Flags", flags, new SyncAnchor(new byte[] { 11 }));
                Assert.Equal(new[] { "1|True" }, Query(provider, "SELECT id, IsSystem FROM Flags"));

                // another provider's apply on the same database waits for this one's session to end
                using (SqlCeClientSyncProvider other = NewProvider())
                {
                    // The open session of the first provider holds the database, so the second
                    // provider's apply on another thread must block until EndTransaction.
                    provider.BeginTransaction(new SyncSession());
                    Task<SyncContext> waiting = Task.Run(() => other.ApplyChanges("Orders", ServerChanges(new[] { 12 }, new object[0][], new int[0]),
                        new SyncAnchor(new byte[] { 12 })));
                    // A 500 ms wait that returns false shows that the apply is still blocked, not
                    // that it failed.
                    Assert.False(waiting.Wait(500));
                    provider.EndTransaction(true, new SyncSession());
                    Assert.Equal("applied 1, failed 0: ", Outcome(waiting.Result));
                }
            }
        }

        [Fact]
        public void ConflictsAndErrorsAreRecordedInTheProgressByDefault()
        {
            DataSet server;
            using (SqlCeClientSyncProvider provider = ConflictingChanges(out server))
            {
                // A row with a null key cannot be inserted, so it becomes an ErrorsOccurred entry
                // rather than a conflict.
                server.Tables["Orders"].Rows.Add(DBNull.Value, "no key");
                SyncContext context = provider.ApplyChanges("Orders", server, new SyncAnchor(new byte[] { 1 }));

                // With no resolver actions set and no handler, nothing is applied and all five
                // entries are recorded. Deletes come first (2), then inserts (5 and the null-key
                // row), then updates (1 and 3), in the same stage order as the events in the first
                // test.
                Assert.Equal("applied 0, failed 5: ClientUpdateServerDeleteConflict 2, ClientInsertServerInsertConflict 5, ErrorsOccurred , " +
                             "ClientUpdateServerUpdateConflict 1, ClientDeleteServerUpdateConflict 3", Outcome(context));
                // Index 1 is the insert/insert conflict on row 5, by the order above.
                SyncConflict insertInsert = context.GroupProgress.FindTableProgress("Orders").Conflicts[1];
                Assert.Equal("client 5", insertInsert.ClientChange.Rows[0]["name"]);
                Assert.Contains("constraint", context.GroupProgress.FindTableProgress("Orders").Conflicts[2].ErrorMessage);
                // Every client row is left as the client had it, and row 3 stays deleted.
                Assert.Equal(new[] { "1|client 1", "2|client 2", "5|client 5" }, Query(provider, "SELECT id, name FROM Orders ORDER BY id"));
            }
        }

        [Fact]
        public void ServerWinsForcesTheServerRowForEachTypeOfConflict()
        {
            DataSet server;
            using (SqlCeClientSyncProvider provider = ConflictingChanges(out server))
            {
                SyncConflictResolver resolver = provider.ConflictResolver;
                // With all four conflict types set to ServerWins, all four server changes are
                // applied: row 2 is removed, row 3 is re-created, and rows 1 and 5 take the
                // server's names.
                resolver.ClientUpdateServerUpdateAction = resolver.ClientUpdateServerDeleteAction = ResolveAction.ServerWins;
                resolver.ClientDeleteServerUpdateAction = resolver.ClientInsertServerInsertAction = ResolveAction.ServerWins;
                SyncContext context = provider.ApplyChanges("Orders", server, new SyncAnchor(new byte[] { 1 }));

                Assert.Equal("applied 4, failed 0: ", Outcome(context));
                Assert.Equal(new[] { "1|server 1", "3|server 3", "5|server 5" }, Query(provider, "SELECT id, name FROM Orders ORDER BY id"));
                // the client's delete of row 3 is undone with its tombstone
                Assert.Equal(new[] { "0" }, Query(provider, "SELECT count(*) FROM __sysOCSDeletedRows"));

                // and so in a table tracked by its rowguid, and in one keyed by money
                Guid rowGuid = Guid.NewGuid();
                Execute(provider, "CREATE TABLE Docs (id int NOT NULL PRIMARY KEY, rg uniqueidentifier ROWGUIDCOL NOT NULL, title nvarchar(20))",
                                  "CREATE TABLE Prices (price money NOT NULL PRIMARY KEY, label nvarchar(20))");
                SyncTable docs = new SyncTable("Docs");
                docs.CreationOption = TableCreationOption.TableNotModified;
                // TableNotModified keeps the existing Docs table while the provider sets up its
                // tracking.
                provider.CreateSchema(docs, null);
                provider.GetChanges("Prices");    // tracks the table
                // The uniqueidentifier is written as a blob literal of Guid.ToByteArray's bytes,
                // so it matches the Guid column of the server row below.
                Execute(provider, "INSERT INTO Docs (id, rg, title) VALUES (1, X'" + BitConverter.ToString(rowGuid.ToByteArray()).Replace("-", "") + "', 'doc')",
                                  "INSERT INTO Prices (price, label) VALUES (-3.25, 'refund')");
                provider.AcceptChanges(new[] { "Docs", "Prices" });
                // The client deletes both rows after the baseline, while the server sends an
                // update of each, so both are client delete/server update conflicts resolved by
                // ServerWins.
                Execute(provider, "DELETE FROM Docs", "DELETE FROM Prices");
                DataSet serverDocs = new DataSet();
                DataTable table = serverDocs.Tables.Add("Docs");
                table.Columns.Add("id", typeof(int));
                table.Columns.Add("rg", typeof(Guid));
                table.Columns.Add("title", typeof(string));
                table.Rows.Add(1, rowGuid, "doc").AcceptChanges();
                table.Rows[0]["title"] = "server doc";
                table = serverDocs.Tables.Add("Prices");
                table.Columns.Add("price", typeof(decimal));
                table.Columns.Add("label", typeof(string));
                table.Rows.Add(-3.25m, "refund").AcceptChanges();
                // The key -3.25 is a negative money value, so the server row must find the
                // client's tombstone by a decimal key.
                table.Rows[0]["label"] = "server refund";
                provider.ApplyChanges(new[] { "Docs", "Prices" }, serverDocs, new SyncAnchor(new byte[] { 2 }));
                Assert.Equal(new[] { "1|server doc" }, Query(provider, "SELECT id, title FROM Docs"));
                Assert.Equal(new[] { "-3.25|server refund" }, Query(provider, "SELECT price, label FROM Prices"));
                // Rows restored by ServerWins must leave neither an insert nor a tombstone to
                // upload.
                SyncContext left = provider.GetChanges(new[] { "Docs", "Prices" });
                Assert.Empty(ChangeTrackingTests.Changes(left, "Docs"));
                Assert.Empty(ChangeTrackingTests.Changes(left, "Prices"));
            }
        }

        [Fact]
        public void FireEventLetsTheHandlerDecideAndClientWinsKeepsTheClientRow()
        {
            DataSet server;
            using (SqlCeClientSyncProvider provider = ConflictingChanges(out server))
            {
                List<string> seen = new List<string>();
                // Insert/insert is settled by ClientWins without raising ApplyChangeFailed, so
                // only the other three conflicts reach the handler.
                provider.ConflictResolver.ClientInsertServerInsertAction = ResolveAction.ClientWins;
                provider.ApplyChangeFailed += (s, e) =>
                {
                    seen.Add(e.Conflict.ConflictType + " " + e.Conflict.ServerChange.Rows[0]["name"]);
                    if (ConflictType.ClientUpdateServerUpdateConflict == e.Conflict.ConflictType)
                    {
                        Assert.Equal("client 1", e.Conflict.ClientChange.Rows[0]["name"]);
                        // RetryWithForceWrite makes row 1 take the server's value; the two
                        // conflicts the handler leaves alone stay failed.
                        e.Action = ApplyAction.RetryWithForceWrite;
                    }
                };
                SyncContext context = provider.ApplyChanges("Orders", server, new SyncAnchor(new byte[] { 1 }));

                // The server name of row 2 is "gone", the original value of the deleted DataRow.
                Assert.Equal(new[] { "ClientUpdateServerDeleteConflict gone", "ClientUpdateServerUpdateConflict server 1",
                                     "ClientDeleteServerUpdateConflict server 3" }, seen);
                // The ClientWins conflict on row 5 still counts as failed and is listed, while the
                // forced update of row 1 is the one change applied.
                Assert.Equal("applied 1, failed 3: ClientUpdateServerDeleteConflict 2, ClientInsertServerInsertConflict 5, " +
                             "ClientDeleteServerUpdateConflict 3", Outcome(context));
                Assert.Equal(new[] { "1|server 1", "2|client 2", "5|client 5" }, Query(provider, "SELECT id, name FROM Orders ORDER BY id"));
            }
        }
    }
}
