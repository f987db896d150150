// Stand-in for SQL Server Compact (System.Data.SqlServerCe): the engine's native helpers that the sync
// provider calls. HRESULTs are 0 for success and negative for a failure. A datetime is packed as the
// milliseconds of its day and its days since 1900-01-01.
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// A datetime as the engine hands it: fraction in nanoseconds.
    /// </summary>
    public struct DBTIMESTAMP
    {
        public short year;
        public ushort month;
        public ushort day;
        public ushort hour;
        public ushort minute;
        public ushort second;
        public uint fraction;
    }

    public static class NativeMethods
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        public static bool Failed(int hr)
        {
            return hr < 0;
        }

        /// <summary>
        /// Allocates the error object that failed calls report into.
        /// </summary>
        public static int CreateErrorInstance(ref IntPtr pError)
        {
            pError = Marshal.AllocHGlobal(IntPtr.Size);
            return 0;
        }

        public static int SafeRelease(ref IntPtr pError)
        {
            if (IntPtr.Zero != pError)
            {
                Marshal.FreeHGlobal(pError);
                pError = IntPtr.Zero;
            }
            return 0;
        }

        /// <summary>
        /// Marks a table as a system table; here system tables are told by their __sys prefix.
        /// </summary>
        public static int SetTableInfoAsSystem(IntPtr pTransact, string tableName, IntPtr pError)
        {
            return 0;
        }

        public static int uwutil_ConvertToDBTIMESTAMP(ref DBTIMESTAMP dbt, uint first4Bytes, int second4Bytes)
        {
            DateTime t = Epoch.AddDays(second4Bytes).AddMilliseconds(first4Bytes);
            dbt.year = (short)t.Year;
            dbt.month = (ushort)t.Month;
            dbt.day = (ushort)t.Day;
            dbt.hour = (ushort)t.Hour;
            dbt.minute = (ushort)t.Minute;
            dbt.second = (ushort)t.Second;
            dbt.fraction = (uint)t.Millisecond * 1000000;
            return 0;
        }

        public static int uwutil_ConvertFromDBTIMESTAMP(DBTIMESTAMP dbt, ref uint first4Bytes, ref int second4Bytes)
        {
            PackDateTime(new DateTime(dbt.year, dbt.month, dbt.day, dbt.hour, dbt.minute, dbt.second, (int)(dbt.fraction / 1000000)),
                out first4Bytes, out second4Bytes);
            return 0;
        }

        internal static void PackDateTime(DateTime t, out uint milliseconds, out int days)
        {
            milliseconds = (uint)(t.TimeOfDay.Ticks / TimeSpan.TicksPerMillisecond);
            days = (int)(t.Date - Epoch).TotalDays;
        }
    }

    public static class SqlCeUtil
    {
        /// <summary>
        /// The product's registry key under root, or null when there is none.
        /// </summary>
        public static RegistryKey RegistryOpenProductRootKey(RegistryKey root, bool writable)
        {
            return root.OpenSubKey(@"Software\Microsoft\Microsoft SQL Server Compact Edition\v3.5", writable);
        }
    }
}
