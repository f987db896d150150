/*
 * Drives a native NMEA parser and turns its notifications into .NET events. The constructor
 * creates the native parser, wires its error slot, and hands it the handle of a CBWin window, so
 * the native side can post messages that return through OnMessage. OnMessage reads the event kind
 * from WParam and a native object handle from LParam. For a subscribed event it wraps the handle
 * in the matching class; with no subscriber it deletes the object. Setters configure port and
 * parsing, and the Get methods fetch data on demand, each running a disposed check, then the
 * native call, then an error check.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.WindowsCE.Forms;

namespace GpsToolsNETcf
{
    public delegate void Generic(NmeaSentence value);
    public delegate void OnGpsFix(GpsFix value);
    public delegate void OnSatellites(Satellites value);
    public delegate void OnMovement(Movement value);
    public delegate void OnQuality(Quality value);
    public delegate void OnComStatus(ComStatus value);

    public class NmeaParser : IDisposable
    {
        private bool m_disposed;
        /// <summary>
        /// Lives as long as the parser; its Hwnd is where the native side posts event messages.
        /// </summary>
        private CBWin m_cbwin;
        private int m_handle;
        private Error m_error;
        private bool m_port_enbaled;

        public event Generic Generic;
        public event OnGpsFix OnGpsFix;
        public event OnSatellites OnSatellites;
        public event OnMovement OnMovement;
        public event OnQuality OnQuality;
        public event OnComStatus OnComStatus;

        /// <summary>
        /// Codes the native side sends in WParam of a WM_GPSTOOLS_EV message to say which kind of
        /// object handle LParam carries.
        /// </summary>
        const int EV_GENERIC = 1;
        const int EV_GPSFIX = 5;
        const int EV_SATELLITES = 6;
        const int EV_MOVEMENT = 7;
        const int EV_QUALITY = 8;
        const int EV_COMSTATUS = 9;

        public NmeaParser()
        {
            try
            {
                m_handle = NmeaParser_New();
            }
            catch (Exception)
            {
                throw new Exception("GpsLibCE.dll is missing! Visit privitix.biz/gpstools for instructions on how to install it.");
            }
            m_error = new Error(NmeaParser_GetErrHandle(m_handle));
            m_cbwin = new CBWin(this);
            // Registration needs m_cbwin to exist already. Window procedures run on the thread
            // that created the window, so event handlers run on the thread that constructed this
            // parser, provided that thread pumps messages.
            NmeaParser_SetCallbackHWND(m_handle, m_cbwin.Hwnd);
        }

        ~NmeaParser()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The port is switched off first, while m_disposed is still false and the handle still
        /// valid, so the setter's checks pass; only then is the native parser deleted. The message
        /// window and Error are released only on an explicit Dispose, not from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                this.PortEnabled = false;
                NmeaParser_Delete(m_handle);
                m_handle = 0;
                if (disposing)
                {
                    m_cbwin.Dispose();
                    m_cbwin = null;
                    m_error = null;
                }
            }
            m_disposed = true;
        }

        private void m_check_disposed()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("NmeaParser");
            }
        }

        public void Parse(string Sentence)
        {
            m_check_disposed();
            NmeaParser_Parse(m_handle, Sentence);
            m_check_err();
        }

        public bool PortEnabled
        {
            set
            {
                m_check_disposed();
                m_port_enbaled = value;
                NmeaParser_SetPortEnabled(m_handle, value);
                m_check_err();
            }
        }

        public int BaudRate
        {
            set
            {
                m_check_disposed();
                NmeaParser_SetBaudRate(m_handle, value);
                m_check_err();
            }
        }

        public Int16 ComPort
        {
            set
            {
                m_check_disposed();
                NmeaParser_SetComPort(m_handle, value);
                m_check_err();
            }
        }

        public Int16 GpsDatum
        {
            set
            {
                m_check_disposed();
                NmeaParser_SetGpsDatum(m_handle, value);
                m_check_err();
            }
        }

        public bool NoEvents
        {
            set
            {
                m_check_disposed();
                NmeaParser_SetNoEvents(m_handle, value);
                m_check_err();
            }
        }

        /// <summary>
        /// A zero handle from the native call gives null. A nonzero handle becomes a GpsFix that
        /// owns the native object, so the caller should Dispose it to free it promptly. Timeout and
        /// FixType are passed to the native side unchanged. GetSatellites, GetMovement and
        /// GetQuality follow the same rule.
        /// </summary>
        public GpsFix GetGpsFix(int Timeout, Int16 FixType)
        {
            m_check_disposed();
            int r = NmeaParser_GetGpsFix(m_handle, Timeout, FixType);
            m_check_err();
            if (r != 0)
            {
                return new GpsFix(r);
            }
            return null;
        }

        public Satellites GetSatellites(int Timeout)
        {
            m_check_disposed();
            int r = NmeaParser_GetSatellites(m_handle, Timeout);
            m_check_err();
            if (r != 0)
            {
                return new Satellites(r);
            }
            return null;
        }

        public Movement GetMovement(int Timeout)
        {
            m_check_disposed();
            int r = NmeaParser_GetMovement(m_handle, Timeout);
            m_check_err();
            if (r != 0)
            {
                return new Movement(r);
            }
            return null;
        }

        public Quality GetQuality(int Timeout)
        {
            m_check_disposed();
            int r = NmeaParser_GetQuality(m_handle, Timeout);
            m_check_err();
            if (r != 0)
            {
                return new Quality(r);
            }
            return null;
        }

        /// <summary>
        /// Unlike the other Get methods it takes no timeout; a zero handle still gives null.
        /// </summary>
        public ComStatus GetComStatus()
        {
            m_check_disposed();
            int r = NmeaParser_GetComStatus(m_handle);
            m_check_err();
            if (r != 0)
            {
                return new ComStatus(r);
            }
            return null;
        }

        public void WriteData(string Data)
        {
            m_check_disposed();
            // The cast keeps the low 16 bits in the default unchecked context, so lengths above
            // 32767 wrap. A null Data throws NullReferenceException here, before any native call.
            // The string is marshalled as UTF-16 under the import's CharSet.
            Int16 len = (Int16) Data.Length;
            NmeaParser_WriteData(m_handle, Data, len);
            m_check_err();
        }

        /// <summary>
        /// Any message other than WM_GPSTOOLS_EV, and any WParam code not listed below, is ignored.
        /// The casts take the event code and the native handle straight from the message
        /// parameters.
        /// </summary>
        internal void OnMessage(Message msg)
        {
            int WP = (int)msg.WParam;
            int LP = (int)msg.LParam;

            if (msg.Msg == CBWin.WM_GPSTOOLS_EV)
            {
                switch (WP)
                {
                    // For each kind, a subscribed handler receives a new wrapper that owns the
                    // native object. With no subscriber the object is deleted at once through the
                    // class's internal Delete import, since no wrapper exists to free it later.
                    case EV_GENERIC:
                        if (this.Generic != null)
                        {
                            this.Generic(new NmeaSentence(LP));
                        } else {
                            NmeaSentence.NmeaSentence_Delete(LP);
                        }
                        break;
                    case EV_GPSFIX:
                        if (this.OnGpsFix != null)
                        {
                            this.OnGpsFix(new GpsFix(LP));
                        } else {
                            GpsFix.GpsFix_Delete(LP);
                        }
                        break;
                    case EV_SATELLITES:
                        if (this.OnSatellites != null)
                        {
                            this.OnSatellites(new GpsToolsNETcf.Satellites(LP));
                        } else {
                            Satellites.Satellites_Delete(LP);
                        }
                        break;
                    case EV_MOVEMENT:
                        if (this.OnMovement != null)
                        {
                            this.OnMovement(new GpsToolsNETcf.Movement(LP));
                        }
                        else
                        {
                            GpsToolsNETcf.Movement.Movement_Delete(LP);
                        }
                        break;
                    case EV_QUALITY:
                        if (this.OnQuality != null)
                        {
                            this.OnQuality(new GpsToolsNETcf.Quality(LP));
                        }
                        else
                        {
                            GpsToolsNETcf.Quality.Quality_Delete(LP);
                        }
                        break;
                    case EV_COMSTATUS:
                        if (this.OnComStatus != null)
                        {
                            this.OnComStatus(new GpsToolsNETcf.ComStatus(LP));
                        }
                        else
                        {
                            GpsToolsNETcf.ComStatus.ComStatus_Delete(LP);
                        }
                        break;
                }
            }
        }

        [DllImport("GpsLibCE")]
        private static extern int NmeaParser_New();
        [DllImport("GpsLibCE")]
        private static extern void NmeaParser_Delete(int handle);
        [DllImport("GpsLibCE")]
        private static extern int NmeaParser_GetErrHandle(int handle);
        [DllImport("GpsLibCE")]
        private static extern void NmeaParser_SetCallbackHWND(int handle, System.IntPtr hwnd);
        [DllImport("GpsLibCE")]
        private static extern void NmeaParser_Parse(int handle, string v);
        [DllImport("GpsLibCE")]
        private static extern void NmeaParser_SetPortEnabled(int handle, bool v);
        [DllImport("GpsLibCE")]
        private static extern void NmeaParser_SetBaudRate(int handle, int v);
        [DllImport("GpsLibCE")]
        private static extern void NmeaParser_SetComPort(int handle, Int16 v);
        [DllImport("GpsLibCE")]
        private static extern void NmeaParser_SetGpsDatum(int handle, Int16 v);
        [DllImport("GpsLibCE")]
        private static extern void NmeaParser_SetNoEvents(int handle, bool v);
        [DllImport("GpsLibCE")]
        private static extern int NmeaParser_GetGpsFix(int handle, int timeout, Int16 fixtype);
        [DllImport("GpsLibCE")]
        private static extern int NmeaParser_GetSatellites(int handle, int timeout);
        [DllImport("GpsLibCE")]
        private static extern int NmeaParser_GetMovement(int handle, int timeout);
        [DllImport("GpsLibCE")]
        private static extern int NmeaParser_GetQuality(int handle, int timeout);
        [DllImport("GpsLibCE")]
        private static extern int NmeaParser_GetComStatus(int handle);
        [DllImport("GpsLibCE", CharSet = CharSet.Unicode)]
        private static extern void NmeaParser_WriteData(int handle, string data, Int16 len);

        private void m_check_err()
        {
            m_error.m_check_err();
        }
    }
}
