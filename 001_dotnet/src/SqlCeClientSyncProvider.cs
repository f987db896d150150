/*
 * Connects a SQL Server Compact database file to a sync session. GetChanges reads the tracked
 * inserts, updates and deletes committed since each table's sent anchor and returns them in a
 * DataSet. ApplyChanges writes incoming rows back, deletes first from the last table to the first,
 * then inserts and updates from the first on, resolving conflicts through ConflictResolver or the
 * ApplyChangeFailed event. CreateSchema builds tables and foreign keys and turns on tracking, with
 * per-table anchors kept in __sysSyncArticles. BeginTransaction and EndTransaction are reference
 * counted, so nested public calls share one connection, lock and transaction.
 */
#define CODE_ANALYSIS
#pragma warning disable 1591

namespace Microsoft.Synchronization.Data.SqlServerCe
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Data.SqlServerCe;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Client synchronization provider for SQL Server Compact.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1706:ShortAcronymsShouldBeUppercase")]
    public class SqlCeClientSyncProvider : ClientSyncProvider
    {
        #region Private Variables

        private const string cmdEnumerateInserts =
            " select ut.* from    " +
            "(select ut0.* from {0} as ut0 where      " + // formatted table name
            "ut0.__sysInsertTxBsn IS NOT NULL AND ut0.__sysChangeTxBsn IS NOT NULL AND ut0.__sysChangeTxBsn >= @LBSN" +
            "    ) as ut  LEFT OUTER JOIN    " +
            "(select txcs0.* from __sysTxCommitSequence as txcs0) as txcs  " +
            "ON (ut.__sysInsertTxBsn = txcs.__sysTxBsn) WHERE       " +
            "(txcs.__sysTxBsn IS NOT NULL and txcs.__sysTxCsn >= @LCSN AND txcs.__sysTxCsn < @ECSN) OR        " +
            "(txcs.__sysTxBsn IS NULL AND ut.__sysInsertTxBsn >= @LCSN AND ut.__sysInsertTxBsn < @ECSN)";

        /// <summary>
        /// Template for one table's changed rows, built like the insert query but keyed on
        /// __sysChangeTxBsn. It also returns rows that were inserted inside the window, and
        /// EnumerateUpdates drops those again by comparing them with the keys GetUniqueKeys
        /// collected from the insert results.
        /// </summary>
        private const string cmdEnumerateUpdates =
            " SELECT ut.* FROM    " +
            "(select ut0.* from {0} as ut0 where      " + // formatted table name
            "(ut0.__sysChangeTxBsn IS NOT NULL AND ut0.__sysChangeTxBsn >= @LBSN)" +
            "    ) as ut  LEFT OUTER JOIN   " +
            "(select txcs0.* from __sysTxCommitSequence as txcs0) as txcs  " +
            "ON ut.__sysChangeTxBsn = txcs.__sysTxBsn OR txcs.__sysTxBsn IS NULL WHERE    " + 
            "(txcs.__sysTxBsn IS NOT NULL AND txcs.__sysTxCsn >= @LCSN AND txcs.__sysTxCsn < @ECSN) OR    " +
            "(txcs.__sysTxBsn IS NULL AND ut.__sysChangeTxBsn >= @LCSN AND ut.__sysChangeTxBsn < @ECSN) ";

        private const string cmdEnumerateDeletes =
            " SELECT ut.__sysRK  FROM    " +
            "(select ut0.* from __sysOcsDeletedRows as ut0 where      " +
            "(ut0.__sysInsertTxCsn IS NULL OR ut0.__sysInsertTxCsn < @LCSN) and      " +
            "ut0.__sysTName = '{0}'" +               // unformatted table name with quotes escaped
            "   ) AS ut  LEFT OUTER JOIN     " +
            "(select txcs0.* from __sysTxCommitSequence as txcs0) as txcs  " +
            "ON ut.__sysDeleteTxBsn = txcs.__sysTxBsn OR txcs.__sysTxBsn IS NULL WHERE    " +
            "(txcs.__sysTxBsn IS NOT NULL AND txcs.__sysTxCsn >= @LCSN AND txcs.__sysTxCsn < @ECSN) OR    " +
            "(txcs.__sysTxBsn IS NULL AND ut.__sysDeleteTxBsn >= @LCSN AND ut.__sysDeleteTxBsn < @ECSN) ";

        /// <summary>
        /// Taken only by Dispose(bool); no other member uses this lock.
        /// </summary>
        private readonly object thisLock = new object();
        /// <summary>
        /// Guid.Empty means the id has not been read yet. The ClientId getter fills it from the
        /// subscription table, and BeginTransaction clears a generated id when it creates a new
        /// database file.
        /// </summary>
        private Guid _clientId = Guid.Empty;
        private bool _createDatabaseIfNotExists = true;
        /// <summary>
        /// Parameter name shared by the UPDATE and DELETE commands for the watermark that is
        /// compared with change tracking data. ApplyUpdate and ApplyDelete set it to the last sent
        /// anchor, or to Int64.MaxValue for a forced write.
        /// </summary>
        private string paramSysAnchor = SqlCeSyncUtil.ParameterNameOf("__sysAnchor");
        private SyncConflictResolver _conflictResolver = new SyncConflictResolver();
        /// <summary>
        /// True while the id comes from this provider, and false after the ClientId setter stores a
        /// caller's id. For a caller's id, CreateSyncSubscription stores Guid.Empty as machine id
        /// and GetClientId expects Guid.Empty, so such an id is not replaced when the file moves to
        /// another machine.
        /// </summary>
        private bool _clientIdGenerated = true;
        /// <summary>
        /// Number of days passed to CleanupMetadata by SetTableSentAnchor; the setter turns zero or
        /// negative values into 0.
        /// </summary>
        private int _retentionPeriodInDays = 10;
        /// <summary>
        /// Handlers for the eight events, keyed by the static objects in the events region;
        /// Dispose(true) disposes the list and sets it to null.
        /// </summary>
        private EventHandlerList Events = new EventHandlerList();
        /// <summary>
        /// Native error object made by the constructor. It is passed to native calls and to
        /// ProcessResults so that failures can be translated into exceptions, and Dispose releases
        /// it.
        /// </summary>
        private IntPtr pError = IntPtr.Zero;

        // Transaction flags used in the native API layer
        // that can be changed by the sync code; backed up while system flags are set.
        private SeTransactionFlags _seTxFlags;

        //Local datatype handler for SqlCe
        private SqlCeDatatypeMapping _sqlCeDtm = new SqlCeDatatypeMapping();

        /// <summary>
        /// Created together with the provider and kept until Dispose; it is opened and closed
        /// around each outermost BeginTransaction/EndTransaction pair.
        /// </summary>
        private SqlCeConnection _sqlCeConnection = new SqlCeConnection();
        /// <summary>
        /// Non-null only between the outermost BeginTransaction and its EndTransaction;
        /// CreateTransactionCommand attaches it to every command it builds.
        /// </summary>
        private SqlCeTransaction _sqlCeTransaction = null;
        /// <summary>
        /// Bound to the current transaction in BeginTransaction and disposed in EndTransaction, so
        /// tracking calls work only inside a session.
        /// </summary>
        private SqlCeChangeTracking _sqlCeChangeTracking = null;

        // lock the database during sync
        private SqlCeSyncLock _sqlCeSyncLock = null;

        //Local SqlCe parametrized cmds for Apply
        private SqlCeCommand _sqlCeInsertCommand = null;
        /// <summary>
        /// Null for snapshot tables, and also when PrepareUpdateCommand finds no non-key column to
        /// set.
        /// </summary>
        private SqlCeCommand _sqlCeUpdateCommand = null;
        /// <summary>
        /// Built lazily by ApplyDeletes on the first deleted row of a table, and disposed when that
        /// table is done.
        /// </summary>
        private SqlCeCommand _sqlCeDeleteCommand = null;
        /// <summary>
        /// Null when the table has no row key; ProcessConflict then records conflicts that carry no
        /// client row.
        /// </summary>
        private SqlCeCommand _sqlCeSelectCommand = null;
        // reused globals from ApplyUpserts cache for ApplyConflict and ApplyDelete
        private List<string> _rowKeyColumnsCache = null;
        /// <summary>
        /// Client column metadata for the table in progress, looked up both by index and by
        /// parameter name. Every Prepare method and ParameterNameOf depend on it being filled for
        /// the current table.
        /// </summary>
        private SqlCeTableColumns _tableColumnsCache = null;
        /// <summary>
        /// Set by PrepareUpdateCommand when the incoming table shares no non-key column with the
        /// client table; ApplyUpserts then skips every modified row instead of failing.
        /// </summary>
        private bool _fClientSchemaNotMatchError = false;

        /// <summary>
        /// Nesting depth of EnterSystemAPI; the user flags are restored only when it returns to
        /// zero.
        /// </summary>
        private int _refCntSystemTx = 0;
        /// <summary>
        /// Nesting depth of BeginTransaction. Only the call that raises it to one opens the
        /// connection, and only the call that drops it to zero commits or rolls back.
        /// </summary>
        private int _refCntSession = 0;
        /// <summary>
        /// Result of the running GetChanges or ApplyChanges. The event-argument factories hand it
        /// to handlers, and CreateSyncProgressEventArgs reads its GroupProgress.
        /// </summary>
        private SyncContext _syncContext = null;

        // Fields to optimize performance when an inserted row gets updated
        private SqlCeCommand _sqlCeSpuriousDeletesCommand = null;
        /// <summary>
        /// Whether the current table is identified by a row guid. ApplyUpsertsTableInit sets it
        /// from GetTableRowKey, and GetPKBlob then uses a fixed 16-byte width and returns only the
        /// guid bytes.
        /// </summary>
        private bool _fRowGuidTracking = false;
        #endregion

        #region GeneralMethods
        /// <summary>
        /// Connection To SqlServerCe
        /// </summary>
        /// <returns>true if the connection was opened by this call</returns>
        bool Connect()
        {
            // connect to SqlCe
            if (ConnectionState.Open != _sqlCeConnection.State)
            {
                // Opens only when the state is not Open, so a second call on an open connection
                // changes nothing and returns false.
                _sqlCeConnection.Open();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Disconnect and release cached resources in provider
        /// </summary>
        void Disconnect()
        {
            // disconnect from SqlCe
            if (ConnectionState.Closed != _sqlCeConnection.State)
            {
                // Closing is skipped when the connection is already closed, so Dispose can call
                // this after EndTransaction has closed it.
                _sqlCeConnection.Close();
            }
        }

        /// <summary>
        /// Backup current User flags and set internal system flags.
        /// </summary>
        private void EnterSystemAPI()
        {
            // Saves the caller's engine flags and switches to the flags that let sync code work on
            // tracking data and system tables. Without a transaction only the depth counter moves.
            // Each call must be matched by LeaveSystemAPI.
            if (null != _sqlCeTransaction)
            {
                // backup exsiting flags move to system flags
                _seTxFlags = _sqlCeTransaction.EngineFlags;

                // set system flags
                _sqlCeTransaction.EngineFlags = SeTransactionFlags.CommitDeferConstraintCheckingUntilClose |
                                                SeTransactionFlags.SupressInternalTrackingLogic |
                                                SeTransactionFlags.SuppressVersionColumnHideWorkaround;
            }
            _refCntSystemTx++;
        }

        /// <summary>
        /// Restore user flags 
        /// </summary>
        private void LeaveSystemAPI()
        {
            // The saved flags are restored only when the outermost EnterSystemAPI is left.
            _refCntSystemTx--;

            if (_refCntSystemTx <= 0)
            {
                // set user flags
                if (null != _sqlCeTransaction)
                {
                    _sqlCeTransaction.EngineFlags = _seTxFlags;
                }

                // Clamped at zero because EndTransaction calls this once without a matching
                // EnterSystemAPI, to restore the user flags before it commits.
                _refCntSystemTx = 0;
            }
        }
        /// <summary>
        /// Enter all Public methods of provider.
        /// </summary>
        /// <returns>true if the connection was opened by this call</returns>
        private bool EnterPublicAPI()
        {
            // Fails once Dispose has set the connection to null.
            SyncExpt.CheckArgumentNull(_sqlCeConnection, "ClientConnection");
            return Connect();
        }

        /// <summary>
        /// Disconnect from the database 
        /// </summary>
        private void LeavePublicAPI()
        {
            // Closes the connection; EndTransaction calls this when the session count reaches
            // zero.
            SyncExpt.CheckArgumentNull(_sqlCeConnection, "ClientConnection");
            Disconnect();
        }

        /// <summary>
        /// Creates a new command with the current _sqlCeConnection and
        /// transaction if any.
        /// </summary>
        /// <returns>The created SqlCeCommand</returns>
        private SqlCeCommand CreateTransactionCommand()
        {
            // The caller owns the command and must dispose it. A command made outside a session
            // has no transaction and runs on its own.
            SqlCeCommand cmd = _sqlCeConnection.CreateCommand();
            cmd.Connection = _sqlCeConnection;

            // set transaction
            if (null != _sqlCeTransaction)
            {
                cmd.Transaction = _sqlCeTransaction;
            }

            cmd.CommandType = CommandType.Text;
            return cmd;
        }

        /// <summary>
        /// Issue an uview based SQL statement in this transaction.
        /// The statement uses a system uview that is NOT visible to the 
        /// user engine. We achieve this by enabling additional transaction flags.
        /// </summary>
        /// <param name="cmd"></param>
        private int SystemCommandExecuteNonQuery(SqlCeCommand cmd)
        {
            // Runs a single statement under the system flags, and the finally restores them even
            // when the statement throws. ApplyInsert, ApplyUpdate and ApplyDelete test the
            // returned row count and treat 0 or -1 as a conflict.
            int retValue = 0;
            try
            {
                EnterSystemAPI();
                retValue = cmd.ExecuteNonQuery();
            }
            finally
            {
                LeaveSystemAPI();
            }
            return retValue;
        }

        /// <summary>
        /// Prefers the ParamName stored in the column cache, so lookups match the parameters the
        /// Prepare methods created from that same cache. Names not in the cache, or any name when
        /// no cache is loaded, are synthesized by the helper.
        /// </summary>
        private string ParameterNameOf(string columnName)
        {
            if ((null != columnName) && (null != _tableColumnsCache) &&
                _tableColumnsCache.ContainsKey(columnName))
            {
                return _tableColumnsCache.GetValue(columnName).ParamName;
            }

            // synthesize the parameter name
            return SqlCeSyncUtil.ParameterNameOf(columnName);
        }

        /// <summary>
        /// Registers a table in __sysSyncArticles with null sent and received anchors, creating
        /// that table on first use and marking it as a system table. Exactly one row must be
        /// inserted. TableName is the primary key, so an existing row makes the INSERT fail, and
        /// every SqlCeException is rethrown as a system-table creation error. EnableOcsTracking
        /// calls DisableOcsTracking first, which removes the row of a tracked table.
        /// </summary>
        private void CreateSyncArticle(string tableName, Guid clientId)
        {
            // Articles are stored and matched by their unformatted name, as GetTableAnchorInternal
            // and DisableOcsTracking also do.
            string truncTableName = SqlCeSyncUtil.UnformatDatabaseObjectName(tableName);

            SqlCeCommand cmdUtil = null;
            SqlCeCommand cmd = null;

            try
            {
                // A second command is used for the existence probe, so the probe does not disturb
                // cmd's text and parameters.
                cmd = CreateTransactionCommand();

                // use separate command for queries
                cmdUtil = CreateTransactionCommand();

                // create system table if not exists
                if (!SqlCeSyncUtil.TableExists(cmdUtil, "__sysSyncArticles"))
                {
                    // The foreign key with cascading delete requires __sysSyncSubscriptions to
                    // exist already, which is why EnableOcsTracking creates the subscription
                    // before the article. Removing a subscription removes its articles.
                    cmd.CommandText =
                        // PassedThruUnfformatted table name since table doesn't exist to produce a formated name distinctive.
                        //
                        "CREATE TABLE __sysSyncArticles " + // tablename
                        "(" +
                        "    TableName        nvarchar(128)     NOT NULL, " +
                        "    SentAnchor       image    NULL DEFAULT NULL, " +
                        "    ReceivedAnchor   image    NULL DEFAULT NULL, " +
                        "    ClientId         uniqueidentifier  NOT NULL, " +
                        "    CONSTRAINT __sysSyncArticles_PK PRIMARY KEY (TableName), " +
                        "    CONSTRAINT __sysSyncArticles_FK FOREIGN KEY (ClientId) " +
                        "     REFERENCES __sysSyncSubscriptions(ClientId) " +
                        "      ON DELETE CASCADE ON UPDATE CASCADE " +
                        ");";

                    SystemCommandExecuteNonQuery(cmd);

                    // mark the table as a system table
                    EnterSystemAPI();
                    // The native call works through the transaction's ITransact and needs the
                    // system flags set. Its HRESULT goes to ProcessResults, which throws when it
                    // reports an error.
                    int hr = NativeMethods.SetTableInfoAsSystem(
                        _sqlCeTransaction.ITransact,
                        "__sysSyncArticles",        // pass the unformatted table name
                        pError);
                    LeaveSystemAPI();
                    ProcessResults(hr);
                }

                // The same command is reused for the insert, so leftover parameters are cleared
                // first.
                cmd.Parameters.Clear();

                cmd.CommandText =
                    "INSERT INTO __sysSyncArticles(TableName, ClientId) " +
                    "VALUES (@tablename, @ClientId)";
                cmd.Parameters.AddWithValue("@tablename", truncTableName);
                cmd.Parameters.AddWithValue("@ClientId", clientId);

                int rowAdded = SystemCommandExecuteNonQuery(cmd);
                // Any count other than one is reported as a subscription failure for this table.
                if (1 != rowAdded)
                {
                    throw SyncExpt.SubscribingTableError(
                        SqlCeSyncUtil.FormatDatabaseObjectName(tableName),
                        "Microsoft SQL Server Compact",
                        "http://www.microsoft.com/sql/editions/compact/default.mspx"
                    );
                }
            }
            catch (SqlCeException sqlException)
            {
                // Wraps any engine error from the create, the mark or the insert, so callers see
                // one error type that names the system table.
                throw SyncExpt.CreateSystemTablesError("__sysSyncArticles",
                           "Microsoft SQL Server Compact",
                           "http://www.microsoft.com/sql/editions/compact/default.mspx",
                           sqlException);
            }
            finally
            {
                if (null != cmdUtil)
                {
                    cmdUtil.Dispose();
                }
                if (null != cmd)
                {
                    cmd.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads the existing subscription, renewing the client id when the machine changed.
        /// </summary>
        /// <returns>This client database's ID.</returns>
        private Guid GetClientId(Guid serverId)
        {
            // Returns Guid.Empty when the subscription table does not exist yet, which tells
            // CreateSyncSubscription to create one. Otherwise the first row for serverId supplies
            // the client id and the stored machine id. The expected machine id is Guid.Empty for a
            // caller-supplied id and CreateMachineID otherwise. When the two differ, a new client
            // id is generated and written back, so a copied database stops reusing the original
            // client's id.
            Guid clientId = Guid.Empty;
            Guid storedMachineId = Guid.Empty;
            Guid machineId = Guid.Empty;
            SqlCeCommand cmd = null;
            SqlCeDataReader dataReader = null;

            // no subscription table yet
            if (!SqlCeSyncUtil.TableExists2(CreateTransactionCommand(),
                 "__sysSyncSubscriptions"))
            {
                return Guid.Empty;
            }

            try
            {
                cmd = CreateTransactionCommand();

                // if the database was copied to another machine, a new client id is issued
                cmd.CommandText =
                    " SELECT ClientId, MachineId FROM __sysSyncSubscriptions " +
                    "WHERE ServerId = @ServerId";
                cmd.Parameters.AddWithValue("@ServerId", serverId);

                // Only the first matching row is read. ServerId is not the key of this table, so
                // any further rows are ignored.
                dataReader = cmd.ExecuteReader();

                if (dataReader.Read())
                {
                    clientId = dataReader.GetGuid(0);
                    storedMachineId = dataReader.GetGuid(1);
                }

                // A caller-supplied id was stored with Guid.Empty as its machine id, so Guid.Empty
                // is what a match looks like in that case.
                if (!_clientIdGenerated && !_clientId.Equals(Guid.Empty))
                {
                    machineId = Guid.Empty;
                }
                else
                {
                    machineId = SqlCeSyncUtil.CreateMachineID();
                }

                // For example, after the file is copied to another machine, CreateMachineID
                // returns a different value, the stored id no longer matches, and this client gets
                // a fresh id.
                if (!machineId.Equals(storedMachineId))
                {
                    // machine ids do not match and hence we create a new ClientId
                    clientId = Guid.NewGuid();

                    // register the subscription in the replication filter metadata table
                    // too. reusing the same connection
                    cmd.Parameters.Clear();

                    cmd.CommandText =
                        " UPDATE __sysSyncSubscriptions SET MachineId = @MachineId, ClientId = @ClientId" +
                        "  WHERE ServerId = @ServerId";

                    cmd.Parameters.AddWithValue("@MachineId", machineId);
                    cmd.Parameters.AddWithValue("@ClientId", clientId);
                    cmd.Parameters.AddWithValue("@ServerId", serverId);
                    SystemCommandExecuteNonQuery(cmd);
                }
            }
            catch
            {
                // Rethrows the original exception unchanged.
                clientId = Guid.Empty;
                throw;
            }
            finally
            {
                if (null != cmd)
                {
                    cmd.Dispose();
                    cmd = null;
                }

                // The reader is closed last, after the command that produced it has been disposed.
                if (null != dataReader)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }
            return clientId;
        }

        // creates a subscription if none exists
        // Returns: This client database's ID.
        private Guid CreateSyncSubscription(Guid serverId)
        {
            // Every caller in this class passes Guid.Empty as serverId, so the database holds one
            // subscription row. An existing id found by GetClientId is returned without touching
            // the table.
            Guid machineId = Guid.Empty;
            Guid clientId = GetClientId(serverId);

            if (Guid.Empty != clientId)
                return clientId;

            SqlCeCommand cmdUtil = null;
            SqlCeCommand cmd = null;

            try
            {
                cmd = CreateTransactionCommand();

                // use separate command for queries
                cmdUtil = CreateTransactionCommand();

                // create system table if not exists
                if (!SqlCeSyncUtil.TableExists(cmdUtil, "__sysSyncSubscriptions"))
                {
                    // Created lazily on the first subscription; the articles table references its
                    // ClientId.
                    cmd.CommandText =
                        // PassedThruUnformatted table name since the table doesn't exist to produce a formated name.
                        "CREATE TABLE __sysSyncSubscriptions " + // table name
                        "(" +
                        "    ClientId   uniqueidentifier NOT NULL, " +
                        "    ServerId   uniqueidentifier NOT NULL, " +
                        "    MachineId  uniqueidentifier NOT NULL, " +
                        "    CONSTRAINT __sysSyncSubscriptions_PK PRIMARY KEY(ClientId)" +
                        ");";

                    SystemCommandExecuteNonQuery(cmd);

                    // mark the table as a system table
                    EnterSystemAPI();
                    int hr = NativeMethods.SetTableInfoAsSystem(
                        _sqlCeTransaction.ITransact,
                        "__sysSyncSubscriptions",        // pass the unformatted table name
                        pError);
                    LeaveSystemAPI();
                    ProcessResults(hr);
                }

                // A caller-supplied id is stored with an empty machine id, so GetClientId never
                // regenerates it. A generated id is paired with this machine's id.
                if (!_clientIdGenerated && !_clientId.Equals(Guid.Empty))
                {
                    clientId = _clientId;
                    machineId = Guid.Empty;
                }
                else
                {
                    clientId = Guid.NewGuid();
                    machineId = SqlCeSyncUtil.CreateMachineID();
                }

                // register the subscription in the replication filter metadata table
                // too. reusing the same connection
                cmd.Parameters.Clear();

                cmd.CommandText =
                    "INSERT INTO __sysSyncSubscriptions (ClientId, ServerId, MachineId) " +
                    "VALUES (@ClientId, @ServerId, @MachineId);";

                cmd.Parameters.AddWithValue("@ClientId", clientId);
                cmd.Parameters.AddWithValue("@ServerId", serverId);
                cmd.Parameters.AddWithValue("@MachineId", machineId);

                SystemCommandExecuteNonQuery(cmd);
            }
            catch (SqlCeException sqlException)
            {
                // Only engine errors are wrapped; other exceptions pass through unchanged.
                throw SyncExpt.CreateSystemTablesError("__sysSyncSubscriptions",
                           "Microsoft SQL Server Compact",
                           "http://www.microsoft.com/sql/editions/compact/default.mspx",
                           sqlException);
            }
            finally
            {
                if (null != cmdUtil)
                {
                    cmdUtil.Dispose();
                }

                if (null != cmd)
                {
                    cmd.Dispose();
                }
            }
            return clientId;
        }

        /// <summary>
        /// Builds a CREATE TABLE syntax for the given schema and table.
        /// </summary>
        internal string BuildCreateCommand(SyncSchema syncSchema, SyncTable syncTable)
        {
            // Produces CREATE TABLE name ( col , col , CONSTRAINT PK_name PRIMARY KEY ( key , key
            // ) ); with each column text taken from the datatype mapping for that schema column.
            // The key constraint is added only when the schema table has a primary key.
            bool fFirstColumn = true;
            StringBuilder commandText = new StringBuilder();
            DataTable table = syncSchema.SchemaDataSet.Tables[syncTable.TableName];
            StringBuilder pkName = new StringBuilder();

            commandText.Append(" CREATE TABLE ").
                        Append(SqlCeSyncUtil.FormatDatabaseObjectName(syncTable.TableName)).
                        Append(" (");

            // Create all columns.
            foreach (DataColumn column in table.Columns)
            {
                if (!fFirstColumn)
                {
                    commandText.Append(" , ");
                }

                // Get the column definition from the data type mapping.
                commandText.Append(_sqlCeDtm.GetColumnDefinition(
                                           syncSchema,
                                           table.TableName,
                                           column.ColumnName));
                fFirstColumn = false;
            }

            // Gather the primary key columns into an array.
            DataColumn[] primaryKey = table.PrimaryKey;

            // See if there is a primary key to add.
            if (primaryKey.Length > 0)
            {
                // Max Ident length(128) - length(prefix)
                pkName.Append("PK_").Append(SqlCeSyncUtil.UnformatDatabaseObjectName(table.TableName));
                // The constraint name is PK_ plus the unformatted table name, cut to
                // CchMaxIdentifier characters. A 200-character table name gives 203 characters,
                // and everything beyond the limit is removed.
                if (pkName.Length > SqlCeSyncUtil.CchMaxIdentifier)
                {
                    pkName.Remove(SqlCeSyncUtil.CchMaxIdentifier, pkName.Length - SqlCeSyncUtil.CchMaxIdentifier);
                }

                // Setup for primary key.
                commandText.Append(", CONSTRAINT ").Append(
                            SqlCeSyncUtil.FormatDatabaseObjectName(pkName.ToString())).Append(
                            " PRIMARY KEY (");

                // Add the primary key to the table
                for (int i = 0; i < primaryKey.Length; i++)
                {
                    commandText.Append(
                           SqlCeSyncUtil.FormatDatabaseObjectName(primaryKey[i].ColumnName));
                    if (i < primaryKey.Length - 1)
                    {
                        commandText.Append(" , ");
                    }
                }

                // Finish the primary key.
                commandText.Append(" ) ");
            }

            // Finish the create table command.
            commandText.Append(" ); ");

            return (commandText.ToString());
        }

        /// <summary>
        /// Builds ALTER TABLE child ADD CONSTRAINT name FOREIGN KEY ( columns ) REFERENCES parent (
        /// columns ), followed by ON DELETE and ON UPDATE clauses. A relation with no column on
        /// either side is rejected. An unnamed constraint gets FK_child_parent, cut to
        /// CchMaxIdentifier characters, and that name is written back into the DataSet constraint
        /// itself.
        /// </summary>
        internal static string BuildForeignKeyConstraint(ForeignKeyConstraint fk)
        {
            bool fFirstColumn = true;
            bool fFirstRelatedColumn = true;

            System.Text.StringBuilder commandText = new System.Text.StringBuilder();
            // Check for referential relationships.
            if (0 >= fk.Columns.Length || 0 >= fk.RelatedColumns.Length)
            {
                throw SyncExpt.EstablishingRelationError(fk,
                    "Microsoft SQL Server Compact",
                    "http://www.microsoft.com/sql/editions/compact/default.mspx");
            }

            // Determine the delete and update rules for the relationship.
            Rule deleteRule = fk.DeleteRule;
            Rule updateRule = fk.UpdateRule;

            if (string.IsNullOrEmpty(fk.ConstraintName))
            {
                // Max Ident length(128) - length(prefix)
                StringBuilder newFKConstrName = new StringBuilder();
                newFKConstrName.Append("FK_").Append(
                    SqlCeSyncUtil.UnformatDatabaseObjectName(fk.Table.TableName)).
                    Append("_").Append(
                    SqlCeSyncUtil.UnformatDatabaseObjectName(fk.RelatedTable.TableName));
                if (newFKConstrName.Length > SqlCeSyncUtil.CchMaxIdentifier)
                {
                    newFKConstrName.Remove(SqlCeSyncUtil.CchMaxIdentifier, newFKConstrName.Length - SqlCeSyncUtil.CchMaxIdentifier);
                }

                fk.ConstraintName = newFKConstrName.ToString();
            }
            // Build the constraint definition.
            commandText.Append("ALTER TABLE ").
                        Append(SqlCeSyncUtil.FormatDatabaseObjectName(fk.Table.TableName)).
                        Append(" ADD CONSTRAINT ").Append(SqlCeSyncUtil.FormatDatabaseObjectName(fk.ConstraintName)).
                        Append(" FOREIGN KEY ( ");

            // Add the columns.
            foreach (DataColumn column in fk.Columns)
            {
                // Append a comma.
                if (!fFirstColumn)
                {
                    commandText.Append(", ");
                }
                commandText.Append(SqlCeSyncUtil.FormatDatabaseObjectName(column.ColumnName));
                fFirstColumn = false;
            }
            commandText.Append(" ) ").
                        Append(" REFERENCES ");

            commandText.Append(SqlCeSyncUtil.FormatDatabaseObjectName(fk.RelatedTable.TableName)).
                        Append(" ( ");

            // Add the related columns.
            foreach (DataColumn rColumn in fk.RelatedColumns)
            {
                // Append a comma.
                if (!fFirstRelatedColumn)
                {
                    commandText.Append(", ");
                }
                commandText.Append(SqlCeSyncUtil.FormatDatabaseObjectName(rColumn.ColumnName));
                fFirstRelatedColumn = false;
            }
            commandText.Append(" ) ");

            // Add the delete rule.
            commandText.Append(" ON DELETE ");
            // Cascade, SetDefault and SetNull map one to one, and Rule.None or any other value
            // becomes NO ACTION. The update rule below follows the same mapping.
            if (Rule.Cascade == deleteRule)
            {
                commandText.Append(" CASCADE ");
            }
            else if (Rule.SetDefault == deleteRule)
            {
                commandText.Append(" SET DEFAULT ");
            }
            else if (Rule.SetNull == deleteRule)
            {
                commandText.Append(" SET NULL ");
            }
            else
            {
                commandText.Append(" NO ACTION ");
            }

            // Add the update rule.
            commandText.Append(" ON UPDATE ");
            if (Rule.Cascade == updateRule)
            {
                commandText.Append(" CASCADE ");
            }
            else if (Rule.SetDefault == updateRule)
            {
                commandText.Append(" SET DEFAULT ");
            }
            else if (Rule.SetNull == updateRule)
            {
                commandText.Append(" SET NULL ");
            }
            else
            {
                commandText.Append(" NO ACTION ");
            }

            return commandText.ToString();
        }

        private void PrepareSpuriousDeletesCommand(string tableName)
        {
            _sqlCeSpuriousDeletesCommand = CreateTransactionCommand();
            _sqlCeSpuriousDeletesCommand.CommandText = string.Format(
                CultureInfo.InvariantCulture,
                "delete from {0} where __sysTName = '{1}' and __sysRK = @RK",
                SqlCeSyncUtil.sysTableTombstone, tableName.Replace("'", "''"));
            _sqlCeSpuriousDeletesCommand.Parameters.Add("@RK", SqlDbType.VarBinary, SqlCeSyncUtil.MaxRowSize);
            _sqlCeSpuriousDeletesCommand.Prepare();
        }

        /// <summary>
        /// Builds a INSERT command for the specified table.
        /// </summary>
        /// <param name="tableName">Table to build the INSERT command for.</param>
        /// <param name="dataTable">Incoming data whose columns are inserted.</param>
        /// <returns>The prepared INSERT command.</returns>
        private SqlCeCommand PrepareInsertCommand(string tableName, DataTable dataTable)
        {
            // Builds INSERT INTO table ( columns ) VALUES ( parameters ) from the client columns,
            // in cache order, that also appear in the incoming DataTable. Client-only columns are
            // left to their defaults and server-only columns are ignored. For client columns Id,
            // Name and Photo with incoming columns Id and Name, only Id and Name are listed. The
            // result is kept in _sqlCeInsertCommand for ApplyInsert.
            _sqlCeInsertCommand = CreateTransactionCommand();
            StringBuilder fullList = new StringBuilder();
            StringBuilder paramList = new StringBuilder();
            bool fFirstColumn = true;

            string formattedTableName = SqlCeSyncUtil.FormatDatabaseObjectName(tableName);

            string columnName = null;
            SqlCeParameter param = null;

            // Start building the command text
            fullList.Append(" INSERT INTO ").Append(formattedTableName).Append(" ( ");

            for (int i = 0; i < _tableColumnsCache.Count; i++)
            {
                SqlCeInfoSchemaColumn infoSchemaColumn = _tableColumnsCache[i];

                // Only add if we have that column on the table.
                if (dataTable.Columns.Contains(infoSchemaColumn.ColumnName))
                {
                    // Formatted column name.
                    columnName = SqlCeSyncUtil.FormatDatabaseObjectName(infoSchemaColumn.ColumnName);

                    // comma logic
                    if (!fFirstColumn)
                    {
                        fullList.Append(", ");
                        paramList.Append(", ");
                    }
                    else
                    {
                        fFirstColumn = false;
                    }

                    // Append the column name and parameter.
                    fullList.Append(columnName);
                    paramList.Append(infoSchemaColumn.ParamName);

                    // Create the parameter on the command.
                    if (infoSchemaColumn.IsLong)
                    {
                        // Long types get a parameter without a size, so MaxLength does not limit
                        // them; other types get a size, and decimals also get precision and scale.
                        _sqlCeInsertCommand.Parameters.Add(
                                infoSchemaColumn.ParamName,
                                infoSchemaColumn.SqlDataType);
                    }
                    else
                    {
                        param = _sqlCeInsertCommand.Parameters.Add(
                                infoSchemaColumn.ParamName,
                                infoSchemaColumn.SqlDataType,
                                infoSchemaColumn.MaxLength);
                        if (infoSchemaColumn.IsDecimal)
                        {
                            param.Precision = infoSchemaColumn.Precision;
                            param.Scale = infoSchemaColumn.Scale;
                        }
                    }
                }
            }

            // Add closing chars.
            fullList.Append(" ) ").Append(" VALUES ");
            fullList.Append(" ( ").Append(paramList.ToString()).Append(" ); ");
            // If the firstColumn flag is still set then we didn't add anything valid.
            if (fFirstColumn)
            {
                // No shared column means nothing could be inserted. The exception ends
                // ApplyChanges, and its transaction is rolled back.
                throw SyncExpt.ClientSchemaNotMatchError(formattedTableName,
                                SyncStage.ApplyingInserts,
                                "Microsoft SQL Server Compact",
                                "http://www.microsoft.com/sql/editions/compact/default.mspx");
            }

            // Set the command text and prepare, so much faster.
            _sqlCeInsertCommand.CommandText = fullList.ToString();
            // Prepared once per table and reused for every row; only the parameter values change.
            _sqlCeInsertCommand.Prepare();

            // Finished preparing the insert command.
            return (_sqlCeInsertCommand);
        }

        /// <summary>
        /// Builds a UPDATE command for a specified table.
        /// </summary>
        /// <param name="tableName">Table to build the UPDATE command for.</param>
        /// <param name="dataTable">Incoming data whose columns are updated.</param>
        /// <returns>The prepared UPDATE command.</returns>
        private SqlCeCommand PrepareUpdateCommand(string tableName, DataTable dataTable)
        {
            // If there are no row key columns available, we can't isolate
            // the conflicting row to update.
            if (_rowKeyColumnsCache.Count == 0)
            {
                // Updates are matched by row key, so a client table without one cannot take
                // updates.
                throw SyncExpt.PrimaryKeyNotFoundError(
                               SqlCeSyncUtil.FormatDatabaseObjectName(tableName),
                               SyncStage.ApplyingUpdates,
                               "Microsoft SQL Server Compact",
                               "http://www.microsoft.com/sql/editions/compact/default.mspx");
            }

            // Builds UPDATE table SET non-key = param ... WHERE key = param AND watermark, using
            // only columns present in both the client table and the incoming DataTable.
            _sqlCeUpdateCommand = CreateTransactionCommand();
            StringBuilder includeList = new StringBuilder();
            StringBuilder whereClause = new StringBuilder();

            // Setup for processing the columns.
            bool fNonKeyColumn = true;
            bool fFirstWhereColumn = true;
            SqlCeParameter param = null;
            string formattedTableName = SqlCeSyncUtil.FormatDatabaseObjectName(tableName);
            string columnName = null;

            // Start building the command text.
            includeList.Append(" UPDATE ").Append(formattedTableName).Append(" SET ");

            // The watermark parameter is added first and is shared by both places it appears in
            // the WHERE clause.
            _sqlCeUpdateCommand.Parameters.Add(paramSysAnchor, SqlDbType.BigInt);

            for (int i = 0; i < _tableColumnsCache.Count; i++)
            {
                SqlCeInfoSchemaColumn infoSchemaColumn = _tableColumnsCache[i];

                // Only add if we have that column on the table.
                if (dataTable.Columns.Contains(infoSchemaColumn.ColumnName))
                {
                    // Formatted column name.
                    columnName = SqlCeSyncUtil.FormatDatabaseObjectName(infoSchemaColumn.ColumnName);

                    // Determine if this is a key column for the comma logic.
                    if (_rowKeyColumnsCache.Contains(infoSchemaColumn.ColumnName))
                    {
                        // Key columns go to the WHERE clause joined by AND; all other shared
                        // columns go to the SET list.
                        if (!fFirstWhereColumn)
                        {
                            whereClause.Append(" AND ");
                        }
                        else
                        {
                            fFirstWhereColumn = false;
                        }

                        // Append updated column  and parameters to the where clause.
                        whereClause.Append(columnName).Append(" = ").Append(
                                        infoSchemaColumn.ParamName);
                    }
                    else
                    {
                        if (!fNonKeyColumn)
                        {
                            includeList.Append(", ");
                        }
                        else
                        {
                            fNonKeyColumn = false;
                        }

                        // Append column name and parameter to the include list.
                        includeList.Append(columnName).Append(" = ").Append(
                                    infoSchemaColumn.ParamName);
                    }

                    if (infoSchemaColumn.IsLong)
                    {
                        _sqlCeUpdateCommand.Parameters.Add(
                                infoSchemaColumn.ParamName,
                                infoSchemaColumn.SqlDataType);
                    }
                    else
                    {
                        param = _sqlCeUpdateCommand.Parameters.Add(
                                infoSchemaColumn.ParamName,
                                infoSchemaColumn.SqlDataType,
                                infoSchemaColumn.MaxLength);
                        if (infoSchemaColumn.IsDecimal)
                        {
                            param.Precision = infoSchemaColumn.Precision;
                            param.Scale = infoSchemaColumn.Scale;
                        }
                    }
                }
            }

            // add filter for incoming sync watermark
            whereClause.Append(" AND (__sysChangeTxBsn IS NULL ")
                         .Append("       OR ")
                         .Append("         (__sysChangeTxBsn in (select __sysTxBsn from __sysTxCommitSequence where __sysTxCsn < ").Append(paramSysAnchor)
                         .Append("                              )")
                         .Append("         )")
                         .Append("       OR ")
                         .Append("         (__sysChangeTxBsn not in (select __sysTxBsn from __sysTxCommitSequence) ")
                         .Append("              and ")
                         .Append("          __sysChangeTxBsn < ").Append(paramSysAnchor)
                         .Append("         )")
                         .Append("     )");

            // The watermark clause built above lets the update touch a row only in three cases: it
            // has no change BSN; its change belongs to a committed transaction with a CSN below
            // the anchor; or its BSN has no commit-sequence row and is itself below the anchor. A
            // client row changed at or after the last sent anchor matches nothing. With anchor 500
            // and a change committed at 520, the update affects 0 rows and ApplyUpdate reports a
            // conflict. Int64.MaxValue admits every change.
            includeList.Append(" WHERE ").Append(whereClause.ToString()).Append(" ; ");

            // cache _fClientSchemaNotMatchError since modified rows are skipped when nothing can be updated
            _fClientSchemaNotMatchError = fNonKeyColumn;

            // If the non-key column flag is still set then we didn't add anything valid.
            if (_fClientSchemaNotMatchError)
            {
                // With nothing to SET, the command is discarded and null is returned; ApplyUpserts
                // reads the flag and skips modified rows.
                _sqlCeUpdateCommand.Dispose();
                _sqlCeUpdateCommand = null;
            }
            else
            {
                // Set the command text and prepare, so much faster.
                _sqlCeUpdateCommand.CommandText = includeList.ToString();
                _sqlCeUpdateCommand.Prepare();
            }

            // Finished preparing the UPDATE command.
            return (_sqlCeUpdateCommand);
        }

        /// <summary>
        /// Builds a DELETE command for a specified table.
        /// </summary>
        /// <returns>The prepared DELETE command.</returns>
        private SqlCeCommand PrepareDeleteCommand(string tableName)
        {
            // If there are no row key column available, we can't isolate
            // the conflicting row to delete.
            if (_rowKeyColumnsCache.Count == 0)
            {
                throw SyncExpt.PrimaryKeyNotFoundError(
                               SqlCeSyncUtil.FormatDatabaseObjectName(tableName),
                               SyncStage.ApplyingDeletes,
                               "Microsoft SQL Server Compact",
                               "http://www.microsoft.com/sql/editions/compact/default.mspx");
            }

            // Builds DELETE FROM table WHERE key = param AND watermark over every cached key
            // column, whether or not the incoming table has it; ApplyDelete throws when a key
            // value is missing. The watermark clause is the same as in PrepareUpdateCommand, so a
            // row changed on the client since the last sent anchor is not deleted.
            _sqlCeDeleteCommand = CreateTransactionCommand();
            StringBuilder whereClause = new StringBuilder();

            // Setup for processing the columns.
            bool fFirstWhereColumn = true;
            string columnName = null;
            SqlCeParameter param = null;

            // Start building the command text.
            whereClause.Append(
                     " DELETE FROM " + SqlCeSyncUtil.FormatDatabaseObjectName(tableName) + " WHERE ");

            _sqlCeDeleteCommand.Parameters.Add(paramSysAnchor, SqlDbType.BigInt);

            for (int i = 0; i < _rowKeyColumnsCache.Count; i++)
            {
                string columnParameter = ParameterNameOf(_rowKeyColumnsCache[i]);
                // The cache is indexed by parameter name here, and ParameterNameOf takes that name
                // from the same cache.
                SqlCeInfoSchemaColumn infoSchemaColumn = _tableColumnsCache[columnParameter];

                // Formatted column name.
                columnName = SqlCeSyncUtil.FormatDatabaseObjectName(infoSchemaColumn.ColumnName);

                // Needed for AND logic.
                if (!fFirstWhereColumn)
                {
                    whereClause.Append(" AND ");
                }
                else
                {
                    fFirstWhereColumn = false;
                }

                // Add to the where clause.
                whereClause.Append(columnName).Append(" = ").Append(
                    infoSchemaColumn.ParamName);

                // Create the parameter on the command.
                param = _sqlCeDeleteCommand.Parameters.Add(
                                infoSchemaColumn.ParamName,
                                infoSchemaColumn.SqlDataType,
                                infoSchemaColumn.MaxLength);
                if (infoSchemaColumn.IsDecimal)
                {
                    param.Precision = infoSchemaColumn.Precision;
                    param.Scale = infoSchemaColumn.Scale;
                }
            }

            // add filter for incoming sync watermark
            whereClause.Append(" AND (__sysChangeTxBsn IS NULL ")
                        .Append("       OR ")
                        .Append("         (__sysChangeTxBsn in (select __sysTxBsn from __sysTxCommitSequence where __sysTxCsn < ").Append(paramSysAnchor)
                        .Append("                              )")
                        .Append("         )")
                        .Append("       OR ")
                        .Append("         (__sysChangeTxBsn not in (select __sysTxBsn from __sysTxCommitSequence) ")
                        .Append("              and ")
                        .Append("          __sysChangeTxBsn < ").Append(paramSysAnchor)
                        .Append("         )")
                        .Append("     )");

            whereClause.Append(" ; ");

            // Set the command text and prepare, so much faster.
            _sqlCeDeleteCommand.CommandText = whereClause.ToString();
            _sqlCeDeleteCommand.Prepare();

            // Finished preparing the delete command.
            return (_sqlCeDeleteCommand);
        }

        /// <summary>
        /// Builds a SELECT command to retrieve a row for conflict resolution.
        /// </summary>
        private SqlCeCommand PrepareSelectCommand(string tableName)
        {
            // If there are no row key column available, we can't isolate
            // the conflicting row to return.
            if (_rowKeyColumnsCache.Count == 0)
            {
                // Without a row key no client row can be located. The field is cleared and null is
                // returned, and ProcessConflict then builds conflicts that hold only the server
                // row.
                return (_sqlCeSelectCommand = null);
            }

            // SELECT * by row key. ProcessConflict uses it to fetch the client's copy of a
            // conflicting row, and EnumerateDeletes runs it with all keys null to obtain the
            // table's column layout.
            _sqlCeSelectCommand = CreateTransactionCommand();
            StringBuilder includeList = new StringBuilder();

            // Setup for processing the columns.
            bool fFirstWhereColumn = true;
            string columnName = null;
            SqlCeParameter param = null;

            // Start building the command text.
            includeList.Append(
                     " SELECT * FROM " + SqlCeSyncUtil.FormatDatabaseObjectName(tableName) + " WHERE ");

            for (int i = 0; i < _rowKeyColumnsCache.Count; i++)
            {
                string columnParameter = ParameterNameOf(_rowKeyColumnsCache[i]);
                SqlCeInfoSchemaColumn infoSchemaColumn = _tableColumnsCache[columnParameter];


                // Formatted column name.
                columnName = SqlCeSyncUtil.FormatDatabaseObjectName(infoSchemaColumn.ColumnName);

                // Needed for AND logic.
                if (!fFirstWhereColumn)
                {
                    includeList.Append(" AND ");
                }
                else
                {
                    fFirstWhereColumn = false;
                }

                // Add to the where clause.
                includeList.Append(columnName).Append(" = ").Append(
                            infoSchemaColumn.ParamName);

                // Create the parameter on the command.
                param = _sqlCeSelectCommand.Parameters.Add(
                                infoSchemaColumn.ParamName,
                                infoSchemaColumn.SqlDataType,
                                infoSchemaColumn.MaxLength);
                if (infoSchemaColumn.IsDecimal)
                {
                    param.Precision = infoSchemaColumn.Precision;
                    param.Scale = infoSchemaColumn.Scale;
                }
            }

            includeList.Append(" ; ");

            // Set the command text and prepare, so much faster.
            _sqlCeSelectCommand.CommandText = includeList.ToString();
            _sqlCeSelectCommand.Prepare();

            // Finished preparing the select command.
            return (_sqlCeSelectCommand);
        }

        /// <summary>
		/// Handle update, update insert conflicts 
		/// </summary>
        private SyncConflict ProcessConflict(SyncTableMetadata tableMetadata, DataRow serverRow)
        {
            // Every conflict carries the server row. The client row is added only when the select
            // finds one, and callers read an empty ClientChange as the row being absent on the
            // client.
            SyncConflict conflict = new SyncConflict();

            // Store the server conflict data.
            conflict.AddServerRow(serverRow);

            if (null != _sqlCeSelectCommand)
            {
                SqlCeCommand sqlCeSelectCommand = _sqlCeSelectCommand;
                // reset all param values to their defaults
                foreach (SqlCeParameter param in sqlCeSelectCommand.Parameters)
                {
                    // All parameters are first reset to their cached defaults, so a key column
                    // absent from the server row does not keep the previous row's value.
                    param.Value = _tableColumnsCache[param.ParameterName].DefaultValue;
                }

                // load the pk param values from server side row
                foreach (string columnName in _rowKeyColumnsCache)
                {
                    string columnParameter = ParameterNameOf(columnName);
                    // Key columns missing from the incoming table keep the default set above.
                    if (serverRow.Table.Columns.Contains(columnName))
                    {
                        sqlCeSelectCommand.Parameters[columnParameter].Value =
                                              serverRow[serverRow.Table.Columns[columnName]];
                    }
                }

                // Fill the datatable using the related table columns.
                using (SqlCeDataAdapter dataAdapter = new SqlCeDataAdapter(sqlCeSelectCommand))
                {
                    using (DataTable clientTable = new DataTable())
                    {
                        clientTable.TableName = tableMetadata.TableName;
                        clientTable.Locale = CultureInfo.InvariantCulture;
                        // Only the first returned row is kept. System columns are removed so the
                        // client row has the same shape as what is sent out.
                        if (dataAdapter.Fill(clientTable) > 0)
                        {
                            SqlCeSyncUtil.RemoveSystemObjects(clientTable);

                            conflict.AddClientRow(clientTable.Rows[0]);
                        }
                    }
                }
            }
            return conflict;
        }

        /// <summary>
        /// Resolve a conflict
        /// </summary>
        private ApplyAction ResolveConflict(SyncConflict syncConflict,
                                            SyncTableMetadata tableMetadata,
                                            SyncSession syncSession,
                                            Exception error)
        {
            // Works in two steps: the conflict type picks a ResolveAction from ConflictResolver,
            // and that action becomes an ApplyAction for the caller's retry loop. For example, a
            // client-update/server-update conflict with ServerWins yields RetryWithForceWrite, and
            // ApplyUpserts reruns the update with Int64.MaxValue as the anchor.
            ApplyAction applyAction = ApplyAction.Continue;

            ResolveAction resolution = ResolveAction.ClientWins;
            switch (syncConflict.ConflictType)
            {
                case ConflictType.ClientUpdateServerUpdateConflict:                     // Conflict: LU-RU
                    resolution = _conflictResolver.ClientUpdateServerUpdateAction;
                    break;
                case ConflictType.ClientUpdateServerDeleteConflict:                     // Conflict: LU-RD
                    resolution = _conflictResolver.ClientUpdateServerDeleteAction;
                    break;
                case ConflictType.ClientDeleteServerUpdateConflict:                     // Conflict: LD-RU
                    resolution = _conflictResolver.ClientDeleteServerUpdateAction;
                    break;
                case ConflictType.ClientInsertServerInsertConflict:                     // Conflict: LI-RI
                    resolution = _conflictResolver.ClientInsertServerInsertAction;
                    break;
                // Error and unknown conflict types go to the event only when StoreErrorAction asks
                // for it. Otherwise they resolve as ClientWins, which means Continue, and the
                // caller records the row as failed.
                default:
                    if (_conflictResolver.StoreErrorAction == ResolveAction.FireEvent)
                    {
                        resolution = ResolveAction.FireEvent;
                    }
                    else
                    {
                        resolution = ResolveAction.ClientWins;
                    }
                    break;
            }

            switch (resolution)
            {
                // With no ApplyChangeFailed handler, the action stays Continue; with handlers,
                // whatever Action they leave on the arguments is returned.
                case ResolveAction.FireEvent:
                    {
                        // let the subscribers decide what to do
                        if (AnyEventSubscribers(EventApplyChangeFailed))
                        {
                            ApplyChangeFailedEventArgs failedEventArgs;
                            failedEventArgs = CreateApplyChangesFailedEventArgs(
                                                tableMetadata,
                                                syncConflict,
                                                error,
                                                syncSession);

                            OnApplyChangeFailed(failedEventArgs);
                            applyAction = failedEventArgs.Action;
                        }
                        break;
                    }

                // ServerWins forces the server change over the client's. ClientWins and every
                // other value leave the client row alone and continue.
                case ResolveAction.ServerWins:
                    {
                        applyAction = ApplyAction.RetryWithForceWrite;
                        break;
                    }

                default:
                    {
                        applyAction = ApplyAction.Continue;
                        break;
                    }
            }

            return (applyAction);
        }

        #endregion

        /// <summary>
        /// Do necessary setup to log and track changes
        /// </summary>
        private void EnableOcsTracking(
                                string tableName,
                                SETRACKINGTYPE seTrackingType)
        {
            // Order matters. The subscription must exist before the article because of the foreign
            // key, and DisableOcsTracking removes a previous article row so CreateSyncArticle's
            // insert does not hit the primary key. Tracking is then enabled with change tracking,
            // automatic version updates, excluded system columns and schema-change tracking.
            // _sqlCeChangeTracking is set only inside a session, so this must run after
            // BeginTransaction.
            Guid clientId = Guid.Empty;

            // Create subscription id
            clientId = CreateSyncSubscription(Guid.Empty);

            // to ensure __sysSyncArticles.ClientID can never be NULL.
            DisableOcsTracking(tableName);

            // Create a sync article
            CreateSyncArticle(tableName, clientId);

            // Enable tracking
            _sqlCeChangeTracking.EnableTracking(
                tableName,
                seTrackingType,
                SEOCSTRACKOPTIONS.TrackChanges |
                    SEOCSTRACKOPTIONS.DoAutoUpdateVersion |
                    SEOCSTRACKOPTIONS.ExcludeSystemColumns |
                    SEOCSTRACKOPTIONS.TrackSchemaChanges);
        }

        /// <summary>
        /// This method applies the changes contained in the DataSet into the database
        /// </summary>
        public override SyncContext ApplyChanges(SyncGroupMetadata groupMetadata, DataSet dataSet, SyncSession syncSession)
        {
            // Argument checks run before any session is opened.
            SyncExpt.CheckArgumentNull(groupMetadata, "groupMetadata");
            SyncExpt.CheckArgumentNull(dataSet, "dataSet");

            if ((groupMetadata.TablesMetadata.Count <= 0) || (dataSet.Tables.Count <= 0))
            {
                SyncExpt.Argument(null, "dataSet");
            }

            // Initialize the SyncContext
            _syncContext = new SyncContext();
            // A fresh context per call; each table's progress is later located by name through
            // GroupProgress.
            _syncContext.GroupProgress = new SyncGroupProgress(groupMetadata, dataSet);

            // Initialize the Sync result to Success
            ApplyAction applyAction = ApplyAction.Continue;

            SqlCeCommand cmdUtil = null;

            bool fRowGuidTracking = false;

            bool transactionCommited = false;

            // Everything below runs in one transaction that also holds the database lock. When
            // this is called from the table-name overloads, BeginTransaction only raises the
            // nesting count, and the outer call commits.
            try
            {
                // Start a transaction - and hold the write lock for the entire ApplyChanges
                BeginTransaction(syncSession);
                // use separate command for queries
                cmdUtil = CreateTransactionCommand();

                // -----------------------
                // 0) raise ApplyingChanges event
                // -----------------------
                if (AnyEventSubscribers(EventApplyingChanges))
                {
                    ApplyingChangesEventArgs evApplyingChanges = CreateApplyingChangesEventArgs(groupMetadata, dataSet, syncSession);
                    OnApplyingChanges(evApplyingChanges);
                }

                // -----------------------
                // A) Handle Deletes
                // -----------------------

                // Process deleted rows from the last table to the first.
                for (int iTable = (groupMetadata.TablesMetadata.Count - 1); iTable >= 0 && applyAction == ApplyAction.Continue; iTable--)
                {
                    // If we have deletions, process them.
                    SyncTableProgress syncTableProgress = null;
                    // Tables are walked from last to first here and from first to last for
                    // upserts. When the metadata lists parents before children, child rows are
                    // deleted before their parents, and parents are inserted before their
                    // children. The loop stops at the first table whose ApplyDeletes returns
                    // anything other than Continue.
                    SyncTableMetadata tableMetadata = groupMetadata.TablesMetadata[iTable];

                    // Snapshot tables carry no deletes.
                    if (SyncDirection.Snapshot != tableMetadata.SyncDirection)
                    {
                        // Find All progress related to this table. ( Every time we need to report progress, we use this).
                        syncTableProgress = _syncContext.GroupProgress.FindTableProgress(tableMetadata.TableName);

                        // this fills up the rowKeyColumnsCache, tableColumnsCache fields
                        _rowKeyColumnsCache = SqlCeSyncUtil.GetTableRowKey(cmdUtil, tableMetadata.TableName, ref fRowGuidTracking);
                        // Both caches must be loaded before PrepareSelectCommand and ApplyDeletes,
                        // which read them. The row-guid flag goes into a local here, not into the
                        // field GetPKBlob uses.
                        _tableColumnsCache = SqlCeSyncUtil.GetTableColumns(cmdUtil, tableMetadata.TableName);

                        // An empty column list means the table is not on the client. Its deletes
                        // are skipped, but the caches are still cleared below.
                        if (_tableColumnsCache.Count > 0)
                        {
                            PrepareSelectCommand(tableMetadata.TableName);

                            // Apply changes for rows in the table that were deleted.
                            applyAction = ApplyDeletes(tableMetadata, syncTableProgress, groupMetadata, dataSet, syncSession);

                            if (null != _sqlCeSelectCommand)
                            {
                                _sqlCeSelectCommand.Dispose();
                                _sqlCeSelectCommand = null;
                            }
                        }

                        // Caches are cleared after each table, so the next table never sees this
                        // one's columns.
                        _tableColumnsCache.Clear(null);
                        _tableColumnsCache = null;
                        _rowKeyColumnsCache.Clear();
                        _rowKeyColumnsCache = null;
                    }
                }

                // -----------------------
                // B) Handle Inserts and Updates
                // Both of these must be done together because they could potentially split an Insert/Update conflict.
                // -----------------------

                // Process added rows from first table to last.
                for (int iTable = 0; iTable < groupMetadata.TablesMetadata.Count && applyAction == ApplyAction.Continue; iTable++)
                {
                    // The value ApplyUpserts returns is not stored, so only the delete phase can
                    // end this loop early. A failed insert or update is recorded in the progress,
                    // and the next table is processed.
                    SyncTableProgress syncTableProgress = null;
                    SyncTableMetadata tableMetadata = groupMetadata.TablesMetadata[iTable];

                    // Find all progress related to this table. (Every time we need to report progress, we use this).
                    syncTableProgress = _syncContext.GroupProgress.FindTableProgress(tableMetadata.TableName);
                    DataTable dataTable = null;
                    ulong lastSentAnchorValue = 0;

                    // Returns false when the incoming DataSet has no table of this name or the
                    // client table has no columns. ApplyUpsertsTableExit runs in either case and
                    // releases whatever Init loaded.
                    if (ApplyUpsertsTableInit(cmdUtil, tableMetadata, out lastSentAnchorValue, dataSet, out dataTable))
                    {
                        // Apply changes for rows in the upsert table that were added.
                        ApplyUpserts(tableMetadata,
                                     syncTableProgress,
                                     groupMetadata,
                                     dataTable,
                                     DataRowState.Added,
                                     lastSentAnchorValue,
                                     syncSession);

                        // Added rows are applied before modified rows of the same table, each in a
                        // full pass over the DataTable.
                        if (SyncDirection.Snapshot != tableMetadata.SyncDirection)
                        {
                            // Apply changes for rows in the upsert table that were modified.
                            ApplyUpserts(tableMetadata,
                                         syncTableProgress,
                                         groupMetadata,
                                         dataTable,
                                         DataRowState.Modified,
                                         lastSentAnchorValue,
                                         syncSession);
                        }
                    }
                    ApplyUpsertsTableExit(tableMetadata);
                }

                // -----------------------
                // C) Update the received anchor of each table.
                // -----------------------
                if (null != groupMetadata.NewAnchor)
                {
                    // Every non-snapshot table gets the group's new anchor as its received anchor,
                    // inside the same transaction, so the anchor moves only if the applied rows
                    // commit. SetTableAnchorInternal throws when a table has no article row, which
                    // rolls everything back.
                    for (int iTable = 0; iTable < groupMetadata.TablesMetadata.Count; iTable++)
                    {
                        SyncTableMetadata tableMetadata = groupMetadata.TablesMetadata[iTable];

                        if (SyncDirection.Snapshot != tableMetadata.SyncDirection)
                        {
                            SetTableAnchorInternal(tableMetadata.TableName, groupMetadata.NewAnchor, "ReceivedAnchor");
                        }
                    }
                }

                // --------------------------------
                // D) raise ChangesApplied event
                // --------------------------------
                if (AnyEventSubscribers(EventChangesApplied))
                {
                    ChangesAppliedEventArgs evChangesApplied = CreateChangesAppliedEventArgs(groupMetadata, dataSet, syncSession);
                    OnChangesApplied(evChangesApplied);
                }

                // Got this far so commit is good.
                transactionCommited = true;
            }
            finally
            {
                // Conflicts recorded as failed rows do not throw, so a run with failed rows still
                // commits the rows that succeeded. Only an exception leaves the flag false and
                // rolls the whole apply back.
                if (null != cmdUtil)
                {
                    cmdUtil.Dispose();
                }

                // commit the transaction only if everything succeeded, otherwise roll it back.
                EndTransaction(transactionCommited, syncSession);
            }

            return _syncContext;
        }

        /// <summary>
        /// Copies each incoming column's value into the insert parameter of the same name. Every
        /// parameter was built from an incoming column, so each row overwrites all of them. A count
        /// of 0 or -1 is reported as a client-insert/server-insert conflict. An engine error such
        /// as a duplicate key becomes that same conflict when the client row can be found, and
        /// ErrorsOccurred otherwise; the exception is handed back for the ApplyChangeFailed event.
        /// </summary>
        private SyncConflict ApplyInsert(SyncTableMetadata tableMetadata, DataRow dataRow, out SqlCeException error)
        {
            SyncExpt.CheckArgumentNull(tableMetadata, "tableMetadata");
            SyncExpt.CheckArgumentNull(dataRow, "dataRow");

            SyncConflict syncConflict = null;
            SqlCeCommand sqlCeInsertCommand = _sqlCeInsertCommand;
            error = null;

            // prepare the insert cmd
            foreach (DataColumn column in dataRow.Table.Columns)
            {
                string columnParameter = ParameterNameOf(column.ColumnName);
                if (sqlCeInsertCommand.Parameters.Contains(columnParameter))
                {
                    sqlCeInsertCommand.Parameters[columnParameter].Value = dataRow[column];
                }
            }

            try
            {
                // The try catch block is for statement caused failures.
                int retValue = SystemCommandExecuteNonQuery(sqlCeInsertCommand);
                if (-1 == retValue || 0 == retValue)
                {
                    syncConflict = ProcessConflict(tableMetadata, dataRow);
                    syncConflict.SyncStage = SyncStage.ApplyingInserts;
                    syncConflict.ConflictType = ConflictType.ClientInsertServerInsertConflict;
                }
            }
            catch (SqlCeException e)
            {
                syncConflict = ProcessConflict(tableMetadata, dataRow);
                syncConflict.ErrorMessage = e.Message;
                syncConflict.SyncStage = SyncStage.ApplyingInserts;
                if ((null == syncConflict.ClientChange) || (syncConflict.ClientChange.Rows.Count == 0))
                {
                    // Probably a unknown conflict
                    syncConflict.ConflictType = ConflictType.ErrorsOccurred;
                }
                else
                {
                    // ClientInsertServerInsertConflict
                    syncConflict.ConflictType = ConflictType.ClientInsertServerInsertConflict;
                }
                error = e;
            }

            return syncConflict;
        }

        /// <summary>
        /// A normal update compares against the last sent anchor, so unsent client changes are
        /// protected. A forced write uses Int64.MaxValue, which every committed change lies below,
        /// so the row is overwritten. A count of 0 or -1 means the row is either missing on the
        /// client, reported as client-delete/server-update, or changed there since the anchor,
        /// reported as client-update/server-update. An engine error is ErrorsOccurred.
        /// </summary>
        private SyncConflict ApplyUpdate(SyncTableMetadata tableMetadata, ulong lastSentAnchorValue,
            DataRow dataRow, ApplyAction action, out SqlCeException error)
        {
            SyncExpt.CheckArgumentNull(tableMetadata, "tableMetadata");
            SyncExpt.CheckArgumentNull(dataRow, "dataRow");

            SyncConflict syncConflict = null;
            SqlCeCommand sqlCeUpdateCommand = _sqlCeUpdateCommand;
            error = null;

            if (ApplyAction.RetryWithForceWrite == action)
            {
                sqlCeUpdateCommand.Parameters[paramSysAnchor].Value = Int64.MaxValue;
            }
            else
            {
                // normal update apply.
                sqlCeUpdateCommand.Parameters[paramSysAnchor].Value = lastSentAnchorValue;
            }

            // prepare the update cmd
            foreach (DataColumn column in dataRow.Table.Columns)
            {
                string columnParameter = ParameterNameOf(column.ColumnName);
                if (sqlCeUpdateCommand.Parameters.Contains(columnParameter))
                {
                    sqlCeUpdateCommand.Parameters[columnParameter].Value = dataRow[column];
                }
            }

            try
            {
                // The try catch block is for statement caused failures.
                int retValue = SystemCommandExecuteNonQuery(sqlCeUpdateCommand);
                if ((-1 == retValue) || (0 == retValue))
                {
                    syncConflict = ProcessConflict(tableMetadata, dataRow);
                    syncConflict.SyncStage = SyncStage.ApplyingUpdates;
                    if ((null == syncConflict.ClientChange) || (syncConflict.ClientChange.Rows.Count == 0))
                    {
                        // Client delete server update conflict.
                        syncConflict.ConflictType = ConflictType.ClientDeleteServerUpdateConflict;
                    }
                    else
                    {
                        // Client update server update conflict.
                        syncConflict.ConflictType = ConflictType.ClientUpdateServerUpdateConflict;
                    }
                }
            }
            catch (SqlCeException e)
            {
                syncConflict = ProcessConflict(tableMetadata, dataRow);
                syncConflict.SyncStage = SyncStage.ApplyingUpdates;
                syncConflict.ConflictType = ConflictType.ErrorsOccurred;
				syncConflict.ErrorMessage = e.Message;
                error = e;
            }

            return syncConflict;
        }

        /// <summary>
        /// Key values come from the row's columns named in the row-key cache. A missing key column
        /// throws instead of producing a conflict, which ends ApplyChanges and rolls it back. When
        /// nothing is deleted and the client has no such row either, both sides deleted it, and
        /// null is returned, which the caller counts as applied. A client row that still exists but
        /// was changed since the anchor is a client-update/server-delete conflict.
        /// </summary>
        private SyncConflict ApplyDelete(SyncTableMetadata tableMetadata, ulong lastSentAnchorValue,
            DataRow dataRow, ApplyAction action, out SqlCeException error)
        {
            SyncExpt.CheckArgumentNull(tableMetadata, "tableMetadata");
            SyncExpt.CheckArgumentNull(dataRow, "dataRow");

            SyncConflict syncConflict = null;
            SqlCeCommand sqlCeDeleteCommand = _sqlCeDeleteCommand;
            error = null;

            if (ApplyAction.RetryWithForceWrite == action)
            {
                sqlCeDeleteCommand.Parameters[paramSysAnchor].Value = Int64.MaxValue;
            }
            else
            {
                // normal delete apply.
                sqlCeDeleteCommand.Parameters[paramSysAnchor].Value = lastSentAnchorValue;
            }

            for (int i = 0; i < _rowKeyColumnsCache.Count; i++)
            {
                // DataColumnCollection returns null for an unknown name, which is how a missing
                // key column is detected.
                DataColumn keyColumn = dataRow.Table.Columns[_rowKeyColumnsCache[i]];
                if (null != keyColumn)
                {
                    string columnParameter = ParameterNameOf(keyColumn.ColumnName);
                    if (sqlCeDeleteCommand.Parameters.Contains(columnParameter))
                    {
                        sqlCeDeleteCommand.Parameters[columnParameter].Value = dataRow[keyColumn];
                    }
                }
                else
                {
                    throw SyncExpt.MissingPrimaryKeyValue(
                              tableMetadata.TableName,
                              _rowKeyColumnsCache[i],
                              SyncStage.ApplyingDeletes,
                              "Microsoft SQL Server Compact",
                              "http://www.microsoft.com/sql/editions/compact/default.mspx"
                       );
                }
            }

            try
            {
                //The try catch block is for statement caused failures.
                int retValue = SystemCommandExecuteNonQuery(sqlCeDeleteCommand);
                if ((-1 == retValue) || (0 == retValue))
                {
                    syncConflict = ProcessConflict(tableMetadata, dataRow);
                    syncConflict.SyncStage = SyncStage.ApplyingDeletes;
                    if ((null == syncConflict.ClientChange) || (syncConflict.ClientChange.Rows.Count == 0))
                    {
                        // client and server delete - not a reportable conflict
                        syncConflict = null;
                    }
                    else
                    {
                        // Client update server delete conflict
                        syncConflict.ConflictType = ConflictType.ClientUpdateServerDeleteConflict;
                    }
                }
            }
            catch (SqlCeException e)
            {
                syncConflict = ProcessConflict(tableMetadata, dataRow);
                syncConflict.SyncStage = SyncStage.ApplyingDeletes;
                syncConflict.ConflictType = ConflictType.ErrorsOccurred;
				syncConflict.ErrorMessage = e.Message;
                error = e;
            }
            return (syncConflict);
        }


        private bool ApplyUpsertsTableInit(
                   SqlCeCommand cmdUtil,
                   SyncTableMetadata tableMetadata,
                   out ulong lastSentAnchorValue,
                   DataSet dataSet,
                   out DataTable dataTable)
        {
            // Resets per-table state and loads the column cache, then the row key, because the
            // Prepare methods read both. It prepares SELECT and INSERT, and for non-snapshot
            // tables also UPDATE and the tombstone delete. The sent anchor's first eight bytes
            // become lastSentAnchorValue, which stays 0 when the table has no article row or a
            // null anchor. PrepareInsertCommand throws when no column is shared, which aborts
            // ApplyChanges.
            _fRowGuidTracking = false;
            dataTable = null;
            lastSentAnchorValue = 0;
            _fClientSchemaNotMatchError = false;

            if (!dataSet.Tables.Contains(tableMetadata.TableName))
            {
                return false;
            }

            dataTable = dataSet.Tables[tableMetadata.TableName];

            // Get the current table definition on client.
            _tableColumnsCache = SqlCeSyncUtil.GetTableColumns(cmdUtil, tableMetadata.TableName);

            // Leaves the cache loaded; ApplyUpsertsTableExit clears it.
            if (_tableColumnsCache.Count <= 0)
            {
                return false;   // continue next table
            }

            // Get the row key columns from the client table.
            _rowKeyColumnsCache = SqlCeSyncUtil.GetTableRowKey(
                                       cmdUtil, tableMetadata.TableName, ref _fRowGuidTracking);

            // Prep commands
            PrepareSelectCommand(tableMetadata.TableName);
            PrepareInsertCommand(tableMetadata.TableName, dataTable);

            if (SyncDirection.Snapshot != tableMetadata.SyncDirection)
            {
                // Updates are not applied to snapshot tables.
                PrepareUpdateCommand(tableMetadata.TableName, dataTable);
                PrepareSpuriousDeletesCommand(tableMetadata.TableName);
            }

            lastSentAnchorValue = 0;
            SyncAnchor tableAnchor = GetTableAnchorInternal(tableMetadata.TableName, "SentAnchor");
            if (null != tableAnchor)
            {
                if (!tableAnchor.IsNull())
                {
                    // Read with BitConverter, the same encoding GetChanges uses for the anchor it
                    // returns.
                    lastSentAnchorValue = BitConverter.ToUInt64(tableAnchor.Anchor, 0);
                }
            }

            return true;
        }

        /// <summary>
        /// Releases everything ApplyUpsertsTableInit created, and tolerates fields Init never set
        /// because it returned early.
        /// </summary>
        private void ApplyUpsertsTableExit(SyncTableMetadata tableMetadata)
        {
            if (null != _tableColumnsCache)
            {
                _tableColumnsCache.Clear(null);
                _tableColumnsCache = null;
            }

            if (null != _rowKeyColumnsCache)
            {
                _rowKeyColumnsCache.Clear();
                _rowKeyColumnsCache = null;
            }

            if (null != _sqlCeSelectCommand)
            {
                _sqlCeSelectCommand.Dispose();
                _sqlCeSelectCommand = null;
            }

            if (null != _sqlCeInsertCommand)
            {
                _sqlCeInsertCommand.Dispose();
                _sqlCeInsertCommand = null;
            }

            // The update command is created only for non-snapshot tables.
            if ((SyncDirection.Snapshot != tableMetadata.SyncDirection) && (null != _sqlCeUpdateCommand))
            {
                // The update command only exists for non-snapshot tables.
                _sqlCeUpdateCommand.Dispose();
                _sqlCeUpdateCommand = null;
            }

            _fRowGuidTracking = false;

            if (null != _sqlCeSpuriousDeletesCommand)
            {
                _sqlCeSpuriousDeletesCommand.Dispose();
                _sqlCeSpuriousDeletesCommand = null;
            }
        }

        private ApplyAction ApplyUpserts(
                     SyncTableMetadata tableMetadata,
                     SyncTableProgress tableProgress,
                     SyncGroupMetadata groupMetadata,
                     DataTable dataTable,
                     DataRowState applicableState,
                     ulong lastSentAnchorValue,
                     SyncSession syncSession)
        {
            // Applies the rows whose state equals applicableState, one at a time, inside a retry
            // loop driven by ResolveConflict. A successful row counts as applied, and a conflict
            // resolved as Continue, or as any action not handled here, is recorded as failed.
            // Modified rows are skipped silently on snapshot tables and when PrepareUpdateCommand
            // found nothing to set. applyAction is reset per row, so the returned value belongs to
            // the last row processed.
            SyncConflict syncConflict = null;
            ApplyAction applyAction = ApplyAction.Continue;

            // Apply each added/modified row.
            for (int rowIdx = 0; rowIdx < dataTable.Rows.Count; rowIdx++)
            {
                DataRow currentRow = dataTable.Rows[rowIdx];
                DataRowState rowState = currentRow.RowState;
                applyAction = ApplyAction.Continue;

                if (applicableState == rowState)
                {
                    bool fRowSkipped = false;

                    // Each pass applies the row once with its current state. continue retries,
                    // possibly with a changed state or a forced write, and break ends the row.
                    while (true)        //for RetryApplyingRows and RetryWithForceWrite
                    {
                        // Skipped rows count neither as applied nor as failed, and they raise no
                        // progress event.
                        if (((DataRowState.Modified == rowState) &&
                                (SyncDirection.Snapshot == tableMetadata.SyncDirection)) ||
                                ((DataRowState.Modified == rowState) && _fClientSchemaNotMatchError))
                        {
                            // updates can't be applied to this table - skip the row
                            fRowSkipped = true;
                            break;
                        }

                        SqlCeException error = null;
                        if (DataRowState.Added == rowState)                                 // apply adds
                        {
                            syncConflict = ApplyInsert(tableMetadata, currentRow, out error);
                        }
                        else if (DataRowState.Modified == rowState)                         // apply updates
                        {
                            syncConflict = ApplyUpdate(tableMetadata,
                                                       lastSentAnchorValue,
                                                       currentRow,
                                                       applyAction,
                                                       out error);
                        }

                        if (null == syncConflict)
                        {
                            ++tableProgress.ChangesApplied;
                            break;
                        }

                        // RetryApplyingRows repeats the same attempt with the same action, leaving
                        // the state and anchor unchanged.
                        applyAction = ResolveConflict(syncConflict, tableMetadata, syncSession, error);
                        if (ApplyAction.RetryApplyingRows == applyAction)
                        {
                            // repeat loop to apply the row again
                            continue;       // goto while(true)
                        }

                        // A forced write applies only to real conflicts; Unknown and
                        // ErrorsOccurred fall through and are recorded as failed.
                        if ((ApplyAction.RetryWithForceWrite == applyAction) &&
                            (ConflictType.Unknown != syncConflict.ConflictType) &&
                            (ConflictType.ErrorsOccurred != syncConflict.ConflictType))
                        {
                            // An insert that collided with an existing client row is retried as an
                            // update with the Int64.MaxValue anchor. For example, the server
                            // inserts key 7 while the client already has key 7. The insert throws
                            // on the duplicate key, the select finds the client row, the resolver
                            // says ServerWins, and the row is rewritten as an update. On a
                            // snapshot table, the switch to Modified lands in the skip branch
                            // instead.
                            if (DataRowState.Added == rowState)
                            {
                                // retry as an update (matches the PK violation cause)
                                rowState = DataRowState.Modified;
                                continue;       // goto while(true)
                            }

                            // An update conflict where the client row exists retries the same
                            // update, now with the forced anchor.
                            if ((null != syncConflict.ClientChange) &&
                                        (syncConflict.ClientChange.Rows.Count != 0))
                            {
                                // the row exists - retry the unconditional update
                                continue;           // goto while(true)
                            }

                            // the row doesn't exist - retry as an insert
                            rowState = DataRowState.Added;

                            // If a Spurious delete in oltp - delete old values
                            byte[] rowKey = GetPKBlob(currentRow);
                            // The row is missing on the client, so it is inserted instead. The
                            // tombstone for the same packed key is deleted first with the prepared
                            // command, so the client does not keep a deleted record for a row that
                            // now exists.
                            _sqlCeSpuriousDeletesCommand.Parameters["@RK"].Value = rowKey;
                            SystemCommandExecuteNonQuery(_sqlCeSpuriousDeletesCommand);

                            continue;
                        }

                        // Continue, ErrorsOccurred and *others* are reported as failures
                        tableProgress.Conflicts.Add(syncConflict);
                        ++tableProgress.ChangesFailed;
                        break;
                    }   // while(true)

                    if (fRowSkipped)
                    {
                        continue;
                    }

                    // Progress is raised for applied and failed rows. RowIndex and DataTable point
                    // at the current row only while the handlers run.
                    if (AnyEventSubscribers(EventSyncProgress))     // raise SyncProgress event
                    {
                        tableProgress.RowIndex = rowIdx;
                        tableProgress.DataTable = currentRow.Table;
                        SyncStage syncStage = (DataRowState.Added == applicableState) ? SyncStage.ApplyingInserts : SyncStage.ApplyingUpdates;
                        SyncProgressEventArgs evSyncProgress = CreateSyncProgressEventArgs(tableMetadata, tableProgress, groupMetadata, syncStage);
                        OnSyncProgress(evSyncProgress);
                        tableProgress.RowIndex = 0;           // cleanup back-pointers
                        tableProgress.DataTable = null;
                    }
                }           // !(if row state == applicable)
            }           // for each row in the table          

            return applyAction;
        }

        private ApplyAction ApplyDeletes(SyncTableMetadata tableMetadata,
                                         SyncTableProgress tableProgress,
                                         SyncGroupMetadata groupMetadata,
                                         DataSet dataSet,
                                         SyncSession syncSession)
        {
            // Applies the incoming rows that are in the Deleted state. A Deleted DataRow's current
            // values cannot be read, so each row is rejected to read its key and deleted again
            // afterwards. The DELETE command and the sent anchor are loaded on the first deleted
            // row only, and the command is disposed when the table is done.
            SyncConflict syncConflict = null;
            ApplyAction applyAction = ApplyAction.Continue;

            // Apply each deleted row.
            if (dataSet.Tables.Contains(tableMetadata.TableName))
            {
                DataTable dataTable = dataSet.Tables[tableMetadata.TableName];
                SyncAnchor lastSentAnchor = null;
                ulong lastSentAnchorValue = 0;

                for (int rowIdx = 0; rowIdx < dataTable.Rows.Count; rowIdx++)
                {
                    DataRow currentRow = dataTable.Rows[rowIdx];
                    applyAction = ApplyAction.Continue;

                    if (DataRowState.Deleted == currentRow.RowState)
                    {
                        // Tables without deleted rows never build a DELETE command.
                        if (null == _sqlCeDeleteCommand)
                        {
                            // Prep DELETE statement - this is delayed until there are deletes to apply.
                            PrepareDeleteCommand(tableMetadata.TableName);
                        }

                        // The anchor is read once per table; lastSentAnchorValue stays 0 when
                        // there is no article row or the anchor is null.
                        if (null == lastSentAnchor)
                        {
                            lastSentAnchor = GetTableAnchorInternal(tableMetadata.TableName, "SentAnchor");

                            if (null != lastSentAnchor)
                            {
                                if (!lastSentAnchor.IsNull())
                                {
                                    lastSentAnchorValue = BitConverter.ToUInt64(lastSentAnchor.Anchor, 0);
                                }
                            }
                        }

                        // After this the row is Unchanged and holds its original values, which
                        // ApplyDelete and ProcessConflict read.
                        currentRow.RejectChanges();

                        // Apply the table deletes and resolve conflicts in a loop
                        while (true)
                        {
                            SqlCeException error = null;
                            syncConflict = ApplyDelete(tableMetadata,
                                            lastSentAnchorValue,
                                            currentRow,
                                            applyAction,
                                            out error);

                            // A successful forced delete would otherwise leave applyAction at
                            // RetryWithForceWrite, so it is reset to keep ApplyChanges' table loop
                            // going.
                            if (null == syncConflict)
                            {
                                ++tableProgress.ChangesApplied;
                                applyAction = ApplyAction.Continue;     // a forced write that succeeded does not stop the apply
                                break;
                            }

                            applyAction = ResolveConflict(syncConflict, tableMetadata, syncSession, error);
                            if (ApplyAction.RetryApplyingRows == applyAction)
                            {
                                continue;       // goto while (true)
                            }

                            // A forced delete repeats the statement with the Int64.MaxValue
                            // anchor; Unknown and ErrorsOccurred conflicts are recorded as failed
                            // instead.
                            if ((ApplyAction.RetryWithForceWrite == applyAction) &&
                                (ConflictType.Unknown != syncConflict.ConflictType) &&
                                (ConflictType.ErrorsOccurred != syncConflict.ConflictType))
                            {
                                // repeat loop to do unconditional delete
                                continue;       // goto while (true)
                            }

                            tableProgress.Conflicts.Add(syncConflict);
                            ++tableProgress.ChangesFailed;
                            break;
                        }      // while(true)

                        if (AnyEventSubscribers(EventSyncProgress))     // raise SyncProgress event
                        {
                            tableProgress.RowIndex = rowIdx;
                            tableProgress.DataTable = currentRow.Table;
                            SyncProgressEventArgs evSyncProgress = CreateSyncProgressEventArgs(tableMetadata, tableProgress, groupMetadata, SyncStage.ApplyingDeletes);
                            OnSyncProgress(evSyncProgress);
                            tableProgress.RowIndex = 0;           // cleanup back-pointers
                            tableProgress.DataTable = null;
                        }

                        // restore the deleted state of the in-memory row
                        currentRow.Delete();
                    }
                }

                // Cleanup the deletes command
                if (null != _sqlCeDeleteCommand)
                {
                    // Disposed here so the next table builds its own command from its own caches.
                    _sqlCeDeleteCommand.Dispose();
                    _sqlCeDeleteCommand = null;
                }
            }

            // applyAction is reset at the start of every row, deleted or not, so this value
            // reflects only the last row of the table.
            return applyAction;
        }

        /// <summary>
        /// EventHandlerList returns null for a key with no handlers.
        /// </summary>
        private bool AnyEventSubscribers(object eventObject)
        {
            return ((null != Events[eventObject]));
        }

        internal virtual CreatingSchemaEventArgs CreateCreatingSchemaEvent(SyncTable syncTable, SyncSchema syncSchema)
        {
            // Event arguments carry the live connection and transaction, so handlers can run their
            // own commands inside the sync transaction.
            return new CreatingSchemaEventArgs(syncTable, syncSchema, _sqlCeConnection, _sqlCeTransaction);
        }

        /// <summary>
        /// Raise the CreatingSchema event
        /// </summary>
        /// <param name="value">CreatingSchema event data arguments</param>
        protected virtual void OnCreatingSchema(CreatingSchemaEventArgs value)
        {
            // Each On method looks up the combined delegate stored under its key and invokes it
            // only when one is present; derived classes can override these to intercept the event.
            EventHandler<CreatingSchemaEventArgs> handler = (EventHandler<CreatingSchemaEventArgs>)Events[EventCreatingSchema];
            if (null != handler)
            {
                handler(this, value);
            }
        }

        internal virtual SchemaCreatedEventArgs CreateSchemaCreatedEvent(SyncTable syncTable, SyncSchema syncSchema)
        {
            return new SchemaCreatedEventArgs(syncTable, syncSchema, _sqlCeConnection, _sqlCeTransaction);
        }

        /// <summary>
        /// Raise the SchemaCreated event
        /// </summary>
        /// <param name="value">SchemaCreated event data arguments</param>
        protected virtual void OnSchemaCreated(SchemaCreatedEventArgs value)
        {
            EventHandler<SchemaCreatedEventArgs> handler = (EventHandler<SchemaCreatedEventArgs>)Events[EventSchemaCreated];
            if (null != handler)
            {
                handler(this, value);
            }
        }

        /// <summary>
        /// Passes the error and the current context, so a handler can inspect the conflict and set
        /// the action that ResolveConflict returns.
        /// </summary>
        internal virtual ApplyChangeFailedEventArgs CreateApplyChangesFailedEventArgs(SyncTableMetadata tableMetadata, SyncConflict syncConflict,
            Exception error, SyncSession syncSession)
        {
            return new ApplyChangeFailedEventArgs(
                                    tableMetadata,
                                    syncConflict,
                                    error,
                                    syncSession,
                                    _syncContext,
                                    _sqlCeConnection,
                                    _sqlCeTransaction);
        }

        /// <summary>
        /// Raise the ApplyChangesFailed event
        /// </summary>
        /// <param name="value">ApplyChangesFailed event data arguments</param>
        protected virtual void OnApplyChangeFailed(ApplyChangeFailedEventArgs value)
        {
            EventHandler<ApplyChangeFailedEventArgs> handler = (EventHandler<ApplyChangeFailedEventArgs>)Events[EventApplyChangeFailed];
            if (null != handler)
            {
                handler(this, value);
            }
        }

        internal virtual ApplyingChangesEventArgs CreateApplyingChangesEventArgs(
            SyncGroupMetadata groupMetadata,
            DataSet dataSet,
            SyncSession syncSession)
        {
            return
                new ApplyingChangesEventArgs(
                        groupMetadata,
                        dataSet,
                        syncSession,
                        _syncContext,
                        _sqlCeConnection,
                        _sqlCeTransaction);
        }

        /// <summary>
        /// Raise the ApplyingChanges event
        /// </summary>
        /// <param name="value">ApplyingChanges event data arguments</param>
        protected virtual void OnApplyingChanges(ApplyingChangesEventArgs value)
        {
            EventHandler<ApplyingChangesEventArgs> handler = (EventHandler<ApplyingChangesEventArgs>)Events[EventApplyingChanges];
            if (null != handler)
            {
                handler(this, value);
            }
        }

        internal virtual ChangesAppliedEventArgs CreateChangesAppliedEventArgs(
            SyncGroupMetadata groupMetadata,
            DataSet dataSet,
            SyncSession syncSession)
        {
            return
                new ChangesAppliedEventArgs(
                        groupMetadata,
                        syncSession,
                        _syncContext,
                        _sqlCeConnection,
                        _sqlCeTransaction);
        }

        /// <summary>
        /// Raise the ChangesApplied event
        /// </summary>
        /// <param name="value">ChangesApplied event data arguments</param>
        protected virtual void OnChangesApplied(ChangesAppliedEventArgs value)
        {
            EventHandler<ChangesAppliedEventArgs> handler = (EventHandler<ChangesAppliedEventArgs>)Events[EventChangesApplied];
            if (null != handler)
            {
                handler(this, value);
            }
        }

        internal virtual SelectingChangesEventArgs CreateSelectingChangesEventArgs(SyncGroupMetadata groupMetadata, SyncSession syncSession)
        {
            return
                new SelectingChangesEventArgs(
                        groupMetadata,
                        syncSession,
                        _syncContext,
                        _sqlCeConnection,
                        _sqlCeTransaction);
        }

        /// <summary>
        /// Raise the SelectingChanges event
        /// </summary>
        /// <param name="value">SelectingChanges event data arguments</param>
        protected virtual void OnSelectingChanges(SelectingChangesEventArgs value)
        {
            EventHandler<SelectingChangesEventArgs> handler = (EventHandler<SelectingChangesEventArgs>)Events[EventSelectingChanges];
            if (null != handler)
            {
                handler(this, value);
            }
        }

        internal virtual ChangesSelectedEventArgs CreateChangesSelectedEventArgs(SyncGroupMetadata groupMetadata, SyncSession syncSession)
        {
            return
                new ChangesSelectedEventArgs(
                        groupMetadata,
                        syncSession,
                        _syncContext,
                        _sqlCeConnection,
                        _sqlCeTransaction);
        }

        /// <summary>
        /// Raise the ChangesSelected event
        /// </summary>
        /// <param name="value">ChangesSelected event data arguments</param>
        protected virtual void OnChangesSelected(ChangesSelectedEventArgs value)
        {
            EventHandler<ChangesSelectedEventArgs> handler = (EventHandler<ChangesSelectedEventArgs>)Events[EventChangesSelected];
            if (null != handler)
            {
                handler(this, value);
            }
        }

        /// <summary>
        /// Reads _syncContext.GroupProgress, so it may only be called while a GetChanges or
        /// ApplyChanges context exists.
        /// </summary>
        internal virtual SyncProgressEventArgs CreateSyncProgressEventArgs(
            SyncTableMetadata tableMetadata,
            SyncTableProgress tableProgress,
            SyncGroupMetadata groupMetadata,
            SyncStage syncStage)
        {
            return
                new SyncProgressEventArgs(
                    tableMetadata,
                    tableProgress,
                    groupMetadata,
                    _syncContext.GroupProgress,
                    syncStage);
        }

        /// <summary>
        /// Raise the SyncProgress event
        /// 
        /// NOTE: Take care when using this event because it is raised often.
        /// </summary>
        /// <param name="value">SyncProgress event data arguments</param>
        protected virtual void OnSyncProgress(SyncProgressEventArgs value)
        {
            EventHandler<SyncProgressEventArgs> handler = (EventHandler<SyncProgressEventArgs>)Events[EventSyncProgress];
            if (null != handler)
            {
                handler(this, value);
            }
        }

        /// <summary>
        /// Releases unmanaged resources when the object is garbage collected
        /// without having been disposed.
        /// </summary>
        ~SqlCeClientSyncProvider()
        {
            // On the finalizer path only the native error object is released, since managed
            // members may already have been finalized.
            Dispose(false);
        }

        /// <summary>
        /// Releases all resources.
        /// </summary>
        public sealed override void Dispose()
        {
            // Suppresses finalization because Dispose(true) has already released everything the
            // finalizer would.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes and finalizes the object.
        /// </summary>
        /// <param name="disposing">
        /// If called from Dispose, set to True and we'll dispose any contained resources.
        /// If called from Finalize, only the native error object is released.
        /// </param>
        [SuppressMessage("Microsoft.Reliability", "CA2004:RemoveCallsToGCKeepAlive")]
        protected virtual void Dispose(bool disposing)
        {
            // Managed members are disposed only when called from Dispose(), and each is set to
            // null so a second call skips it. The native error object is released on both paths.
            lock (thisLock)
            {
                if (disposing)
                {
                    if (null != _sqlCeChangeTracking)
                    {
                        _sqlCeChangeTracking.Dispose();
                        _sqlCeChangeTracking = null;
                    }

                    if (null != _sqlCeConnection)
                    {
                        Disconnect();
                        _sqlCeConnection.Dispose();
                        _sqlCeConnection = null;
                    }

                    if (null != _sqlCeSyncLock)
                    {
                        _sqlCeSyncLock.Dispose();
                        _sqlCeSyncLock = null;
                    }

                    if (null != Events)                        // free event handlers
                    {
                        Events.Dispose();
                        Events = null;
                    }
                }

                // release the error object
                if (IntPtr.Zero != pError)
                {
                    // A failure HRESULT from the release is translated by ProcessResults; the
                    // field is then cleared so a later call skips it.
                    int hr = NativeMethods.SafeRelease(ref pError);
                    if (0 != hr)
                    {
                        ProcessResults(hr);                 // translate error in errorInstance to exception
                    }
                    pError = IntPtr.Zero;
                }
                GC.KeepAlive(pError);
            }
        }       // Dispose

        /// <summary>
        /// process the various error messages and error info objects
        /// translate then to clr exceptions
        /// </summary>
        private void ProcessResults(int hr)
        {
            // The connection turns the HRESULT and the error object into an exception, or null for
            // success, which is then thrown. After Dispose the connection is null, and
            // SyncExpt.InvalidOperation is called instead.
            if (null != _sqlCeConnection)
            {
                Exception e = _sqlCeConnection.ProcessResults(hr, pError, this);
                if (null != e)
                {
                    throw e;
                }
            }
            else
            {
                SyncExpt.InvalidOperation("Internal Error in SqlCeClientSyncProvider");
            }
        }

        #region Props/Ctors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SqlCeClientSyncProvider()
            : base()
        {
            // Field initializers have already run, so the connection exists for ProcessResults if
            // creating the error object fails.
            int hr = NativeMethods.CreateErrorInstance(ref pError);
            if (0 != hr)
            {
                ProcessResults(hr);
            }
        }

        /// <summary>
        /// Creates a provider for the given connection string.
        /// </summary>
        public SqlCeClientSyncProvider(string connectionString)
            : this()
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Creates a provider for the given connection string, optionally creating the database.
        /// </summary>
        public SqlCeClientSyncProvider(string connectionString, bool createDbIfNotExists)
            : this(connectionString)
        {
            CreateDatabaseIfNotExists = createDbIfNotExists;
        }
        #endregion

        #region Connection

        /// <summary>
        /// Gets the connection to the client database.
        /// </summary>
        public IDbConnection Connection
        {
            get
            {
                // Returns the provider's own connection, which is open only inside a session.
                return _sqlCeConnection;
            }
        }

        /// <summary>
        /// Gets or sets the connection string to the data store.
        /// The value is only changed while the connection is closed.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                SyncExpt.CheckArgumentNull(_sqlCeConnection, "ClientConnection");
                return _sqlCeConnection.ConnectionString;
            }
            set
            {
                SyncExpt.CheckArgumentNull(_sqlCeConnection, "ClientConnection");
                // A value set while the connection is open is dropped without an error.
                if (ConnectionState.Closed == _sqlCeConnection.State)
                {
                    _sqlCeConnection.ConnectionString = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// Gets or sets the id of this client; a subscription is created on first use.
        /// </summary>
        public override Guid ClientId
        {
            // The first read opens a session, or nests in the current one, then finds or creates
            // the subscription and keeps its id. EndTransaction is called with commit true in
            // every case.
            get
            {
                if (Guid.Empty == _clientId)
                {
                    try
                    {
                        BeginTransaction(null);
                        _clientId = CreateSyncSubscription(Guid.Empty);
                        _clientIdGenerated = true;
                    }
                    finally
                    {
                        EndTransaction(true, null);
                    }
                }
                return _clientId;
            }
            set
            {
                // A caller's id is marked as not generated, so the next subscription is created
                // with it and with Guid.Empty as the machine id.
                _clientId = value;
                _clientIdGenerated = false;
            }
        }

        /// <summary>
        /// Gets or sets the number of days change tracking metadata is kept.
        /// </summary>
        public int RetentionInDays
        {
            get
            {
                return _retentionPeriodInDays;
            }
            set
            {
                // Zero and negative values are stored as 0.
                if (value <= 0)
                {
                    _retentionPeriodInDays = 0;
                    return;
                }
                _retentionPeriodInDays = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the database file is created when it does not exist.
        /// </summary>
        public bool CreateDatabaseIfNotExists
        {
            get
            {
                return _createDatabaseIfNotExists;
            }
            set
            {
                _createDatabaseIfNotExists = value;
            }
        }

        /// <summary>
        /// Gets the conflict resolution settings.
        /// </summary>
        public SyncConflictResolver ConflictResolver
        {
            get
            {
                return _conflictResolver;
            }
        }

        /// <summary>
        /// Turns tracking off and removes the table's article row, but only when the table is
        /// currently tracked; an untracked table is left alone. Runs inside the caller's
        /// transaction.
        /// </summary>
        internal void DisableOcsTracking(string tableName)
        {
            string truncTableName = SqlCeSyncUtil.UnformatDatabaseObjectName(tableName);

            bool fTableTracked = false;

            // Disable Tracking if the table is tracked
            fTableTracked = _sqlCeChangeTracking.IsTableTracked(truncTableName);
            
            if (!fTableTracked)
            {
                return;
            }

            _sqlCeChangeTracking.DisableTracking(truncTableName);

            SqlCeCommand cmdUtil = CreateTransactionCommand();

            try
            {
                cmdUtil.CommandText =
                    "DELETE FROM __sysSyncArticles WHERE TableName = @tablename";
                cmdUtil.Parameters.AddWithValue("@tablename", truncTableName);

                SystemCommandExecuteNonQuery(cmdUtil);
            }
            catch (SqlCeException)
            {
                // ignored ... if __sysSyncArticles has been dropped
            }
            finally
            {
                cmdUtil.Dispose();
            }
        }
        
        /// <summary>
        /// Removes a table completely. Tracking goes first, then every foreign key where the table
        /// is on either side, then its remaining constraints, then the table itself. The foreign
        /// keys must be gone before DROP TABLE can succeed, and each is dropped from its owning
        /// table, column 1 of the first query. These statements run with the user's engine flags.
        /// </summary>
        internal void DropOcsTable(string tableName)
        {
            string truncTableName = SqlCeSyncUtil.UnformatDatabaseObjectName(tableName);

            // Disable Ocs Tracking
            DisableOcsTracking(tableName);

            // We need to drop table and all constraints on it.
            SqlCeDataReader dataReader = null;
            SqlCeCommand cmdUtil = null;
            SqlCeCommand cmd = null;

            // Drop constraints on Parent and child relationships.
            StringBuilder commandText;

            try
            {
                cmdUtil = CreateTransactionCommand();
                // Matches foreign keys defined on this table and those whose referenced unique
                // constraint is on this table.
                cmdUtil.CommandText =
                    "SELECT CONSTRAINT_NAME, CONSTRAINT_TABLE_NAME " +
                    " FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS WHERE " +
                    " CONSTRAINT_TABLE_NAME=@PARENT_TABLE OR UNIQUE_CONSTRAINT_TABLE_NAME = @CHILD_TABLE ";
                cmdUtil.Parameters.AddWithValue("@PARENT_TABLE", tableName);
                cmdUtil.Parameters.AddWithValue("@CHILD_TABLE", tableName);

                dataReader = cmdUtil.ExecuteReader();
                while (dataReader.Read())
                {
                    commandText = new StringBuilder();
                    commandText.Append("ALTER TABLE ").Append(
                        SqlCeSyncUtil.FormatDatabaseObjectName(dataReader.GetString(1))).Append(" DROP CONSTRAINT ").Append(
                        SqlCeSyncUtil.FormatDatabaseObjectName(dataReader.GetString(0)));

                    // Each drop runs on its own command while the reader is still open, and that
                    // command is disposed at once.
                    cmd = CreateTransactionCommand();
                    cmd.CommandText = commandText.ToString();
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                    cmd = null;
                }
            }
            finally
            {
                if (null != dataReader)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                    dataReader = null;
                }

                if (null != cmd)
                {
                    cmd.Dispose();
                    cmd = null;
                }

                if (null != cmdUtil)
                {
                    cmdUtil.Dispose();
                    cmdUtil = null;
                }
            }

            // Drop any remaining constraints
            try
            {
                cmdUtil = CreateTransactionCommand();
                // This second pass catches what the first pass did not, such as the primary key.
                cmdUtil.CommandText =
                    "SELECT CONSTRAINT_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS " +
                    "WHERE TABLE_NAME=@tablename";
                cmdUtil.Parameters.AddWithValue("@tablename", truncTableName);

                dataReader = cmdUtil.ExecuteReader();
                while (dataReader.Read())
                {
                    commandText = new StringBuilder();
                    commandText.Append("ALTER TABLE ").Append(
                        SqlCeSyncUtil.FormatDatabaseObjectName(tableName)).Append(" DROP CONSTRAINT ").Append(
                        SqlCeSyncUtil.FormatDatabaseObjectName(dataReader.GetString(0)));

                    cmd = CreateTransactionCommand();
                    cmd.CommandText = commandText.ToString();
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                    cmd = null;
                }
            }
            finally
            {
                if (null != dataReader)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                    dataReader = null;
                }

                if (null != cmd)
                {
                    cmd.Dispose();
                    cmd = null;
                }

                if (null != cmdUtil)
                {
                    cmdUtil.Dispose();
                    cmdUtil = null;
                }
            }

            // Drop the table.
            SqlCeCommand cmd1 = null;
            try
            {
                cmd1 = CreateTransactionCommand();
                cmd1.CommandText = string.Format(
                    CultureInfo.InvariantCulture,
                    "DROP TABLE {0}",
                    SqlCeSyncUtil.FormatDatabaseObjectName(tableName));
                cmd1.ExecuteNonQuery();
            }
            finally
            {
                if (null != cmd1)
                {
                    cmd1.Dispose();
                    cmd1 = null;
                }
            }
        }        

        /// <summary>
        /// When createTable is set, builds and runs CREATE TABLE from the schema, then adds each
        /// foreign key of the schema table whose two tables both exist already; a key to a table
        /// not yet created is skipped here. In every case the client table must then have a row key
        /// unless it is a snapshot table. Non-snapshot tables get tracking, maximal when rows are
        /// identified by row guid and minimal otherwise.
        /// </summary>
        internal void CreateOcsTable(string fmtTableName, bool createTable, SyncTable syncTable,
                                     SyncSchema syncSchema, SqlCeCommand cmdUtil)
        {
            bool fUsingRowGuidsIdentification = false;
            SETRACKINGTYPE seTrackingType;

            if (createTable)
            {
                string sqlText = string.Empty;
                SyncExpt.CheckArgumentNull(syncSchema, "syncSchema");
                SyncExpt.CheckArgumentNull(syncSchema.SchemaDataSet.Tables[syncTable.TableName], "syncSchema.Tables[TableName]");

                // Build the create command
                SqlCeCommand cmd = CreateTransactionCommand();
                try
                {
                    sqlText = BuildCreateCommand(syncSchema, syncTable);
                    cmd.CommandText = sqlText;
                    // DDL reports -1 from ExecuteNonQuery, so any other count is treated as a
                    // failed create.
                    if (-1 != cmd.ExecuteNonQuery())
                    {
                        throw SyncExpt.CreatingTableError(
                            fmtTableName,
                            sqlText,
                            "Microsoft SQL Server Compact",
                            "http://www.microsoft.com/sql/editions/compact/default.mspx");
                    }
                }
                catch (SqlCeException e)
                {
                    throw SyncExpt.CreatingTableError(
                            fmtTableName,
                            sqlText,
                            "Microsoft SQL Server Compact",
                            "http://www.microsoft.com/sql/editions/compact/default.mspx",
                            e);
                }
                finally
                {
                    cmd.Dispose();
                }
            }

            // Create the foreign keys whose tables both exist.
            if (null != syncSchema && createTable)
            {
                // Loop on constraints
                foreach (Constraint constr in syncSchema.SchemaDataSet.Tables[syncTable.TableName].Constraints)
                {
                    // Uses an exact type comparison, so unique and primary key constraints are
                    // skipped.
                    if (constr.GetType() == typeof(ForeignKeyConstraint))
                    {
                        ForeignKeyConstraint fk = (ForeignKeyConstraint)constr;
                        if (SqlCeSyncUtil.TableExists(cmdUtil, fk.Table.TableName) &&
                            SqlCeSyncUtil.TableExists(cmdUtil, fk.RelatedTable.TableName))
                        {
                            // Only create the relation if this table takes part in it.
                            if (syncTable.TableName.Equals(
                                fk.Table.TableName, StringComparison.OrdinalIgnoreCase) ||
                                syncTable.TableName.Equals(
                                fk.RelatedTable.TableName, StringComparison.OrdinalIgnoreCase))
                            {
                                SqlCeCommand cmd = CreateTransactionCommand();
                                try
                                {
                                    cmd.CommandText = BuildForeignKeyConstraint(fk);
                                    cmd.ExecuteNonQuery();
                                }
                                catch (SqlCeException e)
                                {
                                    throw SyncExpt.EstablishingRelationError(fk,
                                        cmd.CommandText,
                                        "Microsoft SQL Server Compact",
                                        "http://www.microsoft.com/sql/editions/compact/default.mspx",
                                        e);
                                }
                                finally
                                {
                                    cmd.Dispose();
                                }
                            }
                        }
                    }
                }
            }

            // Get the row key columns from the client table.
            List<string> tableRowKeyColumns = SqlCeSyncUtil.GetTableRowKey(
                                           cmdUtil, syncTable.TableName, ref fUsingRowGuidsIdentification);

            // A table without a row key cannot be tracked or matched by key, so a non-snapshot
            // table without one is rejected, even when it already existed.
            if ((tableRowKeyColumns.Count == 0) &&
                (SyncDirection.Snapshot != syncTable.SyncDirection))
            {
                throw SyncExpt.PrimaryKeyNotFoundError(
                    fmtTableName,
                    SyncStage.CreatingSchema,
                    "Microsoft SQL Server Compact",
                    "http://www.microsoft.com/sql/editions/compact/default.mspx"
                     );
            }

            // Tracking needs a row key to work with. Important to place this after
            // the foreign key relationship setup.
            if (SyncDirection.Snapshot != syncTable.SyncDirection)
            {
                if (fUsingRowGuidsIdentification)
                {
                    seTrackingType = SETRACKINGTYPE.INTTYPE_DML_MAXIMAL;
                }
                else
                {
                    seTrackingType = SETRACKINGTYPE.INTTYPE_DML_MINIMAL;
                }

                EnableOcsTracking(SqlCeSyncUtil.UnformatDatabaseObjectName(syncTable.TableName), seTrackingType);
            }
        }

        /// <summary>
        /// Creates a single table according to the table's creation option and
        /// enables change tracking on it.
        /// </summary>
        /// <param name="syncTable">The table to create.</param>
        /// <param name="syncSchema">The schema holding the table definition.</param>
        public override void CreateSchema(SyncTable syncTable, SyncSchema syncSchema)
        {
            // Decides, per CreationOption, what happens to an existing table, then lets
            // CreateOcsTable create the table if needed and enable tracking. For an existing
            // table, FailIfExists throws, KeepExistingAndDeleteRows empties it,
            // DropExistingOrCreateNewTable drops and recreates it, LegacySnapshotUpdate keeps it
            // and later zeroes its tracking columns, and TableNotModified keeps it. For a missing
            // table, TableNotModified throws and every other option creates it. The whole call
            // runs in one transaction that commits only on success.
            bool fTableUpgrade = true;
            bool fInitializeShadowRows = false;
            bool fOperationOk = false;
            SqlCeCommand cmdUtil = null;
            string fmtTableName = null;
            bool fInsideTx = false;

            // Raised before any argument check, so handlers also see calls that then fail.
            if (AnyEventSubscribers(EventCreatingSchema))
            {
                CreatingSchemaEventArgs evCreatingSchema = CreateCreatingSchemaEvent(syncTable, syncSchema);
                OnCreatingSchema(evCreatingSchema);
            }

            SyncExpt.CheckArgumentNull(syncTable, "syncTable");

            fmtTableName = SqlCeSyncUtil.FormatDatabaseObjectName(syncTable.TableName);

            // You need a schema unless the table is left unmodified
            if (TableCreationOption.TableNotModified != syncTable.CreationOption)
            {
                // Only TableNotModified may pass a null schema, which is how the table-name
                // overloads enable tracking on an existing table.
                SyncExpt.CheckArgumentNull(syncSchema, "syncSchema");
            }

            try
            {
                // It is a transaction here because you can potentially call this without and applychanges after.
                BeginTransaction(null);

                cmdUtil = CreateTransactionCommand();

                // Look for the table in the INFORMATION_SCHEMA.TABLES view.
                if (SqlCeSyncUtil.TableExists(cmdUtil, syncTable.TableName))
                {
                    // An existing table is not recreated unless one of the options below drops it.
                    fTableUpgrade = false;

                    // You can not create over an existing table by default.
                    if (TableCreationOption.FailIfExists == syncTable.CreationOption)
                    {
                        throw SyncExpt.TableAlreadyExistsError(
                                                fmtTableName,
                                                "Microsoft SQL Server Compact",
                                                "http://www.microsoft.com/sql/editions/compact/default.mspx");
                    }
                    // Delete all rows to reset the table.
                    else if (TableCreationOption.KeepExistingAndDeleteRows == syncTable.CreationOption)
                    {
                        SqlCeCommand cmdTDELETE = CreateTransactionCommand();
                        cmdTDELETE.CommandText = string.Format(
                            CultureInfo.InvariantCulture, "DELETE FROM {0}", fmtTableName);
                        cmdTDELETE.ExecuteNonQuery();
                        cmdTDELETE.Dispose();
                    }
                    // Drop the table and all constraints on it.
                    else if (TableCreationOption.DropExistingOrCreateNewTable == syncTable.CreationOption)
                    {
                        DropOcsTable(syncTable.TableName);
                        // A dropped table is created again from the schema.
                        fTableUpgrade = true;
                    }
                    // Keep the table and reset the tracking data of existing rows.
                    else if (TableCreationOption.LegacySnapshotUpdate == syncTable.CreationOption)
                    {
                        fInitializeShadowRows = true;
                    }
                    else if (TableCreationOption.TableNotModified == syncTable.CreationOption)
                    {
                    }
                }
                else
                {
                    // An unmodified table must already exist.
                    if (TableCreationOption.TableNotModified == syncTable.CreationOption)
                    {
                        throw SyncExpt.TableDoesNotExistError(
                                   fmtTableName,
                                   "Microsoft SQL Server Compact",
                                   "http://www.microsoft.com/sql/editions/compact/default.mspx");
                    }
                }

                // For non-snapshot tables, tracking is enabled here whether or not the table was
                // created.
                CreateOcsTable(fmtTableName, fTableUpgrade, syncTable, syncSchema, cmdUtil);

                // Resets all existing rows to their original change tracking data. Any
                // existing changes that were not yet synchronized are nullified.
                if (fInitializeShadowRows && SyncDirection.Snapshot != syncTable.SyncDirection)
                {
                    // Goes through SystemCommandExecuteNonQuery so the statement writes the
                    // tracking columns under the system engine flags.
                    SqlCeCommand cmdInitShadowRows = CreateTransactionCommand();
                    cmdInitShadowRows.CommandText = string.Format(
                        CultureInfo.InvariantCulture, "UPDATE {0} SET __sysInsertTxBsn = 0, __sysChangeTxBsn = 0", fmtTableName);
                    SystemCommandExecuteNonQuery(cmdInitShadowRows);
                    cmdInitShadowRows.Dispose();
                }

                fOperationOk = true;
                // The commit is decided by fInsideTx, which is set only when every step succeeded;
                // SchemaCreated is raised before the commit.
                fInsideTx = true;
            }
            finally
            {
                if (null != cmdUtil)
                {
                    cmdUtil.Dispose();
                }

                if (fOperationOk && AnyEventSubscribers(EventSchemaCreated))
                {
                    SchemaCreatedEventArgs evSchemaCreated = CreateSchemaCreatedEvent(syncTable, syncSchema);
                    OnSchemaCreated(evSchemaCreated);

                }

                EndTransaction(fInsideTx, null);
            }
        }

        /// <summary>
        /// Provides initializes the server objects after the connection and
        /// transaction have been initialized.
        /// </summary>
        public virtual void OnInitialized()
        {
        }

        #region SyncProvider overrides
        /// <summary>
        /// Lock the database and start a transaction.
        /// </summary>
        public override void BeginTransaction(SyncSession syncSession)
        {
            // Runs on every call, nested or not. When no file exists at the path the connection
            // reports, the database is created, and a generated client id is forgotten so the new
            // file gets its own subscription.
            if (CreateDatabaseIfNotExists && !File.Exists(_sqlCeConnection.Database))
            {
                var engine = new SqlCeEngine(ConnectionString);
                engine.CreateDatabase();
                engine.Dispose();
                if (_clientIdGenerated)
                {
                    _clientId = Guid.Empty;
                }
            }

            // Only the outermost call connects, locks the database, starts the transaction and
            // sets up tracking; nested calls only increment the count.
            _refCntSession++;

            if (1 == _refCntSession)
            {
                EnterPublicAPI();

                // should never be set, but just in case
                if (null == _sqlCeSyncLock)
                {
                    // lock the database
                    _sqlCeSyncLock = new SqlCeSyncLock(_sqlCeConnection.DatabaseIdentifier);
                    // When Lock returns false, the call fails with an another-sync-in-progress
                    // error.
                    if (!_sqlCeSyncLock.Lock())
                    {
                        throw SyncExpt.AnotherSyncInProgressError(
                            "Microsoft SQL Server Compact",
                            "http://www.microsoft.com/sql/editions/compact/default.mspx");
                    }
                }

                // start a transaction if necessary
                if (null == _sqlCeTransaction)
                {
                    // A read-committed transaction shared by every command this provider creates
                    // until EndTransaction.
                    _sqlCeTransaction = _sqlCeConnection.BeginTransaction(IsolationLevel.ReadCommitted);
                }

                // setup change tracking
                if (null == _sqlCeChangeTracking)
                {
                    _sqlCeChangeTracking = new SqlCeChangeTracking(_sqlCeTransaction);
                }
            }
        }

        /// <summary>
        /// Ends a change tracking  transaction and commits/rolls-back according 
        /// to the parameter provided.
        /// </summary>
        public override void EndTransaction(bool commit, SyncSession syncSession)
        {
            // Decrease the reference count
            _refCntSession--;

            //Close the connection only when the reference count reached zero
            if (_refCntSession <= 0)
            {
                // Only the call that brings the count to zero ends the session, so the commit
                // argument of nested calls is ignored and the outermost caller decides. For
                // example, ApplyChanges(tableNames) raises the count to 1 and the inner
                // ApplyChanges raises it to 2. The inner commit only drops it back to 1, and the
                // outer call then commits or rolls back everything.
                if (null != _sqlCeChangeTracking)
                {
                    _sqlCeChangeTracking.Dispose();
                    _sqlCeChangeTracking = null;
                }

                // The engine flags are restored before the transaction ends, and
                // CommitMode.Immediate flushes the commit to the file before returning.
                if (null != _sqlCeTransaction)
                {
                    // restore user flags
                    LeaveSystemAPI();

                    // did caller want to commit or rollback in the case of errors
                    if (commit)
                    {
                        _sqlCeTransaction.Commit(CommitMode.Immediate);
                    }
                    else
                    {
                        _sqlCeTransaction.Rollback();
                    }

                    _sqlCeTransaction.Dispose();

                    _sqlCeTransaction = null;
                }

                // unlock the database
                if (null != _sqlCeSyncLock)
                {
                    // The lock is released only after the commit or rollback, so a later sync
                    // starts from the finished state.
                    _sqlCeSyncLock.Unlock();
                    _sqlCeSyncLock.Dispose();
                    _sqlCeSyncLock = null;
                }

                LeavePublicAPI();

                // Reset to zero so an extra EndTransaction cannot push the count negative.
                _refCntSession = 0;
            }
        }
        
        /// <summary>
        /// Returns null when the articles table or the client table is missing, or when the table
        /// has no article row. A row with a null anchor gives an empty SyncAnchor, and any other
        /// row gives the stored bytes. anchorType is placed into the SQL as a column name, and this
        /// class only passes SentAnchor and ReceivedAnchor.
        /// </summary>
        private SyncAnchor GetTableAnchorInternal(string tableName, string anchorType)
        {
            SyncExpt.CheckArgumentNull(tableName, "tableName");
            SyncExpt.CheckArgumentNull(anchorType, "anchorType");

            string truncTableName = SqlCeSyncUtil.UnformatDatabaseObjectName(tableName);

            // if tracking has not occurred yet on this db the table was never created,
            // or if the client table has been dropped since last sync
            if (!SqlCeSyncUtil.TableExists2(CreateTransactionCommand(),
                 "__sysSyncArticles") ||
                !SqlCeSyncUtil.TableExists2(CreateTransactionCommand(),
                 tableName))
            {
                return null;
            }

            SqlCeCommand cmd = CreateTransactionCommand();

            SyncAnchor anchor = null;
            object val = null;

            try
            {
                cmd.CommandText = string.Format(
                    CultureInfo.InvariantCulture,
                    "SELECT {0} FROM {1} WHERE TableName = @tablename",
                    anchorType, SqlCeSyncUtil.sysTableSyncArticles);

                cmd.Parameters.AddWithValue("@tablename", truncTableName);
                val = cmd.ExecuteScalar();

                if (null == val)
                {
                    anchor = null;
                }
                else if (val is DBNull)
                {
                    anchor = new SyncAnchor();
                }
                else
                {
                    anchor = new SyncAnchor((System.Byte[])val);
                }
            }
            catch (SqlCeException sqlException)
            {
                throw SyncExpt.ReadingTableAnchorError(
                                SqlCeSyncUtil.FormatDatabaseObjectName(tableName),
                                anchorType,
                                "Microsoft SQL Server Compact",
                                "http://www.microsoft.com/sql/editions/compact/default.mspx",
                                sqlException);
            }
            finally
            {
                cmd.Dispose();
            }

            return anchor;
        }

        /// <summary>
        /// Returns LastSentanchor for the table
        /// </summary>
        /// <param name="tableName"> The table name for which
        ///    to read the value  </param>
        /// <returns> SyncAnchor value contained in the __sysSyncArticles for this particular table </returns>
        public override SyncAnchor GetTableSentAnchor(string tableName)
        {
            // A session is needed here only for the connection, and it always ends with commit
            // because nothing is written.
            SyncAnchor anchor = null;

            try
            {
                BeginTransaction(null);     // establishes connection
                anchor = GetTableAnchorInternal(tableName, "SentAnchor");
            }
            finally
            {
                EndTransaction(true, null);     // disconnect   
            }

            return anchor;
        }

        /// <summary>
        /// Returns the LastReceivedAnchor for the table
        /// </summary>
        ///  <param name="tableName">The table name for which 
        ///     to read the value</param>
        /// <returns>SyncAnchor value contained in the __sysSyncArticles for this particular table </returns>
        public override SyncAnchor GetTableReceivedAnchor(string tableName)
        {
            SyncAnchor anchor = null;

            try
            {
                BeginTransaction(null);     // establishes connection
                anchor = GetTableAnchorInternal(tableName, "ReceivedAnchor");
            }
            finally
            {
                EndTransaction(true, null);     // disconnect   
            }

            return anchor;
        }

        /// <summary>
        /// Writes the anchor bytes, or NULL for a null anchor, into the named column of the table's
        /// article row under the system flags. Fails when either the articles table or the client
        /// table does not exist, or when no row was updated. Every exception, including its own, is
        /// rethrown as a writing-anchor error.
        /// </summary>
        private void SetTableAnchorInternal(string tableName, SyncAnchor anchor, string anchorType)
        {
            SqlCeCommand cmd = null;

            SyncExpt.CheckArgumentNull(anchor, "syncAnchor");
            SyncExpt.CheckArgumentNull(tableName, "tableName");
            SyncExpt.CheckArgumentNull(anchorType, "anchorType");

            string truncTableName = SqlCeSyncUtil.UnformatDatabaseObjectName(tableName);

            try
            {
                cmd = CreateTransactionCommand();

                if (!SqlCeSyncUtil.TableExists(cmd, "__sysSyncArticles")
                    || !SqlCeSyncUtil.TableExists(cmd, tableName))
                {
                    // This argument error is caught below and rewrapped.
                    throw SyncExpt.Argument(null, "TableName");
                }

                cmd.CommandText =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "UPDATE {0} SET {1} = @anchor WHERE TableName = @tablename",
                        SqlCeSyncUtil.sysTableSyncArticles, anchorType);

                if ((null != anchor) && !anchor.IsNull())
                {
                    cmd.Parameters.AddWithValue("@anchor", anchor.Anchor);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@anchor", DBNull.Value);
                }

                cmd.Parameters.AddWithValue("@tablename", truncTableName);

                int RowCount = SystemCommandExecuteNonQuery(cmd);

                // No updated row means the table has no article row, so tracking was never set up
                // for it.
                if (RowCount < 1)
                {
                    throw SyncExpt.WritingTableAnchorError(
                                SqlCeSyncUtil.FormatDatabaseObjectName(tableName),
                                anchorType,
                                "Microsoft SQL Server Compact",
                                "http://www.microsoft.com/sql/editions/compact/default.mspx",
                                SyncErrorNumber.SyncMetadataUpdateFailed);
                }
            }
            catch (Exception e)
            {
                throw SyncExpt.WritingTableAnchorError(
                                      SqlCeSyncUtil.FormatDatabaseObjectName(tableName),
                                      anchorType,
                                      "Microsoft SQL Server Compact",
                                      "http://www.microsoft.com/sql/editions/compact/default.mspx",
                                      e);
            }
            finally
            {
                if (null != cmd)
                {
                    cmd.Dispose();
                }
            }
        }

        /// <summary>
        /// Sets the sent anchor for the specified table
        /// </summary>
        ///  <param name="tableName">The table name for which 
        ///     to set the value</param>
        ///  <param name="anchor">The anchor value for that particular table</param>
        public override void SetTableSentAnchor(string tableName, SyncAnchor anchor)
        {
            // Stores the new sent anchor, then purges this table's tracking metadata using the
            // retention period, the new CSN and the smallest sent anchor across all articles.
            // GetLeastSyncCsn runs after the update, so it already sees the new value.
            try
            {
                BeginTransaction(null);     // establishes connection

                SetTableAnchorInternal(tableName, anchor, "SentAnchor");

                long LeastSyncCsn = GetLeastSyncCsn();

                if ((null != anchor) && !anchor.IsNull())
                {
                    // Decoded as a signed 64-bit value, while other readers use unsigned; both
                    // give the same number for anchors below 2^63.
                    long Csn = BitConverter.ToInt64(anchor.Anchor, 0);
                    string truncTableName = SqlCeSyncUtil.UnformatDatabaseObjectName(tableName);

                    // cleanup is for this particular table
                    _sqlCeChangeTracking.CleanupMetadata(truncTableName, _retentionPeriodInDays, Csn, LeastSyncCsn);
                }

                EndTransaction(true , null);     // disconnect                  
            }
            catch
            {
                // On failure the session is ended with rollback and the exception is rethrown;
                // when this call is nested, that only lowers the count.
                EndTransaction(false, null);    // disconnect

                throw;
            }
        }

        /// <summary>
        /// Sets the received anchor for the specified table
        /// </summary>
        ///  <param name="tableName">The table name for which 
        ///     to set the value</param>
        ///  <param name="anchor">The anchor value for that particular table</param>
        public override void SetTableReceivedAnchor(string tableName, SyncAnchor anchor)
        {
            try
            {
                BeginTransaction(null);     // establishes connection

                SetTableAnchorInternal(tableName, anchor, "ReceivedAnchor");

                EndTransaction(true, null);      // disconnect                  
            }
            catch
            {
                EndTransaction(false, null);       // disconnect

                throw;

            }
        }

        /// <summary>
        /// Returns the least BSN from the __sysTxCommitSequence table in the given CSN range,
        /// never above lcsn.
        /// </summary>
        /// <param name="lcsn"></param>
        /// <param name="ecsn"></param>
        /// <returns></returns>
        private long GetLBSN(long lcsn, long ecsn)
        {
            // Finds the smallest BSN of the transactions committed in [lcsn, ecsn), capped at
            // lcsn, and falls back to lcsn when there are none. The enumeration queries use it as
            // @LBSN, a lower bound on change BSNs: a transaction that began before lcsn but
            // committed inside the window has a BSN below lcsn, so filtering at lcsn would lose
            // it. With lcsn 100, ecsn 200 and committed rows (BSN 80, CSN 120) and (BSN 130, CSN
            // 150), the result is 80; with only the second row it is 100.
            long bsn = 0;
            SqlCeCommand cmd = null;

            try
            {
                cmd = CreateTransactionCommand();
                // Both bounds are long values formatted with the invariant culture, so only digits
                // and a sign reach the SQL text.
                cmd.CommandText = string.Format(
                    CultureInfo.InvariantCulture,
                    "SELECT min(__sysTxBsn) FROM {0} WHERE __sysTxCsn >= {1} AND __sysTxCsn < {2} ",
                    SqlCeSyncUtil.sysTableCommitSequence,
                    lcsn,
                    ecsn);

                object val;
                val = cmd.ExecuteScalar();

                if (null == val || DBNull.Value == val)
                {
                    bsn = lcsn;
                }
                else
                {
                    bsn = Convert.ToInt64(val, CultureInfo.InvariantCulture);
                    if (bsn > lcsn)
                        bsn = lcsn;
                }
            }
            finally
            {
                if (null != cmd)
                {
                    cmd.Dispose();
                }
            }

            return bsn;
        }

        /// <summary>
        /// Returns the least CSN among a which all the scopes have synced
        /// </summary>
        /// <returns></returns>
        private long GetLeastSyncCsn()
        {
            // Returns the smallest value among the first eight bytes of every non-null SentAnchor
            // in __sysSyncArticles, or 0 when all are null or there are no rows. Anchors 300, 120
            // and NULL give 120.
            SqlCeCommand cmd = null;
            SqlCeDataReader rdr = null;

            long LeastSyncCsn = 0;

            try
            {
                cmd = CreateTransactionCommand();
                cmd.CommandText = string.Format(
                        CultureInfo.InvariantCulture,
                        "select SentAnchor from {0}", SqlCeSyncUtil.sysTableSyncArticles);

                rdr = cmd.ExecuteReader();

                bool fFirstSet = true;
                byte[] anchor = new byte[60];

                // while there are more tables
                while (rdr.Read())
                {
                    // Tables that never stored a sent anchor are ignored rather than counted as 0.
                    if (rdr.IsDBNull(0))
                        continue;

                    // read the anchor value
                    rdr.GetBytes(0, 0, anchor, 0, 8);

                    long anchorValue = BitConverter.ToInt64(anchor, 0);

                    if (fFirstSet)
                        LeastSyncCsn = anchorValue;

                    fFirstSet = false;

                    if (anchorValue < LeastSyncCsn)
                        LeastSyncCsn = anchorValue;
                }
            }
            finally
            {
                if (null != cmd)
                {
                    cmd.Dispose();
                }
                if (null != rdr)
                {
                    rdr.Dispose();
                }
            }

            return (LeastSyncCsn);
        }

        /// <summary>
        /// Packs any key value columns into a single blob
        /// 
        /// |int number of key columns|int length of key column|actual value|int length of key column 2|actual value 2|etc..
        /// length of -1 = null
        /// so nulls are still saved
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        private byte[] GetPKBlob(DataRow dr)
        {
            // Packs the current row's key values in row-key cache order: a count, then a width and
            // the bytes for each key, with widths coming from the helper conversion. Two keys that
            // each convert to 4 bytes give 4 + (4+4) + (4+4) = 20 bytes. With row-guid tracking
            // the width is forced to 16, and only keyValueList[2], the first key's value bytes
            // after the count and width entries, is returned. UnpackRowKey reads this same layout.
            ArrayList keyValueList = new ArrayList();

            int colWidth = 0;
            int numKeys = _rowKeyColumnsCache.Count;
            keyValueList.Add(BitConverter.GetBytes(numKeys));

            int sizeOfBlob = 4; //start above numKeys

            for (int i = 0; i < numKeys; i++)
            {
                byte[] tempBytes = null;
                
                string columnParameter = ParameterNameOf(_rowKeyColumnsCache[i]);
                int columnIndex = _tableColumnsCache.GetIndex(columnParameter);

                tempBytes = SqlCeSyncUtil.BitConverterGetBytes(_tableColumnsCache[columnIndex].SeDataType, dr[_rowKeyColumnsCache[i]], ref colWidth);

                // in the case of a rowguid the hidden row guid column length is fixed
                if (_fRowGuidTracking)
                {
                    colWidth = 16;
                }

                keyValueList.Add(BitConverter.GetBytes(colWidth));
                sizeOfBlob += 4;

                keyValueList.Add(tempBytes);
                sizeOfBlob += (colWidth); //yes, even if null =0
            }

            //loop through appending bytes together into BLOB
            byte[] rowpkblob = new byte[sizeOfBlob];
            // Reused as the write offset while the parts are concatenated in list order.
            sizeOfBlob = 0;
            for (int i = 0; i < keyValueList.Count; i++)
            {
                byte[] tempBytes = (byte[])keyValueList[i];
                Array.Copy(tempBytes, 0, rowpkblob, sizeOfBlob, tempBytes.Length);
                sizeOfBlob += tempBytes.Length;
            }

            // a rowguid-tracked row is keyed by the 16 bytes of its rowguid alone
            return _fRowGuidTracking ? (byte[])keyValueList[2] : rowpkblob;
        }

        /// <summary>
        /// Keys each row by its insert and change BSN as text, so BSNs 42 and 57 give 42__57, and a
        /// DBNull value contributes an empty string. A row returned by the update query with the
        /// same pair has the same insert BSN as the insert-query row, so it meets the insert
        /// query's conditions too, which is what lets GetOnlyUpdates drop it.
        /// </summary>
        private static SortedList<string, string> GetUniqueKeys(DataTable table)
        {
            SortedList<string, string> sortedList = new SortedList<string, string>();

            for (int i = 0; i < table.Rows.Count; i++)
            {
                DataRow row = table.Rows[i];
                string rowUniqueKey = row["__sysInsertTxBsn"] + "__" + row["__sysChangeTxBsn"];
                if (!sortedList.ContainsKey(rowUniqueKey))
                    sortedList.Add(rowUniqueKey, rowUniqueKey);
            }

            return sortedList;
        }

        /// <summary>
        /// Enumerates the rows inserted since the last sent anchor and remembers
        /// their unique keys so the update enumeration can skip them.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1706:ShortAcronymsShouldBeUppercase", MessageId = "4#")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "4#Csn")]
        [SuppressMessage("Microsoft.Naming", "CA1706:ShortAcronymsShouldBeUppercase", MessageId = "3#")]
        private void EnumerateInserts(SyncGroupMetadata groupMetadata, out SortedList<string, string>[] listOfInserts, long enumTxCsn)
        {
            // Handles each table in metadata order. It decodes LastSentAnchor from the metadata (0
            // when absent), computes @LBSN, runs the insert query up to enumTxCsn, records the
            // unique keys, strips system columns, marks every row Added and puts the rows into the
            // context DataSet. listOfInserts is indexed in the same order, so EnumerateUpdates can
            // pair each table with its keys.
            SqlCeCommand cmd = null;
            long lbsn = 0;
            long lastSentAnchor = 0;
            SqlCeDataAdapter adapter = null;
            SyncTableProgress syncTableProgress = null;
            DataTable table = null;
            bool tableNeedsDispose = true;
            int addedCount = 0;
            listOfInserts = new SortedList<string, string>[groupMetadata.TablesMetadata.Count];
            int listOfInsertsCount = 0;
            foreach (SyncTableMetadata tableMetadata in groupMetadata.TablesMetadata)
            {
                try
                {
                    cmd = null;
                    lbsn = 0;
                    lastSentAnchor = 0;
                    adapter = null;
                    syncTableProgress = null;
                    table = null;
                    tableNeedsDispose = true;
                    addedCount = 0;

                    
                    //Find the progress object related to this table.
                    syncTableProgress = _syncContext.GroupProgress.FindTableProgress(tableMetadata.TableName);

                    if (null != tableMetadata.LastSentAnchor &&
                        !tableMetadata.LastSentAnchor.IsNull())
                    {
                        lastSentAnchor = BitConverter.ToInt64(tableMetadata.LastSentAnchor.Anchor, 0);
                    }

                    lbsn = GetLBSN(lastSentAnchor, enumTxCsn);

                    cmd = CreateTransactionCommand();
                    cmd.CommandText = string.Format(
                        CultureInfo.InvariantCulture,
                        cmdEnumerateInserts,
                        SqlCeSyncUtil.FormatDatabaseObjectName(tableMetadata.TableName));

                    // params
                    cmd.Parameters.AddWithValue("@LCSN", lastSentAnchor);
                    cmd.Parameters.AddWithValue("@LBSN", lbsn);
                    cmd.Parameters.AddWithValue("@ECSN", enumTxCsn);

                    table = new DataTable();
                    table.Locale = CultureInfo.InvariantCulture;
                    adapter = new SqlCeDataAdapter(cmd);
                    adapter.Fill(table);

                    // Taken while the table still has the tracking columns as filled by the query,
                    // before system objects are removed.
                    listOfInserts[listOfInsertsCount++] = GetUniqueKeys(table);

                    SqlCeSyncUtil.RemoveSystemObjects(table);

                    // Added rows are marked as inserts.
                    for (int curRowIdx = 0; curRowIdx < table.Rows.Count; curRowIdx++)
                    {
                        // Fill leaves rows Unchanged by default; SetAdded makes the receiver read
                        // them as inserts.
                        table.Rows[curRowIdx].SetAdded();
                    }

                    addedCount = table.Rows.Count;

                    if (_syncContext.DataSet.Tables.Contains(tableMetadata.TableName))
                    {
                        DataTable dataTable = _syncContext.DataSet.Tables[tableMetadata.TableName];

                        for (int curRowIdx = 0; curRowIdx < table.Rows.Count; curRowIdx++)
                        {
                            DataRow curRow = table.Rows[curRowIdx];
                            dataTable.Rows.Add(curRow);
                        }
                    }
                    else
                    {
                        // The first table of this name is added to the DataSet itself, so the
                        // finally block must not dispose it.
                        table.TableName = tableMetadata.TableName;
                        _syncContext.DataSet.Tables.Add(table);
                        tableNeedsDispose = false;
                    }

                    // update progress
                    syncTableProgress.Inserts = addedCount;

                    // send out a progress report
                    if (AnyEventSubscribers(EventSyncProgress))
                    {
                        // A table handed to handlers is no longer disposed, since a handler may
                        // still hold it.
                        syncTableProgress.DataTable = table;
                        tableNeedsDispose = false;
                        
                        SyncProgressEventArgs evSyncProgress = CreateSyncProgressEventArgs(tableMetadata, syncTableProgress, groupMetadata, SyncStage.EnumeratingInserts);
                        OnSyncProgress(evSyncProgress);
                        syncTableProgress.DataTable = null;           // cleanup back-pointers
                    }
                }
                catch (SqlCeException sce)
                {
                    // Engine errors are wrapped with the stage, and the finally block still
                    // disposes this table's objects.
                    throw SyncExpt.EnumeratingChangesError(
                                "Microsoft SQL Server Compact",
                                "http://www.microsoft.com/sql/editions/compact/default.mspx",
                                sce,
                                SyncStage.EnumeratingInserts);
                }
                finally
                {
                    lbsn = 0;
                    lastSentAnchor = 0;
                    syncTableProgress = null;          // cleanup back-pointers

                    if (null != table)
                    {
                        if (tableNeedsDispose)
                        {
                            table.Dispose();
                            table = null;
                        }
                    }
                    if (null != adapter)
                    {
                        adapter.Dispose();
                        adapter = null;
                    }

                    if (null != cmd)
                    {
                        cmd.Dispose();
                        cmd = null;
                    }
                }
            }
        }

        /// <summary>
        /// given a datatable that may contain inserts and updates get only the ones
        /// marked as updates.
        /// If the row was inserted and updated during the same time interval its marked
        /// as an insert, so ignore the update  
        /// </summary>
        /// <param name="sortedList"></param>
        /// <param name="updatesTable"></param>
        /// <param name="originalTable"></param>
        private static void GetOnlyUpdates(SortedList<string, string> sortedList, DataTable updatesTable, DataTable originalTable)
        {
            // don't try an add if we dont have any changes
            if (updatesTable.Rows.Count != 0)
            {
                // Rows whose BSN pair matches an enumerated insert are dropped, and the rest are
                // imported with their Modified state.
                for (int i = 0; i < updatesTable.Rows.Count; i++)
                {
                    DataRow row = updatesTable.Rows[i];
                    string rowUniqueKey = row["__sysInsertTxBsn"].ToString() + "__" + row["__sysChangeTxBsn"].ToString();
                    if (!sortedList.ContainsKey(rowUniqueKey))
                        originalTable.ImportRow(row);
                }
            }
        }
        
        /// <summary>
        /// Enumerates the rows updated since the last sent anchor, skipping rows
        /// already enumerated as inserts.
        /// </summary>
        /// <param name="groupMetadata"></param>
        /// <param name="listOfInserts"></param>
        /// <param name="enumTxCsn"></param>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "4#Csn")]
        [SuppressMessage("Microsoft.Naming", "CA1706:ShortAcronymsShouldBeUppercase", MessageId = "4#")]
        [SuppressMessage("Microsoft.Naming", "CA1706:ShortAcronymsShouldBeUppercase", MessageId = "3#")]
        private void EnumerateUpdates(SyncGroupMetadata groupMetadata, ref SortedList<string, string>[] listOfInserts, long enumTxCsn)
        {
            // Follows the same per-table flow as EnumerateInserts, but marks rows Modified. When
            // the table already exists in the context DataSet, only rows absent from that table's
            // insert keys are added. Updates counts every row the query returned, including those
            // dropped as inserts.
            SqlCeCommand cmd = null;
            long lbsn = 0;
            long lastSentAnchor = 0;
            SqlCeDataAdapter adapter = null;
            SyncTableProgress syncTableProgress = null;
            DataTable table = null;
            bool tableNeedsDispose = true;
            int updatedCount = 0;
            int listOfInsertsCount = 0;
            
            foreach (SyncTableMetadata tableMetadata in groupMetadata.TablesMetadata)
            {
                try
                {
                    cmd = null;
                    lbsn = 0;
                    lastSentAnchor = 0;
                    adapter = null;
                    syncTableProgress = null;
                    table = null;
                    tableNeedsDispose = true;
                    updatedCount = 0;


                    //Find the progress object related to this table.
                    syncTableProgress = _syncContext.GroupProgress.FindTableProgress(tableMetadata.TableName);

                    if (null != tableMetadata.LastSentAnchor &&
                        !tableMetadata.LastSentAnchor.IsNull())
                    {
                        lastSentAnchor = BitConverter.ToInt64(tableMetadata.LastSentAnchor.Anchor, 0);
                    }

                    lbsn = GetLBSN(lastSentAnchor, enumTxCsn);

                    cmd = CreateTransactionCommand();
                    cmd.CommandText = string.Format(
                        CultureInfo.InvariantCulture,
                        cmdEnumerateUpdates,
                        SqlCeSyncUtil.FormatDatabaseObjectName(tableMetadata.TableName));

                    // params
                    cmd.Parameters.AddWithValue("@LCSN", lastSentAnchor);
                    cmd.Parameters.AddWithValue("@LBSN", lbsn);
                    cmd.Parameters.AddWithValue("@ECSN", enumTxCsn);

                    table = new DataTable();
                    table.Locale = CultureInfo.InvariantCulture;
                    adapter = new SqlCeDataAdapter(cmd);
                    adapter.Fill(table);

                    // Modified rows are "regular"
                    for (int curRowIdx = 0; curRowIdx < table.Rows.Count; curRowIdx++)
                    {
                        table.Rows[curRowIdx].SetModified();
                    }

                    updatedCount = table.Rows.Count;

                    // listOfInserts was filled in the same metadata order, so this counter pairs
                    // each table with its own keys.
                    SortedList<string, string> sortedList = listOfInserts[listOfInsertsCount++];

                    if (_syncContext.DataSet.Tables.Contains(tableMetadata.TableName))
                    {
                        DataTable dataTable = _syncContext.DataSet.Tables[tableMetadata.TableName];
                        GetOnlyUpdates(sortedList, table, dataTable);
                    }
                    else
                    {
                        // When no insert table exists, the whole update result is added without
                        // filtering.
                        table.TableName = tableMetadata.TableName;
                        _syncContext.DataSet.Tables.Add(table);
                        tableNeedsDispose = false;
                    }

                    SqlCeSyncUtil.RemoveSystemObjects(table);
                        
                    // update progress
                    syncTableProgress.Updates = updatedCount;

                    // send out a progress report
                    if (AnyEventSubscribers(EventSyncProgress))
                    {
                        syncTableProgress.DataTable = table;
                        tableNeedsDispose = false;
                        SyncProgressEventArgs evSyncProgress = CreateSyncProgressEventArgs(tableMetadata,
                                                                 syncTableProgress,
                                                                 groupMetadata,
                                                                 SyncStage.EnumeratingUpdates);
                        OnSyncProgress(evSyncProgress);
                        syncTableProgress.DataTable = null;           // cleanup back-pointers
                    }
                }
                catch (SqlCeException sce)
                {
                    throw SyncExpt.EnumeratingChangesError(
                                    "Microsoft SQL Server Compact",
                                    "http://www.microsoft.com/sql/editions/compact/default.mspx",
                                    sce,
                                    SyncStage.EnumeratingUpdates);
                }
                finally
                {
                    lbsn = 0;
                    lastSentAnchor = 0;
                    syncTableProgress = null;          // cleanup back-pointers

                    if (null != table)
                    {
                        if (tableNeedsDispose)
                        {
                            table.Dispose();
                            table = null;
                        }
                    }
                    if (null != adapter)
                    {
                        adapter.Dispose();
                        adapter = null;
                    }

                    if (null != cmd)
                    {
                        cmd.Dispose();
                        cmd = null;
                    }
                }
            }
        }

        /// <summary>
        /// Reverses GetPKBlob and returns one value per cached column: DBNull everywhere except the
        /// key columns, where each key sits at its cache position. For a blob holding count 2,
        /// width 4, a value, width 4, a value, the first key is read from offset 8 and the second
        /// from offset 16. Row-guid tracked keys carry no count or width and are read as a single
        /// 16-byte value.
        /// </summary>
        private object[] UnpackRowKey(byte[] packedRowKey, bool fRowGuidTracked)
        {
            int iPackedBytes = 0;
            int colWidth, numKeys;

            ArrayList keyList = new ArrayList(_tableColumnsCache.Count);

            for (int i = 0; i < _tableColumnsCache.Count; i++)
            {
                keyList.Add(DBNull.Value);
            }

            if (fRowGuidTracked)
            {
                numKeys = 1;
            }
            else
            {
                numKeys = BitConverter.ToInt32(packedRowKey, iPackedBytes);
                iPackedBytes += 4;
            }

            for (int i = 0; i < numKeys; i++)
            {
                if (fRowGuidTracked)
                {
                    colWidth = 16;
                }
                else
                {
                    colWidth = BitConverter.ToInt32(packedRowKey, iPackedBytes);
                    iPackedBytes += 4;
                }

                string columnParameter = ParameterNameOf(_rowKeyColumnsCache[i]);
                int columnIndex = _tableColumnsCache.GetIndex(columnParameter);
                int columnOrdinal = _tableColumnsCache[columnIndex].position;

                // The bytes are converted using the column's engine data type, the counterpart of
                // the conversion GetPKBlob used.
                keyList[columnOrdinal] = SqlCeSyncUtil.BitConverterGetObject(_tableColumnsCache[columnIndex].SeDataType, packedRowKey, iPackedBytes, colWidth);
                iPackedBytes += colWidth;
            }

            return keyList.ToArray();
        }

        [SuppressMessage("Microsoft.Naming", "CA1706:ShortAcronymsShouldBeUppercase", MessageId = "4#")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "4#Csn")]
        [SuppressMessage("Microsoft.Naming", "CA1706:ShortAcronymsShouldBeUppercase", MessageId = "3#")]
        private void EnumerateDeletes(SyncGroupMetadata groupMetadata, long enumTxCsn)
        {
            // Builds, for each table, Deleted rows that hold only key values. The tombstone query
            // gives one packed key per deleted row. A select with every key parameter NULL
            // supplies the table's column layout, and those columns are appended after __sysRK.
            // Each key is then unpacked into them, and the row is accepted and deleted so it
            // arrives in the Deleted state with the key as its original values. The shared caches
            // and select command are loaded here and cleared in finally.
            SqlCeCommand cmd = null;

            long lbsn = 0;
            long lastSentAnchor = 0;
            SqlCeDataAdapter adapter = null;
            SyncTableProgress syncTableProgress = null;
            DataTable table = null;
            bool tableNeedsDispose = true;
            DataTable keysOnlyTable = null;
            int deletedCount = 0;
            SqlCeCommand rowKeyCmd = null;
            bool fRowGuidTracking = false;
            
            foreach (SyncTableMetadata tableMetadata in groupMetadata.TablesMetadata)
            {
                try
                {
                    cmd = null;
                    lbsn = 0;
                    lastSentAnchor = 0;
                    adapter = null;
                    syncTableProgress = null;
                    table = new DataTable();
                    tableNeedsDispose = true;
                    keysOnlyTable = new DataTable();
                    deletedCount = 0;

                    _rowKeyColumnsCache = null;
                    _tableColumnsCache = null;
                    _sqlCeSelectCommand = null;

                    rowKeyCmd = CreateTransactionCommand();
                    // This fills up the rowKeyColumnsCache, tableColumnsCache fields
                    _rowKeyColumnsCache = SqlCeSyncUtil.GetTableRowKey(
                                               rowKeyCmd, tableMetadata.TableName, ref fRowGuidTracking);
                    _tableColumnsCache = SqlCeSyncUtil.GetTableColumns(rowKeyCmd, tableMetadata.TableName);

                    PrepareSelectCommand(tableMetadata.TableName);

                    //Find the progress object related to this table.
                    syncTableProgress = _syncContext.GroupProgress.FindTableProgress(tableMetadata.TableName);

                    if (null != tableMetadata.LastSentAnchor &&
                        !tableMetadata.LastSentAnchor.IsNull())
                    {
                        lastSentAnchor = BitConverter.ToInt64(tableMetadata.LastSentAnchor.Anchor, 0);
                    }

                    lbsn = GetLBSN(lastSentAnchor, enumTxCsn);

                    cmd = CreateTransactionCommand();
                    {
                        // The tombstone table stores unformatted names, and the name goes inside a
                        // quoted literal, so single quotes are doubled.
                        cmd.CommandText = string.Format(
                            CultureInfo.InvariantCulture,
                            cmdEnumerateDeletes,
                            // the deleted rows table stores the unformatted table name
                            SqlCeSyncUtil.UnformatDatabaseObjectName(tableMetadata.TableName.Replace("'", "''")));

                        // params
                        cmd.Parameters.AddWithValue("@LCSN", lastSentAnchor);
                        cmd.Parameters.AddWithValue("@LBSN", lbsn);
                        cmd.Parameters.AddWithValue("@ECSN", enumTxCsn);

                        table.TableName = tableMetadata.TableName;
                        table.Locale = CultureInfo.InvariantCulture;

                        adapter = new SqlCeDataAdapter(cmd);
                        adapter.Fill(table);

                        // fetch the table's columns with an empty select
                        keysOnlyTable.TableName = tableMetadata.TableName;
                        keysOnlyTable.Locale = CultureInfo.InvariantCulture;
                        SqlCeCommand selCmd = _sqlCeSelectCommand;
                        // Comparing with NULL matches no row, so the fill below returns only
                        // columns.
                        for (int i = 0; i < _rowKeyColumnsCache.Count; i++)
                        {
                            string columnName = _rowKeyColumnsCache[i];
                            string columnParameter = ParameterNameOf(columnName);
                            selCmd.Parameters[columnParameter].Value = DBNull.Value;
                        }

                        adapter.Dispose();
                        adapter = new SqlCeDataAdapter(selCmd);
                        adapter.Fill(keysOnlyTable);

                        selCmd.Dispose();
                    }

                    // A DataColumn can belong to only one table, so the columns are removed from
                    // keysOnlyTable before they are added to table.
                    DataColumn[] pkColumns = new DataColumn[keysOnlyTable.Columns.Count];
                    keysOnlyTable.Columns.CopyTo(pkColumns, 0);
                    keysOnlyTable.Columns.Clear();

                    foreach (DataColumn c in pkColumns)
                    {
                        table.Columns.Add(c);
                    }

                    for (int i = 0; i < table.Rows.Count; i++)
                    {
                        DataRow d = table.Rows[i];
                        // Column 0 is __sysRK, and values[j] is written to column j + 1. This
                        // requires the select to return exactly the cached columns, in the order
                        // of their cache positions.
                        object[] values = UnpackRowKey((byte[])d[0], fRowGuidTracking);

                        for (int j = 0; j < _tableColumnsCache.Count; j++)
                        {
                            d[j + 1] = values[j];
                        }

                        // AcceptChanges stores the values as original, so after Delete they stay
                        // readable through the original version.
                        d.AcceptChanges();
                        d.Delete();
                    }

                    SqlCeSyncUtil.RemoveSystemObjects(table);
                    deletedCount = table.Rows.Count;

                    if (_syncContext.DataSet.Tables.Contains(tableMetadata.TableName))
                    {
                        DataTable dataTable = _syncContext.DataSet.Tables[tableMetadata.TableName];
                        for (int curRowIdx = 0; curRowIdx < table.Rows.Count; curRowIdx++)
                        {
                            DataRow curRow = table.Rows[curRowIdx];
                            // ImportRow keeps the Deleted state.
                            dataTable.ImportRow(curRow);
                        }
                    }
                    else
                    {
                        table.TableName = tableMetadata.TableName;
                        _syncContext.DataSet.Tables.Add(table);
                        tableNeedsDispose = false;
                    }

                    // update progress
                    syncTableProgress.Deletes = deletedCount;

                    // send out a progress report
                    if (AnyEventSubscribers(EventSyncProgress))
                    {
                        syncTableProgress.DataTable = table;
                        tableNeedsDispose = false;
                        SyncProgressEventArgs evSyncProgress = CreateSyncProgressEventArgs(tableMetadata,
                                                                 syncTableProgress,
                                                                 groupMetadata,
                                                                 SyncStage.EnumeratingDeletes);
                        OnSyncProgress(evSyncProgress);
                        syncTableProgress.DataTable = null;           // cleanup back-pointers
                    }
                }
                catch (SqlCeException sce)
                {
                    throw SyncExpt.EnumeratingChangesError(
                                    "Microsoft SQL Server Compact",
                                    "http://www.microsoft.com/sql/editions/compact/default.mspx",
                                    sce, SyncStage.EnumeratingDeletes);
                }
                finally
                {
                    lbsn = 0;
                    lastSentAnchor = 0;
                    syncTableProgress = null;          // cleanup back-pointers

                    if (null != keysOnlyTable)
                    {
                        keysOnlyTable.Dispose();
                        keysOnlyTable = null;
                    }

                    if (null != table)
                    {
                        if (tableNeedsDispose)
                        {
                            table.Dispose();
                            table = null;
                        }
                    }
                    if (null != adapter)
                    {
                        adapter.Dispose();
                        adapter = null;
                    }
                    if (null != cmd)
                    {
                        cmd.Dispose();
                        cmd = null;
                    }
                    if (null != rowKeyCmd)
                    {
                        rowKeyCmd.Dispose();
                        rowKeyCmd = null;
                    }
                    if (null != _rowKeyColumnsCache)
                    {
                        _rowKeyColumnsCache.Clear();
                        _rowKeyColumnsCache = null;
                    }

                    if (null != _tableColumnsCache)
                    {
                        _tableColumnsCache.Clear(null);
                        _tableColumnsCache = null;
                    }
                    if (null != _sqlCeSelectCommand)
                    {
                        _sqlCeSelectCommand.Dispose();
                        _sqlCeSelectCommand = null;
                    }
                }
            }
        }

        /// <summary>
        /// Appends all row changes for the sync session into the Dataset.
        /// </summary>
        public override SyncContext GetChanges(SyncGroupMetadata groupMetadata, SyncSession syncSession)
        {
            SyncExpt.CheckArgumentNull(groupMetadata, "groupMetadata");
            SyncExpt.CheckArgumentNull(syncSession, "syncSession");

            DataSet dataSet = null;

            // Initialize the end watermark
            long enumTxCsn = 0;

            bool transactionCommited = false;

            try
            {
                // Start a transaction - and hold the write lock for the entire GetChanges
                BeginTransaction(syncSession);
                // The end watermark is read after the transaction starts. Changes with a CSN below
                // it are returned, and it becomes the new anchor. With enumTxCsn 500 and a last
                // sent anchor of 300, changes committed at CSN 300 through 499 are returned, and
                // once that anchor is accepted the next run starts at 500.
                enumTxCsn = _sqlCeChangeTracking.CurrentTxCsn;

                // Set up the members of the syncContext instance
                _syncContext = new SyncContext();
                _syncContext.DataSet = new DataSet();
                _syncContext.DataSet.Locale = CultureInfo.InvariantCulture;
                _syncContext.GroupProgress = new SyncGroupProgress(groupMetadata, dataSet);

                // -----------------------
                // 0) raise SelectingChanges event
                // -----------------------
                if (AnyEventSubscribers(EventSelectingChanges))
                {
                    SelectingChangesEventArgs evEnumeratingChanges = CreateSelectingChangesEventArgs(groupMetadata, syncSession);
                    OnSelectingChanges(evEnumeratingChanges);
                }

                // -----------------------
                // A) Enumerate inserts, updates and deletes
                // -----------------------

                SortedList<string, string>[] listOfInserts = null;

                // Inserts come first because updates need their keys to drop rows already sent as
                // inserts; deletes come last.
                EnumerateInserts(groupMetadata, out listOfInserts, enumTxCsn);

                EnumerateUpdates(groupMetadata, ref listOfInserts, enumTxCsn);

                EnumerateDeletes(groupMetadata, enumTxCsn);                

                // Clear the system columns as they can cause problems.
                SqlCeSyncUtil.RemoveSystemObjects(_syncContext.DataSet);

                // report checkpoint as newAnchor for us to remember for next sync
                _syncContext.NewAnchor = new SyncAnchor(BitConverter.GetBytes(enumTxCsn));

                // -----------------------
                // B) raise ChangesSelected event
                // -----------------------
                if (AnyEventSubscribers(EventChangesSelected))
                {
                    ChangesSelectedEventArgs evChangesEnumerated = CreateChangesSelectedEventArgs(groupMetadata, syncSession);
                    OnChangesSelected(evChangesEnumerated);
                }

                // We committed the change now
                transactionCommited = true;
            }
            finally
            {
                // commit the transaction only if everything succeeded, otherwise roll it back.
                EndTransaction(transactionCommited, syncSession);
            }
            return _syncContext;
        }

        /// <summary>
        /// Get all changed rows from the specified syncProvider database table.
        /// </summary>
        /// <param name="tableName">Name of the table in the database from which to obtain the changes.</param>
        /// <returns>A SyncContext representing the changes in the indicted table.</returns>
        public SyncContext GetChanges(string tableName)
        {
            SyncExpt.CheckArgumentNull(tableName, "tableName");

            string[] tableNames = new string[] { tableName };
            return GetChanges(tableNames);
        }

        /// <summary>
        /// Get all changed rows from the specified syncProvider database table.
        /// </summary>
        /// <param name="tableNames">List of table names in the database from which to obtain the changes.</param>
        /// <returns>A SyncContext representing the changes in the indicted table.</returns>
        public SyncContext GetChanges(IEnumerable<string> tableNames)
        {
            // Builds a one-off group from the table names. A table with no sent anchor is
            // registered through CreateSchema with TableNotModified and UploadOnly, which requires
            // the table to exist and to have a row key. Everything runs in one outer session, so
            // the nested calls share its transaction.
            SyncExpt.CheckArgumentNull(tableNames, "tableNames");

            SyncContext syncContext = null;
            bool fCompletedOk = false;
            
            SyncSession syncSession = new SyncSession();


            try
            {
                BeginTransaction(syncSession);

                // Create a temporary group, just used for this call.
                SyncGroupMetadata groupMetadata = new SyncGroupMetadata();
                
                foreach (string tableName in tableNames)
                {
                    SyncTableMetadata tableMetadata = new SyncTableMetadata(tableName);

                    // remember the last ack'ed anchor value
                    tableMetadata.LastSentAnchor = GetTableSentAnchor(tableName);

                    // Enable tracking on first sync of an existing table.
                    if (tableMetadata.LastSentAnchor == null)
                    {
                        SyncTable syncTable = new SyncTable(tableName);
                        syncTable.CreationOption = TableCreationOption.TableNotModified;
                        syncTable.SyncDirection = SyncDirection.UploadOnly;

                        // A null schema is allowed here because TableNotModified never creates the
                        // table.
                        CreateSchema(syncTable, null);
                    }

                    groupMetadata.TablesMetadata.Add(tableMetadata);
                }

                // Call the method above to get the changes and return the context
                syncContext = GetChanges(groupMetadata, syncSession);

                fCompletedOk = true;
            }
            finally
            {
                EndTransaction(fCompletedOk, syncSession);
            }

            return (syncContext);
        }

        /// <summary>
        /// Apply all changed rows to the specified syncProvider database table.
        /// </summary>
        /// <param name="tableName">Name of the table in the database whose changes were obtained from the other service.</param>
        /// <param name="dataSet">The changes obtained from the other service.</param>
        /// <param name="serverAnchor">anchor value to use for next pull</param>
        /// <returns>An instance of SyncContext records the progress of this call.</returns>
        public SyncContext ApplyChanges(string tableName, DataSet dataSet, SyncAnchor serverAnchor)
        {
            SyncExpt.CheckArgumentNull(tableName, "tableName");
            SyncExpt.CheckArgumentNull(dataSet, "dataSet");

            string[] tableNames = new string[] { tableName };
            return ApplyChanges(tableNames, dataSet, serverAnchor);
        }

        /// <summary>
        /// Apply all changed rows to the specified syncProvider database table.
        /// </summary>
        /// <param name="tableNames">List of table names in the database whose changes were obtained from the other service.</param>
        /// <param name="dataSet">The changes obtained from the other service for this list of tables.</param>
        /// <param name="serverAnchor">anchor value to use for next pull</param>
        /// <returns>An instance of SyncContext records the progress of this call.</returns>
        public SyncContext ApplyChanges(IEnumerable<string> tableNames, DataSet dataSet, SyncAnchor serverAnchor)
        {
            // Applies server rows for the tables that have rows in dataSet, leaving absent or
            // empty tables out of the group. Each applied table is marked UploadOnly, first-time
            // tables get tracking through CreateSchema, and serverAnchor becomes the group's new
            // anchor, which ApplyChanges stores as each table's received anchor.
            SyncExpt.CheckArgumentNull(tableNames, "tableNames");
            SyncExpt.CheckArgumentNull(dataSet, "dataSet");

            SyncSession syncSession = new SyncSession();
            bool fCompletedOk = false;
            SyncContext syncContext = null;
            
            try
            {
                // Start a transaction - and hold the write lock for the entire apply
                BeginTransaction(syncSession);

                // Create a temporary group, just used for this call.
                SyncGroupMetadata groupMetadata = new SyncGroupMetadata();

                foreach (string tableName in tableNames)
                {
                    // Skip any tables that were returned without any rows
                    if (dataSet.Tables.Contains(tableName) && (dataSet.Tables[tableName].Rows.Count != 0))
                    {
                        // UploadOnly is not Snapshot, so deletes and updates are applied to these
                        // tables too.
                        SyncTableMetadata tableMetadata = new SyncTableMetadata(tableName, SyncDirection.UploadOnly);

                        // Read the LastReceivedAnchor
                        tableMetadata.LastReceivedAnchor = GetTableReceivedAnchor(tableName);

                        // punch in the server anchor so tables have the same value
                        groupMetadata.NewAnchor = serverAnchor;

                        // Enable tracking on first sync of an existing table.
                        if (tableMetadata.LastReceivedAnchor == null)
                        {
                            SyncTable syncTable = new SyncTable(tableName);
                            syncTable.CreationOption = TableCreationOption.TableNotModified;
                            syncTable.SyncDirection = SyncDirection.UploadOnly;

                            CreateSchema(syncTable, null);
                        }

                        groupMetadata.TablesMetadata.Add(tableMetadata);
                    }
                }
                // Pass each table with data through to ApplyChanges
                syncContext = ApplyChanges(groupMetadata, dataSet, syncSession);

                fCompletedOk = true;
            }
            finally
            {
                // commit the transaction only if everything succeeded, otherwise roll it back.
                EndTransaction(fCompletedOk, syncSession);
            }
            return (syncContext);
        }

        /// <summary>
        /// Marks the current changes of the table as sent.
        /// </summary>
        public void AcceptChanges(string tableName)
        {
            SyncExpt.CheckArgumentNull(tableName, "tableName");

            string[] tableNames = new string[] { tableName };
            AcceptChanges(tableNames);
        }

        /// <summary>
        /// Sets the sent anchor of the table to the given anchor.
        /// </summary>
        public void AcceptChanges(string tableName, SyncAnchor newAnchor)
        {
            SyncExpt.CheckArgumentNull(tableName, "tableName");
            SyncExpt.CheckArgumentNull(newAnchor, "newAnchor");

            string[] tableNames = new string[] { tableName };
            AcceptChanges(tableNames, newAnchor);
        }

        /// <summary>
        /// Marks the current changes of the tables as sent.
        /// </summary>
        public void AcceptChanges(IEnumerable<string> tableNames)
        {
            // Marks everything currently tracked as sent. GetChanges enumerates the tables only to
            // obtain NewAnchor, the current commit sequence number, which is then stored as each
            // table's sent anchor along with metadata cleanup. All of it shares one outer session,
            // so a failure rolls back every anchor.
            SyncExpt.CheckArgumentNull(tableNames, "tableNames");

            SyncSession syncSession = null;
            bool fCompletedOk = false;

            try
            {
                BeginTransaction(syncSession);

                SyncContext syncContext = GetChanges(tableNames);
                SyncExpt.CheckArgumentNull(syncContext, "SyncContext");

                foreach (string tableName in tableNames)
                {
                    SetTableSentAnchor(tableName, syncContext.NewAnchor);
                }

                fCompletedOk = true;
            }
            finally
            {
                EndTransaction(fCompletedOk, syncSession);
            }
        }

        /// <summary>
        /// Sets the sent anchor of the tables to the given anchor.
        /// </summary>
        public void AcceptChanges(IEnumerable<string> tableNames, SyncAnchor newAnchor)
        {
            // Stores the given anchor as the sent anchor of every table in one session, so either
            // all tables move or none.
            SyncExpt.CheckArgumentNull(tableNames, "tableNames");
            SyncExpt.CheckArgumentNull(newAnchor, "newAnchor");

            SyncSession syncSession = null;
            bool fCompletedOk = false;

            try
            {
                BeginTransaction(syncSession);

                foreach (string tableName in tableNames)
                {
                    SetTableSentAnchor(tableName, newAnchor);
                }

                fCompletedOk = true;
            }
            finally
            {
                EndTransaction(fCompletedOk, syncSession);
            }
        }
        #endregion               

        #region events
        /// <summary>
        /// Keys into Events; they are static, so each key identifies one event across all
        /// instances.
        /// </summary>
        private static readonly object EventSyncProgress = new object();
        private static readonly object EventApplyChangeFailed = new object();
        private static readonly object EventApplyingChanges = new object();
        private static readonly object EventChangesApplied = new object();
        private static readonly object EventChangesSelected = new object();
        private static readonly object EventSelectingChanges = new object();
        private static readonly object EventCreatingSchema = new object();
        private static readonly object EventSchemaCreated = new object();

        /// <summary>
        /// Raised for each row applied and each kind of change enumerated.
        /// </summary>
        public event EventHandler<SyncProgressEventArgs> SyncProgress
        {
            add
            {
                Events.AddHandler(EventSyncProgress, value);
            }
            remove
            {
                Events.RemoveHandler(EventSyncProgress, value);
            }
        }

        /// <summary>
        /// Raised for a server change that failed or conflicts; the handler sets the action.
        /// </summary>
        public event EventHandler<ApplyChangeFailedEventArgs> ApplyChangeFailed
        {
            add
            {
                Events.AddHandler(EventApplyChangeFailed, value);
            }
            remove
            {
                Events.RemoveHandler(EventApplyChangeFailed, value);
            }
        }

        /// <summary>
        /// Raised before the server changes are applied.
        /// </summary>
        public event EventHandler<ApplyingChangesEventArgs> ApplyingChanges
        {
            add
            {
                Events.AddHandler(EventApplyingChanges, value);
            }
            remove
            {
                Events.RemoveHandler(EventApplyingChanges, value);
            }
        }

        /// <summary>
        /// Raised after the server changes are applied.
        /// </summary>
        public event EventHandler<ChangesAppliedEventArgs> ChangesApplied
        {
            add
            {
                Events.AddHandler(EventChangesApplied, value);
            }
            remove
            {
                Events.RemoveHandler(EventChangesApplied, value);
            }
        }

        /// <summary>
        /// Raised before the client changes are enumerated.
        /// </summary>
        public event EventHandler<SelectingChangesEventArgs> SelectingChanges
        {
            add
            {
                Events.AddHandler(EventSelectingChanges, value);
            }
            remove
            {
                Events.RemoveHandler(EventSelectingChanges, value);
            }
        }

        /// <summary>
        /// Raised after the client changes are enumerated.
        /// </summary>
        public event EventHandler<ChangesSelectedEventArgs> ChangesSelected
        {
            add
            {
                Events.AddHandler(EventChangesSelected, value);
            }
            remove
            {
                Events.RemoveHandler(EventChangesSelected, value);
            }
        }

        /// <summary>
        /// Raised before a table is created.
        /// </summary>
        public event EventHandler<CreatingSchemaEventArgs> CreatingSchema
        {
            add
            {
                Events.AddHandler(EventCreatingSchema, value);
            }
            remove
            {
                Events.RemoveHandler(EventCreatingSchema, value);
            }
        }

        /// <summary>
        /// Raised after a table is created.
        /// </summary>
        public event EventHandler<SchemaCreatedEventArgs> SchemaCreated
        {
            add
            {
                Events.AddHandler(EventSchemaCreated, value);
            }
            remove
            {
                Events.RemoveHandler(EventSchemaCreated, value);
            }
        }
        #endregion

        /// <summary>
        /// Compares rows by their InsertTxBsn__ChangeTxBsn composite.
        /// </summary>
        internal class DBRowComparer : IComparer
        {
            /// <summary>
            /// Orders rows by the text insertBsn__changeBsn using String.CompareTo, which compares
            /// text rather than numbers, so 10__5 sorts before 9__5 because 1 comes before 9.
            /// Arguments that are not DataRows compare as equal.
            /// </summary>
            public int Compare(object o1, object o2)
            {
                try
                {
                    DataRow DataRow1 = (DataRow)o1;
                    DataRow DataRow2 = (DataRow)o2;

                    string composite1 = DataRow1["__sysInsertTxBsn"] + "__" + DataRow1["__sysChangeTxBsn"];
                    string composite2 = DataRow2["__sysInsertTxBsn"] + "__" + DataRow2["__sysChangeTxBsn"];

                    return composite1.CompareTo(composite2);
                }
                catch (InvalidCastException)
                {
                    return 0;
                }
            }
        }
    }
}
#pragma warning restore 1591
