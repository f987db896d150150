// Stand-in for the Sync Services host (Microsoft.Synchronization.Data): schema, tables, anchors and
// the enums, as the client provider and its sync agent use them.
using System.Collections.Generic;
using System.Data;

namespace Microsoft.Synchronization.Data
{
    public enum SyncDirection
    {
        Bidirectional,
        UploadOnly,
        Snapshot
    }

    public enum TableCreationOption
    {
        FailIfExists,
        DropExistingOrCreateNewTable,
        KeepExistingAndDeleteRows,
        LegacySnapshotUpdate,
        TableNotModified
    }

    public enum SyncStage
    {
        CreatingSchema,
        EnumeratingInserts,
        EnumeratingUpdates,
        EnumeratingDeletes,
        ApplyingInserts,
        ApplyingUpdates,
        ApplyingDeletes
    }

    public enum ConflictType
    {
        Unknown,
        ErrorsOccurred,
        ClientUpdateServerUpdateConflict,
        ClientUpdateServerDeleteConflict,
        ClientDeleteServerUpdateConflict,
        ClientInsertServerInsertConflict
    }

    public enum ApplyAction
    {
        Continue,
        RetryApplyingRows,
        RetryWithForceWrite
    }

    public enum SyncErrorNumber
    {
        SyncMetadataUpdateFailed
    }

    /// <summary>
    /// The schema of the tables to create, as a DataSet.
    /// </summary>
    public class SyncSchema
    {
        public SyncSchema()
        {
            SchemaDataSet = new DataSet();
        }

        public DataSet SchemaDataSet { get; set; }
    }

    /// <summary>
    /// A table to create on the client and how.
    /// </summary>
    public class SyncTable
    {
        public SyncTable(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; set; }

        public TableCreationOption CreationOption { get; set; }

        public SyncDirection SyncDirection { get; set; }
    }

    /// <summary>
    /// The tables of one synchronization, and the anchor it ends with.
    /// </summary>
    public class SyncGroupMetadata
    {
        public SyncGroupMetadata()
        {
            TablesMetadata = new List<SyncTableMetadata>();
        }

        public List<SyncTableMetadata> TablesMetadata { get; private set; }

        public SyncAnchor NewAnchor { get; set; }
    }

    /// <summary>
    /// A table of a synchronization, with the anchors it was last synchronized to.
    /// </summary>
    public class SyncTableMetadata
    {
        public SyncTableMetadata(string tableName)
        {
            TableName = tableName;
        }

        public SyncTableMetadata(string tableName, SyncDirection syncDirection)
            : this(tableName)
        {
            SyncDirection = syncDirection;
        }

        public string TableName { get; set; }

        public SyncDirection SyncDirection { get; set; }

        public SyncAnchor LastSentAnchor { get; set; }

        public SyncAnchor LastReceivedAnchor { get; set; }
    }

    /// <summary>
    /// One synchronization session.
    /// </summary>
    public class SyncSession
    {
    }

    /// <summary>
    /// An opaque point in a database's changes; null until it is set.
    /// </summary>
    public class SyncAnchor
    {
        public SyncAnchor()
        {
        }

        public SyncAnchor(byte[] anchor)
        {
            Anchor = anchor;
        }

        public byte[] Anchor { get; set; }

        public bool IsNull()
        {
            return null == Anchor;
        }
    }
}
