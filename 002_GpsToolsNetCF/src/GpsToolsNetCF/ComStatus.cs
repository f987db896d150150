/*
 * Wraps a native serial-port status object, reached through an integer handle, behind read-only
 * properties. Each getter first refuses to run after disposal, then asks the native library for
 * the value, then lets the shared Error object throw if the native call recorded an error.
 * Instances are created by NmeaParser and own their handle: Dispose or the finalizer deletes the
 * native object once.
 */
using System;
using System.Runtime.InteropServices;

namespace GpsToolsNETcf
{
    public class ComStatus : IDisposable
    {
        private bool m_disposed;
        private int m_handle;
        private Error m_error;

        /// <summary>
        /// The error handle is read once here, so every later getter can check the same native
        /// error slot after its call.
        /// </summary>
        internal ComStatus(int handle)
        {
            m_handle = handle;
            m_error = new Error(ComStatus_GetErrHandle(m_handle));
        }

        ~ComStatus()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeat calls do nothing: only the first deletes the native object and zeroes the handle.
        /// The managed Error reference is dropped only on an explicit Dispose, while the finalizer
        /// path still frees the native side.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_error = null;
                }
                ComStatus_Delete(m_handle);
                m_handle = 0;
            }
            m_disposed = true;
        }

        private void m_check_disposed()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("ComStatus");
            }
        }

        public bool ValidNmea
        {
            get
            {
                m_check_disposed();
                bool r = ComStatus_GetValidNmea(m_handle);
                m_check_err();
                return r;
            }
        }

        public Int16 ComPort
        {
            get
            {
                m_check_disposed();
                Int16 r = ComStatus_GetComPort(m_handle);
                m_check_err();
                return r;
            }
        }

        public int BaudRate
        {
            get
            {
                m_check_disposed();
                int r = ComStatus_GetBaudRate(m_handle);
                m_check_err();
                return r;
            }
        }

        [DllImport("GpsLibCE")]
        internal static extern void ComStatus_Delete(int handle);
        [DllImport("GpsLibCE")]
        private static extern int ComStatus_GetErrHandle(int handle);
        [DllImport("GpsLibCE")]
        private static extern bool ComStatus_GetValidNmea(int handle);
        [DllImport("GpsLibCE")]
        private static extern Int16 ComStatus_GetComPort(int handle);
        [DllImport("GpsLibCE")]
        private static extern int ComStatus_GetBaudRate(int handle);

        private void m_check_err()
        {
            m_error.m_check_err();
        }
    }
}
