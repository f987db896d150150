/*
 * Creates an Orders table in a client database through the client sync provider and changes its
 * rows in two batches. It prints the changes that GetChanges reports, then applies a server change
 * set that collides with a client edit on row 3 and prints the rows left. The provider's one
 * connection is shared: Execute opens and closes it around each batch, and the final query opens
 * it again. The order of calls matters: the schema exists before any statement, AcceptChanges
 * falls between the two batches, the sent anchor is set after reading the changes, and the
 * conflict handler is attached before ApplyChanges.
 */
using System;
using System.Data;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServerCe;

namespace SyncDemo
{
    /// <summary>
    /// Does a sync agent's part on a client database file: creates a table from a schema, changes rows
    /// locally, gets the changes and applies a server change set with one conflict.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exit code 2 marks a wrong argument count; the one argument is the database file,
            // pasted as it stands into the connection string.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SyncDemo <database file>");
                return 2;
            }
            using (SqlCeClientSyncProvider provider = new SqlCeClientSyncProvider("Data Source=" + args[0]))
            {
                SyncSchema schema = new SyncSchema();
                DataTable orders = schema.SchemaDataSet.Tables.Add("Orders");
                orders.Columns.Add("id", typeof(int)).AllowDBNull = false;
                orders.Columns.Add("name", typeof(string)).MaxLength = 50;
                orders.PrimaryKey = new[] { orders.Columns["id"] };
                SyncTable table = new SyncTable("Orders");
                // With this option a rerun drops the table left by an earlier run, so each run
                // starts from an empty Orders table.
                table.CreationOption = TableCreationOption.DropExistingOrCreateNewTable;
                provider.CreateSchema(table, schema);
                Console.WriteLine("client {0}: table Orders created", provider.ClientId);

                Execute(provider, "INSERT INTO Orders (id, name) VALUES (1, 'one')", "INSERT INTO Orders (id, name) VALUES (2, 'two')");
                provider.AcceptChanges("Orders");
                // On top of rows 1 'one' and 2 'two', row 1 is renamed, row 2 deleted and row 3
                // added.
                Execute(provider, "UPDATE Orders SET name = 'client one' WHERE id = 1", "DELETE FROM Orders WHERE id = 2",
                                  "INSERT INTO Orders (id, name) VALUES (3, 'three')");

                SyncContext changes = provider.GetChanges("Orders");
                Console.WriteLine("changes since the last sync:");
                foreach (DataRow row in changes.DataSet.Tables["Orders"].Rows)
                {
                    // A deleted DataRow has no Current version and reading it throws, so the
                    // deleted row 2 is printed from its Original values.
                    DataRowVersion version = DataRowState.Deleted == row.RowState ? DataRowVersion.Original : DataRowVersion.Current;
                    Console.WriteLine("  {0} {1} {2}", row.RowState, row["id", version], row["name", version]);
                }
                provider.SetTableSentAnchor("Orders", changes.NewAnchor);

                // the server changed row 3 too, and adds row 10
                DataSet server = orders.DataSet.Clone();
                // Clone copies only the schema. Row 3 is added and accepted as 'before', then
                // renamed, so it reaches ApplyChanges as a Modified row from 'before' to 'server
                // three'; row 10 stays Added.
                server.Tables["Orders"].Rows.Add(3, "before").AcceptChanges();
                server.Tables["Orders"].Rows[0]["name"] = "server three";
                server.Tables["Orders"].Rows.Add(10, "server ten");
                // Row 3 is edited on the client again, so both sides now hold a change to it and
                // applying the server's row conflicts.
                Execute(provider, "UPDATE Orders SET name = 'client three' WHERE id = 3");
                provider.ApplyChangeFailed += (sender, e) =>
                {
                    Console.WriteLine("conflict {0} on row {1}: the server wins", e.Conflict.ConflictType, e.Conflict.ServerChange.Rows[0]["id"]);
                    // RetryWithForceWrite asks the provider to write the server's row over the
                    // client's, so the server's version of row 3 is kept.
                    e.Action = ApplyAction.RetryWithForceWrite;
                };
                SyncContext applied = provider.ApplyChanges("Orders", server, new SyncAnchor(BitConverter.GetBytes(1L)));
                Console.WriteLine("server changes applied: {0}", applied.GroupProgress.FindTableProgress("Orders").ChangesApplied);

                // Execute closed the connection, so it is opened again for the final read.
                provider.Connection.Open();
                using (IDbCommand command = provider.Connection.CreateCommand())
                {
                    command.CommandText = "SELECT id, name FROM Orders ORDER BY id";
                    using (IDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Console.WriteLine("  row {0}: {1}", reader[0], reader[1]);
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs each statement in the given order as a non-query on its own command, between one
        /// Open and one Close of the provider's connection; the statements are literal SQL with no
        /// parameters.
        /// </summary>
        private static void Execute(SqlCeClientSyncProvider provider, params string[] statements)
        {
            provider.Connection.Open();
            foreach (string statement in statements)
            {
                using (IDbCommand command = provider.Connection.CreateCommand())
                {
                    command.CommandText = statement;
                    command.ExecuteNonQuery();
                }
            }
            provider.Connection.Close();
        }
    }
}
