/*
 * Wraps a native GPS fix object, reached through an integer handle, and exposes its position, fix
 * type and UTC time. Getters refuse to run after disposal and then call into the native library;
 * Position and FixType also check the object's error slot afterwards, which throws on a nonzero
 * error number. The wrapper owns its handle and frees the native object in Dispose, and
 * finalization also goes through Dispose.
 */
using System;
using System.Runtime.InteropServices;

namespace GpsToolsNETcf
{
    public class GpsFix : IDisposable
    {
        private bool m_disposed;
        private int m_handle;
        private Error m_error;

        internal GpsFix(int handle)
        {
            m_handle = handle;
            m_error = new Error(GpsFix_GetErrHandle(m_handle));
        }

        ~GpsFix()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call deletes the native fix and zeroes the handle; later calls just leave
        /// the flag set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_error = null;
                }
                GpsFix_Delete(m_handle);
                m_handle = 0;
            }
            m_disposed = true;
        }

        private void m_check_disposed()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("GpsFix");
            }
        }

        /// <summary>
        /// A zero handle from the native call means there is no position and yields null; any other
        /// handle is wrapped in a new Position object.
        /// </summary>
        public Position Position
        {
            get
            {
                m_check_disposed();
                int r = GpsFix_GetPosition(m_handle);
                m_check_err();
                if (r != 0)
                {
                    return new Position(r);
                }
                return null;
            }
        }

        public int FixType
        {
            get
            {
                m_check_disposed();
                int r = GpsFix_GetFixType(m_handle);
                m_check_err();
                return r;
            }
        }

        /// <summary>
        /// Builds the time from separate native fields. When the year field is 0, no date is known,
        /// so only the time of day is kept, placed on 1 January of year 1: hour 14, minute 5,
        /// second 9 and millisecond 0 with year 0 give 0001-01-01 14:05:09.000. Out-of-range field
        /// values make the DateTime constructor throw ArgumentOutOfRangeException.
        /// </summary>
        public System.DateTime UTC
        {
            get
            {
                m_check_disposed();
                Int16 Year = GpsFix_GetYear(m_handle);
                if (Year != 0)
                {
                    return new System.DateTime(Year, GpsFix_GetMonth(m_handle), GpsFix_GetDay(m_handle), GpsFix_GetHour(m_handle), GpsFix_GetMinute(m_handle), GpsFix_GetSecond(m_handle), GpsFix_GetMilliSecond(m_handle));
                }
                else
                {
                    return new System.DateTime(1, 1, 1, GpsFix_GetHour(m_handle), GpsFix_GetMinute(m_handle), GpsFix_GetSecond(m_handle), GpsFix_GetMilliSecond(m_handle));
                }
            }
        }

        [DllImport("GpsLibCE")]
        internal static extern void GpsFix_Delete(int handle);
        [DllImport("GpsLibCE")]
        private static extern int GpsFix_GetErrHandle(int handle);
        [DllImport("GpsLibCE")]
        private static extern int GpsFix_GetPosition(int handle);
        [DllImport("GpsLibCE")]
        private static extern int GpsFix_GetFixType(int handle);
        [DllImport("GpsLibCE")]
        private static extern Int16 GpsFix_GetHour(int handle);
        [DllImport("GpsLibCE")]
        private static extern Int16 GpsFix_GetMinute(int handle);
        [DllImport("GpsLibCE")]
        private static extern Int16 GpsFix_GetSecond(int handle);
        [DllImport("GpsLibCE")]
        private static extern Int16 GpsFix_GetMilliSecond(int handle);
        [DllImport("GpsLibCE")]
        private static extern Int16 GpsFix_GetYear(int handle);
        [DllImport("GpsLibCE")]
        private static extern Int16 GpsFix_GetMonth(int handle);
        [DllImport("GpsLibCE")]
        private static extern Int16 GpsFix_GetDay(int handle);

        private void m_check_err()
        {
            m_error.m_check_err();
        }
    }
}
