/*
 * Gives each test its own SQL Server Compact file, builds the two-table Orders/Lines schema
 * through the sync provider, and runs raw SQL on the provider's connection. Tests get a provider
 * from NewProvider and call CreateTables before Execute or GetChanges. xUnit calls Dispose after
 * each test, which deletes the file. Execute and Query open and close the provider's connection
 * around their work, so they expect it to be closed when called.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServerCe;

namespace Backend.Tests
{
    /// <summary>
    /// A client database file of its own for each test, and the schema of two related tables.
    /// </summary>
    public abstract class SyncFixture : IDisposable
    {
        /// <summary>
        /// The name comes from a new Guid for each fixture instance, and xUnit builds one instance
        /// per test, so tests do not share a database file.
        /// </summary>
        protected readonly string File = Path.Combine(Path.GetTempPath(), "sync-" + Guid.NewGuid().ToString("N") + ".sdf");

        protected SqlCeClientSyncProvider NewProvider()
        {
            // Each call makes a new provider over the same file, so the data stays the same across
            // providers within one test.
            return new SqlCeClientSyncProvider("Data Source=" + File);
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file does not exist.
            System.IO.File.Delete(File);
        }

        /// <summary>
        /// Orders (id int key, name nvarchar(50), amount numeric, created datetime) and
        /// Lines (orderId, line: key; qty) with a foreign key to Orders.
        /// </summary>
        protected static SyncSchema Schema()
        {
            SyncSchema schema = new SyncSchema();
            DataTable orders = schema.SchemaDataSet.Tables.Add("Orders");
            orders.Columns.Add("id", typeof(int)).AllowDBNull = false;
            orders.Columns.Add("name", typeof(string)).MaxLength = 50;
            orders.Columns.Add("amount", typeof(decimal));
            orders.Columns.Add("created", typeof(DateTime));
            orders.PrimaryKey = new[] { orders.Columns["id"] };
            DataTable lines = schema.SchemaDataSet.Tables.Add("Lines");
            lines.Columns.Add("orderId", typeof(int));
            lines.Columns.Add("line", typeof(short));
            lines.Columns.Add("qty", typeof(int));
            // Lines is keyed on two columns, so a Lines tombstone holds orderId and line.
            lines.PrimaryKey = new[] { lines.Columns["orderId"], lines.Columns["line"] };
            // The constraint refers to Orders' id column, so Orders must be added to the schema
            // before Lines.
            lines.Constraints.Add("FK_Lines_Orders", orders.Columns["id"], lines.Columns["orderId"]);
            return schema;
        }

        protected static void CreateTables(SqlCeClientSyncProvider provider, params string[] tables)
        {
            SyncSchema schema = Schema();
            foreach (string table in tables)
            {
                // Only the named tables are created from the shared schema, so a test can create
                // Orders alone.
                provider.CreateSchema(new SyncTable(table), schema);
            }
        }

        /// <summary>
        /// Runs statements on the provider's connection, as an application changes its data.
        /// </summary>
        protected static void Execute(SqlCeClientSyncProvider provider, params string[] statements)
        {
            IDbConnection connection = provider.Connection;
            // Statements run in order with no transaction. A failing statement throws and skips
            // the rest, and the finally block still closes the connection.
            connection.Open();
            try
            {
                foreach (string statement in statements)
                {
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = statement;
                        command.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// The rows of a query on the provider's connection, each as its values joined by '|'.
        /// </summary>
        protected static List<string> Query(SqlCeClientSyncProvider provider, string query)
        {
            List<string> rows = new List<string>();
            IDbConnection connection = provider.Connection;
            connection.Open();
            try
            {
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    using (IDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            object[] values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            // Values are joined by '|', and a DBNull prints as empty. A count(*)
                            // row reads as its number, such as "1".
                            rows.Add(string.Join("|", values));
                        }
                    }
                }
            }
            finally
            {
                connection.Close();
            }
            return rows;
        }
    }
}
