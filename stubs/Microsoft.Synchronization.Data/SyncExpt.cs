// Stand-in for the Sync Services host (Microsoft.Synchronization.Data): the exception factory the
// client provider raises its errors through. CheckArgumentNull throws; the others return the
// exception for the caller to throw.
using System;
using System.Data;
using System.Globalization;

namespace Microsoft.Synchronization.Data
{
    /// <summary>
    /// An error of a synchronization. Source names the product and HelpLink its help page.
    /// </summary>
    public class SyncException : Exception
    {
        public SyncException(string message, string productName, string helpLink, Exception inner)
            : base(message, inner)
        {
            Source = productName;
            HelpLink = helpLink;
        }
    }

    public static class SyncExpt
    {
        public static void CheckArgumentNull(object value, string name)
        {
            if (null == value)
            {
                throw ArgumentNull(name);
            }
        }

        public static Exception ArgumentNull(string name)
        {
            return new ArgumentNullException(name);
        }

        public static Exception Argument(string message, string name)
        {
            return new ArgumentException(message, name);
        }

        public static Exception InvalidOperation(string message)
        {
            return new InvalidOperationException(message);
        }

        public static Exception TableAlreadyExistsError(string table, string product, string helpLink)
        {
            return Error(product, helpLink, null, "Table {0} already exists.", table);
        }

        public static Exception TableDoesNotExistError(string table, string product, string helpLink)
        {
            return Error(product, helpLink, null, "Table {0} does not exist.", table);
        }

        public static Exception CreatingTableError(string table, string commandText, string product, string helpLink)
        {
            return CreatingTableError(table, commandText, product, helpLink, null);
        }

        public static Exception CreatingTableError(string table, string commandText, string product, string helpLink, Exception inner)
        {
            return Error(product, helpLink, inner, "Table {0} could not be created by: {1}", table, commandText);
        }

        public static Exception EstablishingRelationError(ForeignKeyConstraint fk, string product, string helpLink)
        {
            return EstablishingRelationError(fk, null, product, helpLink, null);
        }

        public static Exception EstablishingRelationError(ForeignKeyConstraint fk, string commandText, string product, string helpLink, Exception inner)
        {
            return Error(product, helpLink, inner, "The relation {0} could not be established by: {1}", fk.ConstraintName, commandText);
        }

        public static Exception PrimaryKeyNotFoundError(string table, SyncStage stage, string product, string helpLink)
        {
            return Error(product, helpLink, null, "Table {0} has no primary key ({1}).", table, stage);
        }

        public static Exception MissingPrimaryKeyValue(string table, string column, SyncStage stage, string product, string helpLink)
        {
            return Error(product, helpLink, null, "The change of table {0} has no value for key column {1} ({2}).", table, column, stage);
        }

        public static Exception ClientSchemaNotMatchError(string table, SyncStage stage, string product, string helpLink)
        {
            return Error(product, helpLink, null, "The client table {0} has none of the columns of the changes ({1}).", table, stage);
        }

        public static Exception SubscribingTableError(string table, string product, string helpLink)
        {
            return Error(product, helpLink, null, "Table {0} could not be subscribed.", table);
        }

        public static Exception CreateSystemTablesError(string table, string product, string helpLink, Exception inner)
        {
            return Error(product, helpLink, inner, "The system table {0} could not be written.", table);
        }

        public static Exception AnotherSyncInProgressError(string product, string helpLink)
        {
            return Error(product, helpLink, null, "Another synchronization is in progress.");
        }

        public static Exception ReadingTableAnchorError(string table, string anchorType, string product, string helpLink, Exception inner)
        {
            return Error(product, helpLink, inner, "The {1} of table {0} could not be read.", table, anchorType);
        }

        public static Exception WritingTableAnchorError(string table, string anchorType, string product, string helpLink, SyncErrorNumber number)
        {
            return Error(product, helpLink, null, "The {1} of table {0} could not be written ({2}).", table, anchorType, number);
        }

        public static Exception WritingTableAnchorError(string table, string anchorType, string product, string helpLink, Exception inner)
        {
            return Error(product, helpLink, inner, "The {1} of table {0} could not be written.", table, anchorType);
        }

        public static Exception EnumeratingChangesError(string product, string helpLink, Exception inner, SyncStage stage)
        {
            return Error(product, helpLink, inner, "The changes could not be enumerated ({0}).", stage);
        }

        private static Exception Error(string product, string helpLink, Exception inner, string format, params object[] args)
        {
            string message = string.Format(CultureInfo.InvariantCulture, format, args);
            if (null != inner)
            {
                message += " " + inner.Message;
            }
            return new SyncException(message, product, helpLink, inner);
        }
    }
}
