// Stand-in for the Sync Services host (Microsoft.Synchronization.Data): what a synchronization brings
// back, its progress per table and its conflicts.
using System;
using System.Collections.Generic;
using System.Data;

namespace Microsoft.Synchronization.Data
{
    /// <summary>
    /// The outcome of GetChanges or ApplyChanges.
    /// </summary>
    public class SyncContext
    {
        public DataSet DataSet { get; set; }

        public SyncGroupProgress GroupProgress { get; set; }

        public SyncAnchor NewAnchor { get; set; }
    }

    /// <summary>
    /// The progress of each table of a synchronization.
    /// </summary>
    public class SyncGroupProgress
    {
        private readonly List<SyncTableProgress> m_tables = new List<SyncTableProgress>();

        public SyncGroupProgress(SyncGroupMetadata groupMetadata, DataSet dataSet)
        {
            foreach (SyncTableMetadata table in groupMetadata.TablesMetadata)
            {
                m_tables.Add(new SyncTableProgress(table.TableName));
            }
        }

        public SyncTableProgress FindTableProgress(string tableName)
        {
            return m_tables.Find(t => string.Equals(t.TableName, tableName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The changes of one table that were enumerated or applied, and its conflicts.
    /// </summary>
    public class SyncTableProgress
    {
        public SyncTableProgress(string tableName)
        {
            TableName = tableName;
            Conflicts = new List<SyncConflict>();
        }

        public string TableName { get; private set; }

        public int Inserts { get; set; }

        public int Updates { get; set; }

        public int Deletes { get; set; }

        public int ChangesApplied { get; set; }

        public int ChangesFailed { get; set; }

        public List<SyncConflict> Conflicts { get; private set; }

        public int RowIndex { get; set; }

        public DataTable DataTable { get; set; }
    }

    /// <summary>
    /// A server change that could not be applied as it came, with the rows on both sides.
    /// </summary>
    public class SyncConflict
    {
        public ConflictType ConflictType { get; set; }

        public SyncStage SyncStage { get; set; }

        public string ErrorMessage { get; set; }

        public DataTable ServerChange { get; private set; }

        public DataTable ClientChange { get; private set; }

        public void AddServerRow(DataRow row)
        {
            ServerChange = AddRow(ServerChange, row);
        }

        public void AddClientRow(DataRow row)
        {
            ClientChange = AddRow(ClientChange, row);
        }

        private static DataTable AddRow(DataTable table, DataRow row)
        {
            if (null == table)
            {
                table = row.Table.Clone();
            }
            table.ImportRow(row);
            return table;
        }
    }
}
