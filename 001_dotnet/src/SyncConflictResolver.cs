namespace Microsoft.Synchronization.Data.SqlServerCe
{
    /// <summary>
    /// How a conflict is resolved.
    /// </summary>
    public enum ResolveAction
    {
        /// <summary>
        /// Raise ApplyChangeFailed and let the subscribers decide.
        /// </summary>
        FireEvent,

        /// <summary>
        /// Keep the client's row; the server change is reported as failed.
        /// </summary>
        ClientWins,

        /// <summary>
        /// Force the server's row.
        /// </summary>
        ServerWins
    }

    /// <summary>
    /// The resolution of each type of conflict; all fire the ApplyChangeFailed event unless set.
    /// </summary>
    public class SyncConflictResolver
    {
        /// <summary>
        /// FireEvent is the first member of ResolveAction, so every property here starts as
        /// FireEvent. Moving another member ahead of it would change that default for every kind of
        /// conflict.
        /// </summary>
        public ResolveAction ClientUpdateServerUpdateAction { get; set; }

        public ResolveAction ClientUpdateServerDeleteAction { get; set; }

        public ResolveAction ClientDeleteServerUpdateAction { get; set; }

        public ResolveAction ClientInsertServerInsertAction { get; set; }

        public ResolveAction StoreErrorAction { get; set; }
    }
}
