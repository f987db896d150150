// Stand-in for SQL Server Compact (System.Data.SqlServerCe), the maker's engine, which is not served and
// runs on Windows only: the members that the client sync provider calls, written from its calls, with the
// SQL work handed on to SQLite through Mono.Data.Sqlite. What SQLite does not take as the provider writes
// it, this stand-in supplies: text columns that compare without regard to case, the INFORMATION_SCHEMA
// views, ALTER TABLE ... ADD/DROP CONSTRAINT (recorded in __sysConstraints so that the views show them,
// not enforced), the ROWGUIDCOL column property and the change tracking (SqlCeChangeTracking).
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// A connection to a database file, named by "Data Source=&lt;file&gt;".
    /// </summary>
    public sealed class SqlCeConnection : DbConnection
    {
        private const string InformationSchema =
            "ATTACH ':memory:' AS INFORMATION_SCHEMA;" +
            "CREATE TABLE INFORMATION_SCHEMA.TABLES (TABLE_NAME nvarchar COLLATE NOCASE);" +
            "CREATE TABLE INFORMATION_SCHEMA.COLUMNS (TABLE_NAME nvarchar COLLATE NOCASE, COLUMN_NAME nvarchar COLLATE NOCASE," +
            " ORDINAL_POSITION int, COLUMN_DEFAULT ntext, DATA_TYPE nvarchar, CHARACTER_MAXIMUM_LENGTH int," +
            " NUMERIC_PRECISION smallint, NUMERIC_SCALE smallint, COLUMN_FLAGS int);" +
            "CREATE TABLE INFORMATION_SCHEMA.INDEXES (TABLE_NAME nvarchar COLLATE NOCASE, COLUMN_NAME nvarchar, PRIMARY_KEY bit, ORDINAL_POSITION int);" +
            "CREATE TABLE INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS (CONSTRAINT_NAME nvarchar COLLATE NOCASE," +
            " CONSTRAINT_TABLE_NAME nvarchar COLLATE NOCASE, UNIQUE_CONSTRAINT_TABLE_NAME nvarchar COLLATE NOCASE);" +
            "CREATE TABLE INFORMATION_SCHEMA.TABLE_CONSTRAINTS (TABLE_NAME nvarchar COLLATE NOCASE, CONSTRAINT_NAME nvarchar, CONSTRAINT_TYPE nvarchar);";

        private const string FillTables =
            "DELETE FROM INFORMATION_SCHEMA.TABLES; DELETE FROM INFORMATION_SCHEMA.COLUMNS; DELETE FROM INFORMATION_SCHEMA.INDEXES;" +
            "DELETE FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS; DELETE FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS;" +
            "INSERT INTO INFORMATION_SCHEMA.TABLES SELECT name FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!';";

        private const string FillConstraints =
            "INSERT INTO INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS SELECT * FROM __sysConstraints" +
            " WHERE CONSTRAINT_TABLE_NAME IN (SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES);" +
            "INSERT INTO INFORMATION_SCHEMA.TABLE_CONSTRAINTS SELECT CONSTRAINT_TABLE_NAME, CONSTRAINT_NAME, 'FOREIGN KEY'" +
            " FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS;";

        private SqliteConnection m_sqlite;

        static SqlCeConnection()
        {
            SqliteFunction.RegisterFunction(typeof(RowKeyFunction));
        }

        public SqlCeConnection()
        {
            ConnectionString = string.Empty;
        }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }

        /// <summary>
        /// The path of the database file.
        /// </summary>
        public override string Database
        {
            get
            {
                return DataSourceOf(ConnectionString);
            }
        }

        public override string DataSource
        {
            get
            {
                return Database;
            }
        }

        public override string ServerVersion
        {
            get
            {
                return "3.5";
            }
        }

        public override ConnectionState State
        {
            get
            {
                return null != m_sqlite ? m_sqlite.State : ConnectionState.Closed;
            }
        }

        /// <summary>
        /// Tells this database from others: the full path of its file.
        /// </summary>
        public string DatabaseIdentifier
        {
            get
            {
                return Path.GetFullPath(Database);
            }
        }

        internal SqliteConnection Sqlite
        {
            get
            {
                return m_sqlite;
            }
        }

        public override void Open()
        {
            if (!File.Exists(Database))
            {
                throw new SqlCeException("The database file cannot be found. [ Data Source = " + Database + " ]");
            }
            // Only the Data Source key reaches SQLite, so other keys of the connection string,
            // such as a password, are ignored, unlike SqlCeConnection. A second Open creates a new
            // SQLite connection instead of throwing InvalidOperationException as SqlCeConnection
            // does.
            m_sqlite = new SqliteConnection("Data Source=" + Database);
            m_sqlite.Open();
            Execute(InformationSchema);
        }

        public override void Close()
        {
            if (null != m_sqlite)
            {
                m_sqlite.Dispose();
                m_sqlite = null;
            }
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("A connection holds one database file.");
        }

        public new SqlCeTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            // On a closed connection this fails with a NullReferenceException when the transaction
            // reads the null SQLite connection, where SqlCeConnection throws
            // InvalidOperationException.
            return new SqlCeTransaction(this, isolationLevel);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return BeginTransaction(isolationLevel);
        }

        public new SqlCeCommand CreateCommand()
        {
            SqlCeCommand command = new SqlCeCommand();
            command.Connection = this;
            return command;
        }

        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        /// <summary>
        /// Turns a failed HRESULT into the exception to throw; null for a success.
        /// </summary>
        public Exception ProcessResults(int hr, IntPtr pError, object owner)
        {
            // pError and owner are ignored, so the exception carries only the HRESULT and none of
            // the native error details that SqlCeConnection reads from pError.
            return NativeMethods.Failed(hr) ? new SqlCeException(string.Format("The operation failed: HRESULT 0x{0:X8}.", hr)) : null;
        }

        protected override void Dispose(bool disposing)
        {
            Close();
            base.Dispose(disposing);
        }

        internal static string DataSourceOf(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            object file;
            return builder.TryGetValue("Data Source", out file) ? (string)file : null;
        }

        internal int Execute(string sql, params object[] values)
        {
            using (SqliteCommand command = Command(sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        internal List<object[]> Query(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (SqliteCommand command = Command(sql, values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }

        internal bool TableExists(string table)
        {
            return 0 < Query("SELECT 1 FROM main.sqlite_master WHERE type = 'table' AND name = @0 COLLATE NOCASE", table).Count;
        }

        /// <summary>
        /// The columns of a table as the INFORMATION_SCHEMA.COLUMNS view shows them.
        /// </summary>
        internal List<SqlCeColumn> GetColumns(string table)
        {
            List<SqlCeColumn> columns = new List<SqlCeColumn>();
            List<object[]> sql = Query("SELECT sql FROM main.sqlite_master WHERE type = 'table' AND name = @0 COLLATE NOCASE", table);
            MatchCollection rowGuids = Regex.Matches(0 < sql.Count ? (string)sql[0][0] : "",
                @"(\w+)[\]""]?\s+uniqueidentifier\s*/\*ROWGUIDCOL\*/", RegexOptions.IgnoreCase);
            foreach (object[] row in Query("SELECT cid, name, type, dflt_value, pk FROM pragma_table_info(@0)", table))
            {
                Match type = Regex.Match((string)row[2], @"^\s*(\w+)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\))?");
                SqlCeColumn column = new SqlCeColumn();
                column.Name = (string)row[1];
                column.Ordinal = Convert.ToInt32(row[0]) + 1;
                column.Default = row[3];
                column.PrimaryKey = Convert.ToInt32(row[4]);
                column.DataType = type.Groups[1].Value.ToLowerInvariant();
                column.MaxLength = type.Groups[2].Success && !column.IsNumeric ? (object)int.Parse(type.Groups[2].Value)
                    : "ntext" == column.DataType ? 536870911 : "image" == column.DataType ? (object)1073741823 : DBNull.Value;
                column.Precision = column.IsNumeric ? (object)(type.Groups[2].Success ? int.Parse(type.Groups[2].Value) : 18) : DBNull.Value;
                column.Scale = column.IsNumeric ? (object)(type.Groups[3].Success ? int.Parse(type.Groups[3].Value) : 0) : DBNull.Value;
                foreach (Match rowGuid in rowGuids)
                {
                    column.RowGuid |= string.Equals(rowGuid.Groups[1].Value, column.Name, StringComparison.OrdinalIgnoreCase);
                }
                columns.Add(column);
            }
            return columns;
        }

        /// <summary>
        /// Fills the INFORMATION_SCHEMA views from SQLite's catalog, before a command that reads them.
        /// </summary>
        internal void FillInformationSchema()
        {
            Execute(FillTables + (TableExists("__sysConstraints") ? FillConstraints : string.Empty));
            foreach (object[] table in Query("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES"))
            {
                foreach (SqlCeColumn c in GetColumns((string)table[0]))
                {
                    Execute("INSERT INTO INFORMATION_SCHEMA.COLUMNS VALUES (@0, @1, @2, @3, @4, @5, @6, @7, @8)",
                        table[0], c.Name, c.Ordinal, c.Default, c.DataType, c.MaxLength, c.Precision, c.Scale,
                        c.RowGuid ? (int)DbColumnFlags.isRowGuid : 0);
                    if (0 < c.PrimaryKey)
                    {
                        Execute("INSERT INTO INFORMATION_SCHEMA.INDEXES VALUES (@0, @1, 1, @2)", table[0], c.Name, c.PrimaryKey);
                    }
                }
            }
        }

        /// <summary>
        /// ALTER TABLE ... ADD CONSTRAINT ... FOREIGN KEY ... REFERENCES ... records the foreign key;
        /// ALTER TABLE ... DROP CONSTRAINT ... removes its record.
        /// </summary>
        internal void AlterConstraint(Match alter)
        {
            string table = alter.Groups["table"].Value.Trim('[', ']', '"');
            string name = alter.Groups["name"].Value.Trim('[', ']', '"');
            if (alter.Groups["parent"].Success)
            {
                Execute("CREATE TABLE IF NOT EXISTS __sysConstraints (CONSTRAINT_NAME nvarchar(128) COLLATE NOCASE," +
                        " CONSTRAINT_TABLE_NAME nvarchar(128) COLLATE NOCASE, UNIQUE_CONSTRAINT_TABLE_NAME nvarchar(128) COLLATE NOCASE);" +
                        "INSERT INTO __sysConstraints VALUES (@0, @1, @2)", name, table, alter.Groups["parent"].Value.Trim('[', ']', '"'));
            }
            else if (!TableExists("__sysConstraints") ||
                     0 == Execute("DELETE FROM __sysConstraints WHERE CONSTRAINT_NAME = @0 AND CONSTRAINT_TABLE_NAME = @1", name, table))
            {
                throw new SqlCeException("The constraint " + name + " does not exist on table " + table + ".");
            }
        }

        private SqliteCommand Command(string sql, object[] values)
        {
            SqliteCommand command = new SqliteCommand(sql, m_sqlite);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@" + i, values[i]);
            }
            return command;
        }
    }

    /// <summary>
    /// A column of a table, as the INFORMATION_SCHEMA.COLUMNS view shows it.
    /// </summary>
    internal sealed class SqlCeColumn
    {
        public string Name;
        public string DataType;
        public int Ordinal;
        public int PrimaryKey;
        public bool RowGuid;
        public object Default;
        public object MaxLength;
        public object Precision;
        public object Scale;

        public bool IsNumeric
        {
            get
            {
                return "numeric" == DataType || "decimal" == DataType;
            }
        }
    }

    /// <summary>
    /// Creates database files.
    /// </summary>
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string m_connectionString;

        public SqlCeEngine(string connectionString)
        {
            m_connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            string file = SqlCeConnection.DataSourceOf(m_connectionString);
            if (File.Exists(file))
            {
                throw new SqlCeException("The database file already exists. [ Data Source = " + file + " ]");
            }
            // Creates an empty SQLite file, not an SQL Server Compact database, and every
            // connection-string key but Data Source is ignored.
            SqliteConnection.CreateFile(file);
        }

        /// <summary>
        /// Does nothing in this stub, since it holds no native engine to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// An error of the database engine.
    /// </summary>
    public class SqlCeException : DbException
    {
        public SqlCeException(string message)
            : base(message)
        {
        }

        public SqlCeException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
