/*
 * Creates a native license object and passes a key string to it. The constructor turns any failure
 * of the native create call into a plain Exception with a fixed message, then reads the object's
 * error handle so the key setter can raise native errors as exceptions. The native object is
 * deleted by Dispose, or otherwise by the finalizer.
 */
using System;
using System.Runtime.InteropServices;

namespace GpsToolsNETcf
{
    public class License : IDisposable
    {
        private bool m_disposed;
        private int m_handle;
        private static License m_license;
        private Error m_error;

        public License()
        {
            try
            {
                m_handle = License_New();
            }
            catch (Exception)
            {
                throw new Exception("GpsLibCE.dll is missing! Visit privitix.biz/gpstools for instructions on how to install it.");
            }
            m_error = new Error(License_GetErrHandle(m_handle));        
        }

        ~License()
        {
            License_Delete(m_handle);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_error = null;
                }
                License_Delete(m_handle);
                m_handle = 0;
            }
            m_disposed = true;
        }

        private void m_check_disposed()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("License");
            }
        }

        public string LicenseKey
        {
            set
            {
                m_check_disposed();
                // After this setter runs, the static field holds this instance, so it stays
                // reachable and its finalizer does not delete the native license. The assignment
                // comes before the error check, so the instance is stored even when the key is
                // rejected with an exception.
                License_SetLicenseKey(m_handle, value);
                m_license = this;
                m_check_err();
            }
        }

        [DllImport("GpsLibCE")]
        static private extern int License_New();
        [DllImport("GpsLibCE")]
        static private extern void License_Delete(int handle);
        [DllImport("GpsLibCE")]
        static private extern int License_GetErrHandle(int handle);
        [DllImport("GpsLibCE", CharSet = CharSet.Unicode)]
        static private extern void License_SetLicenseKey(int handle, string key);

        private void m_check_err()
        {
            m_error.m_check_err();
        }
    }
}
