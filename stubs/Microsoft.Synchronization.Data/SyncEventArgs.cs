// Stand-in for the Sync Services host (Microsoft.Synchronization.Data): the data of the client
// provider's events, in the shapes the provider builds them.
using System;
using System.Data;

namespace Microsoft.Synchronization.Data
{
    /// <summary>
    /// An event raised inside the provider's transaction, on its connection.
    /// </summary>
    public abstract class SyncTransactionEventArgs : EventArgs
    {
        protected SyncTransactionEventArgs(IDbConnection connection, IDbTransaction transaction)
        {
            Connection = connection;
            Transaction = transaction;
        }

        public IDbConnection Connection { get; private set; }

        public IDbTransaction Transaction { get; private set; }
    }

    /// <summary>
    /// An event about the creation of a table.
    /// </summary>
    public abstract class SyncSchemaEventArgs : SyncTransactionEventArgs
    {
        protected SyncSchemaEventArgs(SyncTable table, SyncSchema schema, IDbConnection connection, IDbTransaction transaction)
            : base(connection, transaction)
        {
            Table = table;
            Schema = schema;
        }

        public SyncTable Table { get; private set; }

        public SyncSchema Schema { get; private set; }
    }

    public class CreatingSchemaEventArgs : SyncSchemaEventArgs
    {
        public CreatingSchemaEventArgs(SyncTable table, SyncSchema schema, IDbConnection connection, IDbTransaction transaction)
            : base(table, schema, connection, transaction)
        {
        }
    }

    public class SchemaCreatedEventArgs : SyncSchemaEventArgs
    {
        public SchemaCreatedEventArgs(SyncTable table, SyncSchema schema, IDbConnection connection, IDbTransaction transaction)
            : base(table, schema, connection, transaction)
        {
        }
    }

    /// <summary>
    /// An event about the changes of a whole synchronization.
    /// </summary>
    public abstract class SyncGroupEventArgs : SyncTransactionEventArgs
    {
        protected SyncGroupEventArgs(SyncGroupMetadata groupMetadata, SyncSession session, SyncContext context,
            IDbConnection connection, IDbTransaction transaction)
            : base(connection, transaction)
        {
            GroupMetadata = groupMetadata;
            Session = session;
            Context = context;
        }

        public SyncGroupMetadata GroupMetadata { get; private set; }

        public SyncSession Session { get; private set; }

        public SyncContext Context { get; private set; }
    }

    public class ApplyingChangesEventArgs : SyncGroupEventArgs
    {
        public ApplyingChangesEventArgs(SyncGroupMetadata groupMetadata, DataSet dataSet, SyncSession session,
            SyncContext context, IDbConnection connection, IDbTransaction transaction)
            : base(groupMetadata, session, context, connection, transaction)
        {
            DataSet = dataSet;
        }

        public DataSet DataSet { get; private set; }
    }

    public class ChangesAppliedEventArgs : SyncGroupEventArgs
    {
        public ChangesAppliedEventArgs(SyncGroupMetadata groupMetadata, SyncSession session, SyncContext context,
            IDbConnection connection, IDbTransaction transaction)
            : base(groupMetadata, session, context, connection, transaction)
        {
        }
    }

    public class SelectingChangesEventArgs : SyncGroupEventArgs
    {
        public SelectingChangesEventArgs(SyncGroupMetadata groupMetadata, SyncSession session, SyncContext context,
            IDbConnection connection, IDbTransaction transaction)
            : base(groupMetadata, session, context, connection, transaction)
        {
        }
    }

    public class ChangesSelectedEventArgs : SyncGroupEventArgs
    {
        public ChangesSelectedEventArgs(SyncGroupMetadata groupMetadata, SyncSession session, SyncContext context,
            IDbConnection connection, IDbTransaction transaction)
            : base(groupMetadata, session, context, connection, transaction)
        {
        }
    }

    /// <summary>
    /// A server change that failed or conflicts; the handler sets the Action to take.
    /// </summary>
    public class ApplyChangeFailedEventArgs : SyncTransactionEventArgs
    {
        public ApplyChangeFailedEventArgs(SyncTableMetadata tableMetadata, SyncConflict conflict, Exception error,
            SyncSession session, SyncContext context, IDbConnection connection, IDbTransaction transaction)
            : base(connection, transaction)
        {
            TableMetadata = tableMetadata;
            Conflict = conflict;
            Error = error;
            Session = session;
            Context = context;
        }

        public SyncTableMetadata TableMetadata { get; private set; }

        public SyncConflict Conflict { get; private set; }

        public Exception Error { get; private set; }

        public SyncSession Session { get; private set; }

        public SyncContext Context { get; private set; }

        public ApplyAction Action { get; set; }
    }

    /// <summary>
    /// The progress of a table, raised for each row applied and each kind of change enumerated.
    /// </summary>
    public class SyncProgressEventArgs : EventArgs
    {
        public SyncProgressEventArgs(SyncTableMetadata tableMetadata, SyncTableProgress tableProgress,
            SyncGroupMetadata groupMetadata, SyncGroupProgress groupProgress, SyncStage syncStage)
        {
            TableMetadata = tableMetadata;
            TableProgress = tableProgress;
            GroupMetadata = groupMetadata;
            GroupProgress = groupProgress;
            SyncStage = syncStage;
        }

        public SyncTableMetadata TableMetadata { get; private set; }

        public SyncTableProgress TableProgress { get; private set; }

        public SyncGroupMetadata GroupMetadata { get; private set; }

        public SyncGroupProgress GroupProgress { get; private set; }

        public SyncStage SyncStage { get; private set; }
    }
}
