/*
 * Tests of the client sync provider's change tracking on a SQL Server Compact file. Each test
 * builds tables through the fixture, changes rows with plain SQL, and reads the changes back with
 * GetChanges. A table's sent anchor marks where the returned window of changes starts. The tests
 * move it with SetTableSentAnchor, AcceptChanges or a group's LastSentAnchor, then check which
 * rows fall inside the window. Changes turns each changed row into a state:values string, so a
 * whole table's changes compare as one list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServerCe;
using Xunit;

namespace Backend.Tests
{
    public class ChangeTrackingTests : SyncFixture
    {
        /// <summary>
        /// Each row of the table's changes as state:values, the values of a deleted row its original ones.
        /// </summary>
        internal static List<string> Changes(SyncContext context, string table)
        {
            // A deleted row's Current version cannot be read, so its Original version supplies the
            // values. A null column joins as an empty string, so row 2, with no amount or created
            // value, reads "Added:2|two||".
            return context.DataSet.Tables[table].Rows.Cast<DataRow>().Select(row => row.RowState + ":" + string.Join("|",
                row.Table.Columns.Cast<DataColumn>().Select(c => row[c, DataRowState.Deleted == row.RowState ? DataRowVersion.Original : DataRowVersion.Current])))
                .ToList();
        }

        [Fact]
        public void GetChangesReturnsTheRowsChangedSinceTheSentAnchor()
        {
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                // The three handlers record the order of the provider's events. The later
                // assertion checks that selecting comes first, then the insert, update and delete
                // stages, with selected last.
                List<string> events = new List<string>();
                provider.SelectingChanges += (s, e) => events.Add("selecting");
                provider.ChangesSelected += (s, e) => events.Add("selected");
                provider.SyncProgress += (s, e) => events.Add(e.SyncStage.ToString());
                CreateTables(provider, "Orders");
                // Row 1 is updated before any anchor is sent, so it comes back once, as Added with
                // its updated name ONE, rather than as Added and then Modified.
                Execute(provider, "INSERT INTO Orders (id, name, amount, created) VALUES (1, 'one', 1.5, '2020-01-02 03:04:05')",
                                  "INSERT INTO Orders (id, name) VALUES (2, 'two')", "INSERT INTO Orders (id, name) VALUES (3, 'three')",
                                  "UPDATE Orders SET name = 'ONE' WHERE id = 1");

                SyncContext first = provider.GetChanges("Orders");
                // The created value is printed by DateTime.ToString in the current culture, so the
                // expected 01/02/2020 03:04:05 matches a culture that writes the month first.
                Assert.Equal(new[] { "Added:1|ONE|1.5|01/02/2020 03:04:05", "Added:2|two||", "Added:3|three||" }, Changes(first, "Orders"));
                Assert.Equal(new[] { "selecting", "EnumeratingInserts", "EnumeratingUpdates", "EnumeratingDeletes", "selected" }, events);

                // Sending the first anchor moves the start of the window, so the next GetChanges
                // returns only changes made after it.
                provider.SetTableSentAnchor("Orders", first.NewAnchor);
                // This window holds an update of row 1, a delete of row 2, and an insert then
                // update of row 4. Row 4 comes back as one Added row with its latest name, row 1
                // as Modified, and row 2 as a Deleted row that carries only its key.
                Execute(provider, "UPDATE Orders SET amount = 2 WHERE id = 1", "DELETE FROM Orders WHERE id = 2",
                                  "INSERT INTO Orders (id, name) VALUES (4, 'four')", "UPDATE Orders SET name = 'FOUR' WHERE id = 4");
                // the table's name in another case names the same table
                SyncContext second = provider.GetChanges(new[] { "orders" });
                Assert.Equal(new[] { "Added:4|FOUR||", "Modified:1|ONE|2|01/02/2020 03:04:05", "Deleted:2|||" }, Changes(second, "orders"));
                // The progress for the lowercase table name counts 1 insert and 1 delete; the
                // update of row 1 is counted in neither.
                SyncTableProgress progress = second.GroupProgress.FindTableProgress("orders");
                Assert.Equal("1 1", progress.Inserts + " " + progress.Deletes);

                // A group built by hand passes the anchor directly. With the second anchor nothing
                // is new; with the first anchor the window again holds the three changes to rows
                // 1, 2 and 4.
                SyncGroupMetadata group = new SyncGroupMetadata();
                group.TablesMetadata.Add(new SyncTableMetadata("Orders"));
                group.TablesMetadata[0].LastSentAnchor = second.NewAnchor;
                Assert.Empty(Changes(provider.GetChanges(group, new SyncSession()), "Orders"));
                group.TablesMetadata[0].LastSentAnchor = first.NewAnchor;
                Assert.Equal(3, Changes(provider.GetChanges(group, new SyncSession()), "Orders").Count);
            }
        }

        [Fact]
        public void AChangeMadeWhileTheAnchorIsSentFallsInTheNextWindow()
        {
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                CreateTables(provider, "Orders");
                Execute(provider, "INSERT INTO Orders (id, name) VALUES (1, 'one')");
                // This anchor is taken before row 2 is inserted, so row 2's change lies after it.
                SyncContext first = provider.GetChanges("Orders");
                Execute(provider, "INSERT INTO Orders (id, name) VALUES (2, 'two')");
                // Setting the sent anchor after the insert does not hide row 2, because the
                // anchor's value, not the moment it is sent, bounds the window.
                provider.SetTableSentAnchor("Orders", first.NewAnchor);

                SyncContext second = provider.GetChanges("Orders");
                Assert.Equal(new[] { "Added:2|two||" }, Changes(second, "Orders"));
                // Anchors are read here as Int64 from their bytes, and the second is larger than
                // the first.
                Assert.True(BitConverter.ToInt64(second.NewAnchor.Anchor, 0) > BitConverter.ToInt64(first.NewAnchor.Anchor, 0));
            }
        }

        [Fact]
        public void TombstonesCarryMultiColumnAndRowGuidKeys()
        {
            Guid rowGuid = Guid.NewGuid();
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                CreateTables(provider, "Orders", "Lines");
                // Visits has a three-column key of string, datetime and bit. Docs has no primary
                // key but has a ROWGUIDCOL. Prices is keyed on a money value that will be
                // negative, so the tombstones must hold each of these key kinds.
                Execute(provider, "CREATE TABLE Visits (who nvarchar(20) NOT NULL, at datetime NOT NULL, flag bit NOT NULL, n int, PRIMARY KEY (who, at, flag))",
                                  "CREATE TABLE Docs (rg uniqueidentifier ROWGUIDCOL NOT NULL, title nvarchar(20))",
                                  "CREATE TABLE Prices (price money NOT NULL PRIMARY KEY, label nvarchar(20))");
                provider.GetChanges(new[] { "Visits", "Docs", "Prices" });    // tracks the three tables
                // The guid is written as a hex binary literal of its ToByteArray bytes, and the
                // Docs assertion expects it to read back as the same Guid.
                Execute(provider, "INSERT INTO Lines (orderId, line, qty) VALUES (7, 2, 10)",
                                  "INSERT INTO Visits (who, at, flag, n) VALUES ('ann', '2021-05-06 07:08:09.123', 1, 1)",
                                  "INSERT INTO Docs (rg, title) VALUES (X'" + BitConverter.ToString(rowGuid.ToByteArray()).Replace("-", "") + "', 'doc')",
                                  "INSERT INTO Prices (price, label) VALUES (-3.25, 'refund')");
                // The inserts are accepted first, so the deletes are the only pending changes and
                // each table yields a single Deleted row.
                provider.AcceptChanges(new[] { "Lines", "Visits", "Docs", "Prices" });
                Execute(provider, "DELETE FROM Lines", "DELETE FROM Visits", "DELETE FROM Docs", "DELETE FROM Prices");

                SyncContext changes = provider.GetChanges(new[] { "Lines", "Visits", "Docs", "Prices" });
                // Only key columns survive in a tombstone, so qty, n, title and label read back
                // empty.
                Assert.Equal(new[] { "Deleted:7|2|" }, Changes(changes, "Lines"));
                Assert.Equal(new[] { "Deleted:ann|05/06/2021 07:08:09|True|" }, Changes(changes, "Visits"));
                // Changes prints only whole seconds, so this check shows that the datetime key
                // keeps its 123 milliseconds in the tombstone.
                Assert.Equal(123, ((DateTime)changes.DataSet.Tables["Visits"].Rows[0]["at", DataRowVersion.Original]).Millisecond);
                Assert.Equal(new[] { "Deleted:" + rowGuid + "|" }, Changes(changes, "Docs"));
                // The money key prints with four decimals, as -3.2500.
                Assert.Equal(new[] { "Deleted:-3.2500|" }, Changes(changes, "Prices"));
            }
        }

        [Fact]
        public void AcceptChangesMarksTheChangesSentAndCleansUpTheirTombstones()
        {
            using (SqlCeClientSyncProvider provider = NewProvider())
            {
                CreateTables(provider, "Orders");
                Execute(provider, "INSERT INTO Orders (id, name) VALUES (1, 'one')", "INSERT INTO Orders (id, name) VALUES (2, 'two')");
                // Both the inserts and the delete of row 1 are accepted, so GetChanges finds
                // nothing. Under the default retention, row 1's tombstone still stays in
                // __sysOCSDeletedRows.
                provider.AcceptChanges("Orders");
                Execute(provider, "DELETE FROM Orders WHERE id = 1");
                provider.AcceptChanges("Orders");
                Assert.Empty(Changes(provider.GetChanges("Orders"), "Orders"));
                Assert.Equal(new[] { "1" }, Query(provider, "SELECT count(*) FROM __sysOCSDeletedRows"));

                // With zero days of retention, accepting removes every tombstone, including row
                // 1's older one, so the count drops to zero instead of rising to two.
                provider.RetentionInDays = 0;
                Execute(provider, "DELETE FROM Orders WHERE id = 2");
                provider.AcceptChanges("Orders");
                Assert.Equal(new[] { "0" }, Query(provider, "SELECT count(*) FROM __sysOCSDeletedRows"));

                // AcceptChanges with an explicit anchor stores that anchor, here the bytes of 1L,
                // as the table's sent anchor.
                SyncAnchor anchor = new SyncAnchor(BitConverter.GetBytes(1L));
                provider.AcceptChanges("Orders", anchor);
                Assert.Equal(anchor.Anchor, provider.GetTableSentAnchor("Orders").Anchor);
            }
        }
    }
}
