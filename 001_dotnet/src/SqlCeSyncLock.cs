/*
 * Serializes work on one database across threads and processes with a named system mutex built
 * from a database instance ID. It also supplies a case-insensitive ordinal comparer for database
 * object names. Callers pair Lock with Unlock or Dispose. Lock blocks until the mutex is owned,
 * and Unlock releases and closes it so that a later Lock can create it again.
 */
using System;
using System.Text;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.Synchronization.Data.SqlServerCe
{
    internal class SqlCeSyncLock : IDisposable
    {
        const int _lockWaitTimeout = 10; // in seconds

        Mutex _mutex;
        bool isLocked = false;
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Scope="_mutexName")]
        string _mutexName;

        /// <summary>
        /// Private, so every lock carries a mutex name derived from an instance ID.
        /// </summary>
        SqlCeSyncLock() { }

        public SqlCeSyncLock(string databaseInstanceID)
        {
            StringBuilder mnStr = new StringBuilder("ms_sqlce_locks_sync_clientsyncprovider__");
            mnStr.Append(databaseInstanceID);
            _mutexName = mnStr.ToString();
        }

        public bool Lock()
        {
            // A second Lock on the same instance before Unlock returns false instead of waiting
            // again.
            if (_mutex != null)
            {
                isLocked = false;
                return isLocked;
            }
            
            // The mutex is not initially owned, and the shared name makes every lock built from
            // the same ID use one system mutex.
            _mutex = new Mutex(false, _mutexName);
            if (_mutex == null)
            {
                isLocked = false;
                return isLocked;
            }
            // wait until we get the lock
            _mutex.WaitOne();
            isLocked = true;
            return isLocked;
        }

        public void Unlock()
        {
            if (_mutex != null && isLocked)
            {
                _mutex.ReleaseMutex();
                _mutex.Close();
                _mutex = null;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            this.Unlock();
        }
    }

    internal class DatabaseObjectComparer : System.Collections.IEqualityComparer, System.Collections.IComparer
    {
        // perf - create the comparer only once
        private static StringComparer _comparer = StringComparer.OrdinalIgnoreCase;

        public DatabaseObjectComparer()
        {
            _comparer = System.StringComparer.OrdinalIgnoreCase;
        }

        public new bool Equals(object x, object y)
        {
            return _comparer.Compare(x, y) == 0;
        }

        public int GetHashCode(object obj)
        {
         
            // Upper-casing with the invariant culture gives names that differ only in case the
            // same hash, matching what Equals treats as equal.
            if (obj == null)
                return 0;
            else
                return obj.ToString().ToUpper(System.Globalization.CultureInfo.InvariantCulture).GetHashCode();
        }

        public int Compare(object x, object y)
        {
            return _comparer.Compare(x, y);
        }
    }
}
