/*
 * Wraps a native movement object, reached through an integer handle, and gives speed, heading and
 * magnetic variation as doubles. Each read checks for disposal and lets the native call write its
 * result into a local passed by reference. It then throws through the shared Error object if the
 * native side recorded an error. Dispose or the finalizer deletes the native object once.
 */
using System;
using System.Runtime.InteropServices;

namespace GpsToolsNETcf
{
    public class Movement : IDisposable
    {
        private bool m_disposed;
        private int m_handle;
        private Error m_error;

        internal Movement(int handle)
        {
            m_handle = handle;
            m_error = new Error(Movement_GetErrHandle(m_handle));
        }

        ~Movement()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call frees the native handle; the managed Error reference is released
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
                Movement_Delete(m_handle);
                m_handle = 0;
            }
            m_disposed = true;
        }

        private void m_check_disposed()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("Movement");
            }
        }

        /// <summary>
        /// The frm argument is handed to the native call unchanged. r starts at 0 because a ref
        /// argument must be assigned first, and 0 is also what comes back if the native side leaves
        /// it unwritten.
        /// </summary>
        public double Speed(Int16 frm)
        {
            m_check_disposed();
            double r = 0;
            Movement_GetSpeed(m_handle, frm, ref r);
            m_check_err();
            return r;
        }

        public double Heading
        {
            get
            {
                m_check_disposed();
                double r = 0;
                Movement_GetHeading(m_handle, ref r);
                m_check_err();
                return r;
            }
        }

        public double MagneticVariation
        {
            get
            {
                m_check_disposed();
                double r = 0;
                Movement_GetMagneticVariation(m_handle, ref r);
                m_check_err();
                return r;
            }
        }

        [DllImport("GpsLibCE")]
        internal static extern void Movement_Delete(int handle);
        [DllImport("GpsLibCE")]
        private static extern int Movement_GetErrHandle(int handle);
        [DllImport("GpsLibCE")]
        private static extern void Movement_GetSpeed(int handle, Int16 frm, ref double v);
        [DllImport("GpsLibCE")]
        private static extern void Movement_GetHeading(int handle, ref double v);
        [DllImport("GpsLibCE")]
        private static extern void Movement_GetMagneticVariation(int handle, ref double v);

        private void m_check_err()
        {
            m_error.m_check_err();
        }
    }
}
