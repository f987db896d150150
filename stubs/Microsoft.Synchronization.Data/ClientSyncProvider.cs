// Stand-in for the Sync Services host (Microsoft.Synchronization.Data), the maker's framework, which is
// not served: the members the client provider calls, written from its calls. A sync agent drives a
// ClientSyncProvider through these types.
using System;
using System.Data;

namespace Microsoft.Synchronization.Data
{
    /// <summary>
    /// The client side of a synchronization, as a sync agent calls it.
    /// </summary>
    public abstract class ClientSyncProvider : IDisposable
    {
        public abstract Guid ClientId { get; set; }

        public abstract void BeginTransaction(SyncSession syncSession);

        public abstract void EndTransaction(bool commit, SyncSession syncSession);

        public abstract SyncAnchor GetTableSentAnchor(string tableName);

        public abstract void SetTableSentAnchor(string tableName, SyncAnchor anchor);

        public abstract SyncAnchor GetTableReceivedAnchor(string tableName);

        public abstract void SetTableReceivedAnchor(string tableName, SyncAnchor anchor);

        public abstract SyncContext GetChanges(SyncGroupMetadata groupMetadata, SyncSession syncSession);

        public abstract SyncContext ApplyChanges(SyncGroupMetadata groupMetadata, DataSet dataSet, SyncSession syncSession);

        public abstract void CreateSchema(SyncTable syncTable, SyncSchema syncSchema);

        public abstract void Dispose();
    }
}
