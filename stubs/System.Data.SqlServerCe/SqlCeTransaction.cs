// Stand-in for SQL Server Compact (System.Data.SqlServerCe): a transaction on SQLite, with the engine
// flags that the sync provider sets; SupressInternalTrackingLogic stops the change tracking for the
// changes made while it is set.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    [Flags]
    public enum SeTransactionFlags
    {
        CommitDeferConstraintCheckingUntilClose = 1,
        SupressInternalTrackingLogic = 2,
        SuppressVersionColumnHideWorkaround = 4
    }

    public enum CommitMode
    {
        Immediate
    }

    /// <summary>
    /// A transaction of a SqlCeConnection.
    /// </summary>
    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection m_connection;
        private readonly SqliteTransaction m_sqlite;
        private SeTransactionFlags m_engineFlags;

        internal SqlCeTransaction(SqlCeConnection connection, IsolationLevel isolationLevel)
        {
            m_connection = connection;
            m_sqlite = connection.Sqlite.BeginTransaction(isolationLevel);
        }

        public override IsolationLevel IsolationLevel
        {
            get
            {
                return m_sqlite.IsolationLevel;
            }
        }

        /// <summary>
        /// The native transaction of the engine; SQLite has none to hand out.
        /// </summary>
        public IntPtr ITransact
        {
            get
            {
                return IntPtr.Zero;
            }
        }

        public SeTransactionFlags EngineFlags
        {
            get
            {
                return m_engineFlags;
            }
            set
            {
                SeTransactionFlags suppress = SeTransactionFlags.SupressInternalTrackingLogic;
                if ((value & suppress) != (m_engineFlags & suppress))
                {
                    SqlCeChangeTracking.Suppress(m_connection, 0 != (value & suppress));
                }
                m_engineFlags = value;
            }
        }

        protected override DbConnection DbConnection
        {
            get
            {
                return m_connection;
            }
        }

        public override void Commit()
        {
            m_sqlite.Commit();
        }

        public void Commit(CommitMode mode)
        {
            Commit();
        }

        public override void Rollback()
        {
            m_sqlite.Rollback();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_sqlite.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
