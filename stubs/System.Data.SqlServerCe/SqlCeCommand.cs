// Stand-in for SQL Server Compact (System.Data.SqlServerCe): commands, their parameters, readers and the
// data adapter, run by SQLite (Mono.Data.Sqlite) on the connection's transaction. An error from SQLite
// reaches the caller as SqlCeException.
using System.Collections;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// A SQL statement on a SqlCeConnection.
    /// </summary>
    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex AlterConstraint = new Regex(
            @"^\s*ALTER\s+TABLE\s+(?<table>\S+)\s+(?:ADD\s+CONSTRAINT\s+(?<name>\S+)\s+FOREIGN\s+KEY\b.*?\bREFERENCES\s+(?<parent>[^\s(]+)|DROP\s+CONSTRAINT\s+(?<name>\S+))",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex RowsAffected = new Regex(@"^\s*(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase);

        private static readonly Regex RowGuidColumn = new Regex(@"(?<!/\*)\bROWGUIDCOL\b", RegexOptions.IgnoreCase);

        // the text columns of CREATE TABLE and ALTER TABLE, which SQL Server Compact compares without regard to case
        private static readonly Regex TextColumn = new Regex(@"(?<=^\s*(?:CREATE|ALTER)\s+TABLE\b.*[\w\]""]\s+)(?:nchar|nvarchar|ntext)\b(?:\s*\(\s*\d+\s*\))?",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly SqliteCommand m_sqlite = new SqliteCommand();

        private DbDataReader m_reader;

        public SqlCeCommand()
        {
            Parameters = new SqlCeParameterCollection(m_sqlite.Parameters);
        }

        public override string CommandText { get; set; }

        public override int CommandTimeout { get; set; }

        /// <summary>
        /// Run never reads CommandType, so every command runs as SQL text; the real SqlCeCommand
        /// also honours TableDirect, which opens a table by its name.
        /// </summary>
        public override CommandType CommandType { get; set; }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new SqlCeConnection Connection { get; set; }

        public new SqlCeTransaction Transaction { get; set; }

        public new SqlCeParameterCollection Parameters { get; private set; }

        protected override DbConnection DbConnection
        {
            get
            {
                return Connection;
            }
            set
            {
                Connection = (SqlCeConnection)value;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get
            {
                return Transaction;
            }
            set
            {
                Transaction = (SqlCeTransaction)value;
            }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get
            {
                return m_sqlite.Parameters;
            }
        }

        public override void Cancel()
        {
            m_sqlite.Cancel();
        }

        /// <summary>
        /// SQLite prepares each statement when it runs.
        /// </summary>
        public override void Prepare()
        {
        }

        public override int ExecuteNonQuery()
        {
            return Run(command =>
            {
                // An ALTER TABLE that adds a foreign key constraint or drops a constraint does not
                // reach SQLite here but goes to the connection's AlterConstraint and returns -1;
                // SQL Server Compact runs such statements itself.
                Match alter = AlterConstraint.Match(command.CommandText);
                if (alter.Success)
                {
                    Connection.AlterConstraint(alter);
                    return -1;
                }
                int rows = command.ExecuteNonQuery();
                return RowsAffected.IsMatch(command.CommandText) ? rows : -1;
            });
        }

        public override object ExecuteScalar()
        {
            return Run(command => command.ExecuteScalar());
        }

        public new SqlCeDataReader ExecuteReader()
        {
            return new SqlCeDataReader(ExecuteDbDataReader(CommandBehavior.Default));
        }

        protected override DbParameter CreateDbParameter()
        {
            return m_sqlite.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return m_reader = Run(command => command.ExecuteReader(behavior));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_sqlite.Dispose();
            }
            base.Dispose(disposing);
        }

        internal int Fill(DataTable dataTable)
        {
            return Run(command => new SqliteDataAdapter(command).Fill(dataTable));
        }

        /// <summary>
        /// Runs the statement on SQLite, in the connection's transaction, with the INFORMATION_SCHEMA
        /// views filled when it reads them. While a reader that the command opened is still open, the
        /// statement runs on a copy of the command, as SQLite does not run a command twice at once.
        /// </summary>
        private T Run<T>(Func<SqliteCommand, T> run)
        {
            SqliteCommand command = null != m_reader && !m_reader.IsClosed ? (SqliteCommand)m_sqlite.Clone() : m_sqlite;
            command.Connection = Connection.Sqlite;
            // ROWGUIDCOL is turned into an SQL comment, so SQLite creates the column without the
            // row GUID mark that SQL Server Compact keeps. The lookbehind leaves a ROWGUIDCOL
            // already inside such a comment alone, and only after this do the text columns gain
            // COLLATE NOCASE.
            command.CommandText = TextColumn.Replace(RowGuidColumn.Replace(CommandText, "/*ROWGUIDCOL*/"), "$0 COLLATE NOCASE");
            try
            {
                if (0 <= CommandText.IndexOf("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
                {
                    Connection.FillInformationSchema();
                }
                return run(command);
            }
            catch (SqliteException e)
            {
                throw new SqlCeException(e.Message, e);
            }
            finally
            {
                if (m_sqlite != command)
                {
                    command.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// A parameter of a SqlCeCommand.
    /// </summary>
    public sealed class SqlCeParameter
    {
        private readonly DbParameter m_parameter;

        internal SqlCeParameter(DbParameter parameter)
        {
            m_parameter = parameter;
        }

        public string ParameterName
        {
            get
            {
                return m_parameter.ParameterName;
            }
        }

        public object Value
        {
            get
            {
                return m_parameter.Value;
            }
            set
            {
                m_parameter.Value = value;
            }
        }

        public byte Precision
        {
            get
            {
                return m_parameter.Precision;
            }
            set
            {
                m_parameter.Precision = value;
            }
        }

        public byte Scale
        {
            get
            {
                return m_parameter.Scale;
            }
            set
            {
                m_parameter.Scale = value;
            }
        }
    }

    /// <summary>
    /// The parameters of a SqlCeCommand. SQLite binds each value by its type, so the SqlDbType and size
    /// that the caller gives are not needed.
    /// </summary>
    public sealed class SqlCeParameterCollection : IEnumerable
    {
        private readonly SqliteParameterCollection m_parameters;

        internal SqlCeParameterCollection(SqliteParameterCollection parameters)
        {
            m_parameters = parameters;
        }

        public SqlCeParameter this[string parameterName]
        {
            get
            {
                return new SqlCeParameter(m_parameters[parameterName]);
            }
        }

        public SqlCeParameter Add(string parameterName, SqlDbType type)
        {
            return new SqlCeParameter(m_parameters[m_parameters.Add(new SqliteParameter(parameterName))]);
        }

        public SqlCeParameter Add(string parameterName, SqlDbType type, int size)
        {
            return Add(parameterName, type);
        }

        public SqlCeParameter AddWithValue(string parameterName, object value)
        {
            SqlCeParameter parameter = Add(parameterName, SqlDbType.Variant);
            parameter.Value = value;
            return parameter;
        }

        public bool Contains(string parameterName)
        {
            return m_parameters.Contains(parameterName);
        }

        public void Clear()
        {
            m_parameters.Clear();
        }

        public IEnumerator GetEnumerator()
        {
            foreach (DbParameter parameter in m_parameters)
            {
                yield return new SqlCeParameter(parameter);
            }
        }
    }

    /// <summary>
    /// Reads the rows of a query.
    /// </summary>
    public sealed class SqlCeDataReader : IDisposable
    {
        private readonly DbDataReader m_reader;

        internal SqlCeDataReader(DbDataReader reader)
        {
            m_reader = reader;
        }

        public bool Read()
        {
            return m_reader.Read();
        }

        public bool IsDBNull(int ordinal)
        {
            return m_reader.IsDBNull(ordinal);
        }

        public object GetValue(int ordinal)
        {
            return m_reader.GetValue(ordinal);
        }

        public string GetString(int ordinal)
        {
            return m_reader.GetString(ordinal);
        }

        public int GetInt32(int ordinal)
        {
            return m_reader.GetInt32(ordinal);
        }

        public Guid GetGuid(int ordinal)
        {
            return m_reader.GetGuid(ordinal);
        }

        public long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return m_reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public void Close()
        {
            m_reader.Close();
        }

        public void Dispose()
        {
            m_reader.Dispose();
        }
    }

    /// <summary>
    /// Fills a DataTable with the rows of its select command.
    /// </summary>
    public sealed class SqlCeDataAdapter : IDisposable
    {
        private readonly SqlCeCommand m_selectCommand;

        public SqlCeDataAdapter(SqlCeCommand selectCommand)
        {
            m_selectCommand = selectCommand;
        }

        public int Fill(DataTable dataTable)
        {
            return m_selectCommand.Fill(dataTable);
        }

        public void Dispose()
        {
        }
    }
}
