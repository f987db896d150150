/*
 * Wraps one native NMEA sentence object, created by NmeaParser for the Generic event, and reads
 * its text parts. For each string read, the native side sets a pointer to UTF-16 text, which
 * Marshal.PtrToStringUni copies into a managed string before the error check runs. The wrapper
 * owns its handle, and Dispose or the finalizer deletes the native sentence once.
 */
using System;
using System.Runtime.InteropServices;

namespace GpsToolsNETcf
{
    public class NmeaSentence : IDisposable
    {
        private bool m_disposed;
        private int m_handle;
        private Error m_error;

        internal NmeaSentence(int handle)
        {
            m_handle = handle;
            m_error = new Error(NmeaSentence_GetErrHandle(m_handle));
        }

        ~NmeaSentence()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call deletes the native sentence and zeroes the handle; Error is released
        /// only on an explicit Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_error = null;
                }
                NmeaSentence_Delete(m_handle);
                m_handle = 0;
            }
            m_disposed = true;
        }

        private void m_check_disposed()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("NmeaSentence");
            }
        }

        /// <summary>
        /// Index is passed to the native side as is, and FieldCount gives how many fields there
        /// are. If the native side leaves the pointer at zero, PtrToStringUni returns null, and
        /// that null is returned unless the following error check throws.
        /// </summary>
        public string Fields(Int16 Index)
        {
            m_check_disposed();
            IntPtr preply = new IntPtr(0);
            NmeaSentence_Fields(m_handle, Index, ref preply);
            string r = Marshal.PtrToStringUni(preply);
            m_check_err();
            return r;
        }

        public Int16 FieldCount
        {
            get
            {
                m_check_disposed();
                Int16 r = NmeaSentence_GetFieldCount(m_handle);
                m_check_err();
                return r;
            }
        }

        /// <summary>
        /// Follows the same steps as Fields, pointer first and then copy, but without an index;
        /// Sentence below does the same.
        /// </summary>
        public string Command
        {
            get
            {
                m_check_disposed();
                IntPtr preply = new IntPtr(0);
                NmeaSentence_GetCommand(m_handle, ref preply);
                string r = Marshal.PtrToStringUni(preply);
                m_check_err();
                return r;
            }
        }

        public string Sentence
        {
            get
            {
                m_check_disposed();
                IntPtr preply = new IntPtr(0);
                NmeaSentence_GetSentence(m_handle, ref preply);
                string r = Marshal.PtrToStringUni(preply);
                m_check_err();
                return r;
            }
        }

        [DllImport("GpsLibCE")]
        private static extern int NmeaSentence_New();
        [DllImport("GpsLibCE")]
        internal static extern void NmeaSentence_Delete(int handle);
        [DllImport("GpsLibCE")]
        private static extern int NmeaSentence_GetErrHandle(int handle);
        [DllImport("GpsLibCE")]
        private static extern void NmeaSentence_Fields(int handle, Int16 inx, ref IntPtr str);
        [DllImport("GpsLibCE")]
        private static extern Int16 NmeaSentence_GetFieldCount(int handle);
        [DllImport("GpsLibCE")]
        private static extern void NmeaSentence_GetCommand(int handle, ref IntPtr str);
        [DllImport("GpsLibCE")]
        private static extern void NmeaSentence_GetSentence(int handle, ref IntPtr str);

        private void m_check_err()
        {
            m_error.m_check_err();
        }
    }
}
