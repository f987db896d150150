// Stand-in for SQL Server Compact (System.Data.SqlServerCe): its change tracking, done by SQLite triggers.
// A tracked table gets the columns __sysInsertTxBsn and __sysChangeTxBsn. Each change not made under
// SeTransactionFlags.SupressInternalTrackingLogic stamps the row with the current sequence number
// (__sysTrackingState.Bsn; insert: both columns, update: __sysChangeTxBsn), and each delete leaves a
// tombstone in __sysOCSDeletedRows whose __sysRK is the row key: the 16 bytes of the rowguid for
// INTTYPE_DML_MAXIMAL, else |int count|int length|bytes|... of the primary key columns. CurrentTxCsn moves
// the sequence on, so that the numbers handed out are greater than that of every change made before; the
// number is used as both BSN and CSN, and __sysTxCommitSequence stays empty.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public enum SETRACKINGTYPE
    {
        INTTYPE_DML_MINIMAL,
        INTTYPE_DML_MAXIMAL
    }

    [Flags]
    public enum SEOCSTRACKOPTIONS
    {
        TrackChanges = 1,
        DoAutoUpdateVersion = 2,
        ExcludeSystemColumns = 4,
        TrackSchemaChanges = 8
    }

    [Flags]
    public enum DbColumnFlags
    {
        isRowGuid = 1
    }

    /// <summary>
    /// Tracks the changes of tables, in the transaction it is given.
    /// </summary>
    public sealed class SqlCeChangeTracking : IDisposable
    {
        private const string SystemTables =
            "CREATE TABLE IF NOT EXISTS __sysOCSDeletedRows (__sysTName nvarchar(128) COLLATE NOCASE NOT NULL," +
            " __sysRK varbinary(8000) NOT NULL, __sysInsertTxCsn bigint NULL, __sysDeleteTxBsn bigint NOT NULL, __sysDeleteTime datetime NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS __sysTxCommitSequence (__sysTxBsn bigint NOT NULL, __sysTxCsn bigint NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS __sysTrackingState (Bsn bigint NOT NULL, Suppressed int NOT NULL);" +
            "INSERT INTO __sysTrackingState SELECT 1, 0 WHERE NOT EXISTS (SELECT * FROM __sysTrackingState);";

        // {0} table, {1} the sequence number, {2} tracked columns, {3} row key, {4} table as a string
        private const string Triggers =
            "CREATE TRIGGER [__sysI_{0}] AFTER INSERT ON [{0}] WHEN (SELECT Suppressed FROM __sysTrackingState) = 0 BEGIN" +
            " UPDATE [{0}] SET __sysInsertTxBsn = {1}, __sysChangeTxBsn = {1} WHERE rowid = NEW.rowid; END;" +
            "CREATE TRIGGER [__sysU_{0}] AFTER UPDATE OF {2} ON [{0}] WHEN (SELECT Suppressed FROM __sysTrackingState) = 0 BEGIN" +
            " UPDATE [{0}] SET __sysChangeTxBsn = {1} WHERE rowid = NEW.rowid; END;" +
            "CREATE TRIGGER [__sysD_{0}] AFTER DELETE ON [{0}] WHEN (SELECT Suppressed FROM __sysTrackingState) = 0 BEGIN" +
            " INSERT INTO __sysOCSDeletedRows VALUES ('{4}', {3}, OLD.__sysInsertTxBsn, {1}, datetime('now')); END;";

        private readonly SqlCeConnection m_connection;

        public SqlCeChangeTracking(SqlCeTransaction transaction)
        {
            m_connection = (SqlCeConnection)transaction.Connection;
        }

        /// <summary>
        /// Moves the sequence on and returns the number that the changes made from now on get.
        /// </summary>
        public long CurrentTxCsn
        {
            get
            {
                m_connection.Execute(SystemTables + "UPDATE __sysTrackingState SET Bsn = Bsn + 1");
                return Convert.ToInt64(m_connection.Query("SELECT Bsn FROM __sysTrackingState")[0][0]);
            }
        }

        public bool IsTableTracked(string tableName)
        {
            return 0 < m_connection.Query("SELECT 1 FROM main.sqlite_master WHERE type = 'trigger' AND name = @0 COLLATE NOCASE",
                "__sysI_" + tableName).Count;
        }

        public void EnableTracking(string tableName, SETRACKINGTYPE trackingType, SEOCSTRACKOPTIONS options)
        {
            SqlCeColumn[] columns = m_connection.GetColumns(tableName).Where(c => !c.Name.StartsWith("__sys", StringComparison.OrdinalIgnoreCase)).ToArray();
            SqlCeColumn[] key = columns.Where(c => SETRACKINGTYPE.INTTYPE_DML_MAXIMAL == trackingType ? c.RowGuid : 0 < c.PrimaryKey)
                                       .OrderBy(c => c.PrimaryKey).ToArray();
            if (0 == key.Length)
            {
                throw new SqlCeException("Table " + tableName + " has no row key to track its changes by.");
            }
            string rowKey = SETRACKINGTYPE.INTTYPE_DML_MAXIMAL == trackingType ? "OLD.[" + key[0].Name + "]"
                : "__sysRowKey(" + string.Join(", ", key.Select(c => "'" + c.DataType + "', OLD.[" + c.Name + "]")) + ")";
            m_connection.Execute(SystemTables +
                string.Format("ALTER TABLE [{0}] ADD COLUMN __sysInsertTxBsn bigint NULL; ALTER TABLE [{0}] ADD COLUMN __sysChangeTxBsn bigint NULL;", tableName) +
                string.Format(Triggers, tableName, "(SELECT Bsn FROM __sysTrackingState)",
                    string.Join(", ", columns.Select(c => "[" + c.Name + "]")), rowKey, tableName.Replace("'", "''")));
        }

        public void DisableTracking(string tableName)
        {
            m_connection.Execute(string.Format(
                "DROP TRIGGER [__sysI_{0}]; DROP TRIGGER [__sysU_{0}]; DROP TRIGGER [__sysD_{0}];" +
                "DELETE FROM __sysOCSDeletedRows WHERE __sysTName = @0;" +
                "ALTER TABLE [{0}] DROP COLUMN __sysInsertTxBsn; ALTER TABLE [{0}] DROP COLUMN __sysChangeTxBsn;", tableName), tableName);
        }

        /// <summary>
        /// Drops the tombstones of the table that every table has sent (below leastSyncCsn and csn) and
        /// that are older than the retention.
        /// </summary>
        public void CleanupMetadata(string tableName, int retentionInDays, long csn, long leastSyncCsn)
        {
            m_connection.Execute("DELETE FROM __sysOCSDeletedRows WHERE __sysTName = @0 AND __sysDeleteTxBsn < @1" +
                                 " AND __sysDeleteTime <= datetime('now', @2)",
                tableName, Math.Min(csn, leastSyncCsn), "-" + retentionInDays + " days");
        }

        /// <summary>
        /// Does nothing in this stub. In SQL Server Compact, Dispose releases the resources the
        /// tracking object holds.
        /// </summary>
        public void Dispose()
        {
        }

        internal static void Suppress(SqlCeConnection connection, bool suppress)
        {
            if (connection.TableExists("__sysTrackingState"))
            {
                connection.Execute("UPDATE __sysTrackingState SET Suppressed = @0", suppress ? 1 : 0);
            }
        }
    }

    /// <summary>
    /// __sysRowKey(type, value, ...): packs the key columns of a deleted row as the sync provider
    /// unpacks them: |int count|int length|bytes|... with the bytes of each SQL Server Compact type.
    /// </summary>
    [SqliteFunction(Name = "__sysRowKey", Arguments = -1, FuncType = FunctionType.Scalar)]
    public sealed class RowKeyFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            using (MemoryStream key = new MemoryStream())
            {
                key.Write(BitConverter.GetBytes(args.Length / 2), 0, 4);
                for (int i = 0; i < args.Length; i += 2)
                {
                    byte[] bytes = GetBytes((string)args[i], args[i + 1]);
                    key.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                    key.Write(bytes, 0, bytes.Length);
                }
                return key.ToArray();
            }
        }

        private static byte[] GetBytes(string dataType, object value)
        {
            if (null == value || DBNull.Value == value)
            {
                return new byte[0];
            }
            switch (dataType)
            {
                case "int":
                    return BitConverter.GetBytes(Convert.ToInt32(value));
                case "bigint":
                    return BitConverter.GetBytes(Convert.ToInt64(value));
                case "smallint":
                    return BitConverter.GetBytes(Convert.ToInt16(value));
                case "tinyint":
                    return new byte[] { Convert.ToByte(value) };
                case "bit":
                    return new byte[] { (byte)(Convert.ToBoolean(value) ? 1 : 0), 0 };
                case "float":
                    return BitConverter.GetBytes(Convert.ToDouble(value));
                case "real":
                    return BitConverter.GetBytes(Convert.ToSingle(value));
                case "nchar":
                case "nvarchar":
                    return Encoding.Unicode.GetBytes(Convert.ToString(value));
                case "money":
                    // a 64-bit two's-complement count of ten-thousandths
                    return BitConverter.GetBytes(decimal.ToInt64(Convert.ToDecimal(value, CultureInfo.InvariantCulture) * 10000));
                case "numeric":
                {
                    int[] bits = decimal.GetBits(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
                    byte[] bytes = new byte[19];
                    bytes[1] = (byte)(bits[3] >> 16);
                    bytes[2] = (byte)(0 <= bits[3] ? 1 : 0);
                    Buffer.BlockCopy(bits, 0, bytes, 3, 12);
                    return bytes;
                }
                case "datetime":
                {
                    uint time;
                    int days;
                    NativeMethods.PackDateTime(Convert.ToDateTime(value, CultureInfo.InvariantCulture), out time, out days);
                    return BitConverter.GetBytes(time).Concat(BitConverter.GetBytes(days)).ToArray();
                }
                default:
                    return (byte[])value;
            }
        }
    }
}
