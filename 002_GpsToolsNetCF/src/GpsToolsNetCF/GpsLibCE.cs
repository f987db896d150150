/*
 * Turns a native error slot into managed exceptions: each wrapper builds an Error from its
 * object's error handle and calls m_check_err after native calls.
 */
using System;
using System.Runtime.InteropServices;

namespace GpsToolsNETcf
{
    internal class Error
    {
        private int m_error_handle;

        internal Error(int handle)
        {
            m_error_handle = handle;
        }

        /// <summary>
        /// Error number 0 means no error. For error number 3 with description "bad port", this
        /// throws an Exception whose message is "[3] bad port".
        /// </summary>
        internal void m_check_err()
        {
            Int16 errnum = Error_ErrNum(m_error_handle);
            if (errnum != 0)
            {
                IntPtr preply = new IntPtr(0);
                Error_ErrDesc(m_error_handle, ref preply);
                string msg = Marshal.PtrToStringUni(preply);
                throw new Exception("[" + errnum.ToString() + "] " + msg);
            }
        }

        [DllImport("GpsLibCE")]
        static private extern Int16 Error_ErrNum(int handle);
        [DllImport("GpsLibCE")]
        static private extern Int16 Error_ErrDesc(int handle, ref IntPtr msg);
    }
}
