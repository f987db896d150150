/*
 * Wraps a native position object from the GpsLibCE library, held as an integer handle. It exposes
 * the coordinates in several forms: radians, decimal degrees, degrees-minutes-seconds, formatted
 * text, and northing/easting with zone, plus altitude, datum and grid. Every public member first
 * rejects use after disposal, then makes one native call with m_handle, then runs m_check_err so
 * the Error wrapper built in the constructor can act on the native error state. Numbers travel
 * through ref parameters, and text comes back as pointers read with Marshal.PtrToStringUni.
 */
using System;
using System.Runtime.InteropServices;

namespace GpsToolsNETcf
{
	public class Position : IDisposable
	{
		#region Constructors and Destructors

		/// <summary>
		/// Wraps an existing native handle instead of creating one; this instance takes ownership,
		/// since Dispose and the finalizer both pass it to Position_Delete.
		/// </summary>
		public Position(int handle)
		{
			m_handle = handle;
			// The error handle is fetched immediately, so every later m_check_err consults the
			// error state tied to this same native position.
			m_error = new Error(Position_GetErrHandle(m_handle));
		}
		public Position()
		{
			// Allocates a fresh native position whose handle this instance owns.
			m_handle = Position_New();
			m_error = new Error(Position_GetErrHandle(m_handle));
		}
		/// <summary>
		/// Runs only when Dispose was never called, so the native object is still released; managed
		/// references are left alone on this path.
		/// </summary>
		~Position()
		{
			Dispose(false);
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			// The native object is already deleted, so finalization is skipped.
			GC.SuppressFinalize(this);
		}

		#endregion

		#region Protected Members

		/// <summary>
		/// disposing is true from Dispose and false from the finalizer; only the explicit path
		/// drops the managed Error reference. The m_disposed guard turns a second call into a
		/// no-op, so Position_Delete runs at most once per instance.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!m_disposed)
			{
				if (disposing)
				{
					m_error =  null;
				}
				Position_Delete(m_handle);
				// With the handle zeroed and m_disposed set, m_check_disposed blocks every member,
				// so no native call can receive a deleted handle.
				m_handle = 0;
			}
			m_disposed = true;
		}
		#endregion

		#region Private Members

		/// <summary>
		/// Called first in every public member, before any native call.
		/// </summary>
		private void m_check_disposed()
		{
			if (m_disposed == true)
				throw new ObjectDisposedException("Position");
		}
		#endregion

		private bool m_disposed = false;
		/// <summary>
		/// Passed as the first argument to every GpsLibCE call; 0 after disposal.
		/// </summary>
		private int m_handle = 0;
		/// <summary>
		/// Created from the native error handle in the constructor; set to null on explicit
		/// Dispose.
		/// </summary>
		private Error m_error;

		/// <summary>
		/// Native entry points: handles are plain ints, doubles go by reference so the native side
		/// receives an address, and returned text arrives as a pointer to UTF-16 characters. The
		/// Int16 frm arguments are passed through unchanged.
		/// </summary>
		[DllImport("GpsLibCE", EntryPoint="Position_New")]
		private static extern int Position_New();
		[DllImport("GpsLibCE", EntryPoint="Position_Delete")]
		private static extern void Position_Delete(int handle);
		[DllImport("GpsLibCE", EntryPoint="Position_GetErrHandle")]
		private static extern int Position_GetErrHandle(int handle);
		[DllImport("GpsLibCE", EntryPoint="Position_SetLatitudeRads")]
		private static extern void Position_SetLatitudeRads(int handle, ref double v);
		[DllImport("GpsLibCE", EntryPoint="Position_GetLatitudeRads")]
		private static extern void Position_GetLatitudeRads(int handle, ref double v);
		[DllImport("GpsLibCE", EntryPoint="Position_SetLongitudeRads")]
		private static extern void Position_SetLongitudeRads(int handle, ref double v);
		[DllImport("GpsLibCE", EntryPoint="Position_GetLongitudeRads")]
		private static extern void Position_GetLongitudeRads(int handle, ref double v);
		[DllImport("GpsLibCE", EntryPoint="Position_GetLatitudeDMS")]
		private static extern Int16 Position_GetLatitudeDMS(int handle, ref Int16 Degrees, ref Int16 Minutes, ref double Seconds, ref IntPtr Hemisphere);
		[DllImport("GpsLibCE", EntryPoint="Position_GetLongitudeDMS")]
		private static extern Int16 Position_GetLongitudeDMS(int handle, ref Int16 Degrees, ref Int16 Minutes, ref double Seconds, ref IntPtr Hemisphere);
		/// <summary>
		/// CharSet.Unicode marshals the hemisphere string as UTF-16, matching the Unicode reads
		/// used for returned text.
		/// </summary>
		[DllImport("GpsLibCE", EntryPoint="Position_SetLatitudeDMS", CharSet=CharSet.Unicode)]
		private static extern Int16 Position_SetLatitudeDMS(int handle, ref double Degrees, ref double Minutes, ref double Seconds, string Hemisphere);
		[DllImport("GpsLibCE", EntryPoint="Position_SetLongitudeDMS", CharSet=CharSet.Unicode)]
		private static extern Int16 Position_SetLongitudeDMS(int handle, ref double Degrees, ref double Minutes, ref double Seconds, string Hemisphere);
		[DllImport("GpsLibCE", EntryPoint="Position_GetLatitudeString")]
		private static extern Int16 Position_GetLatitudeString(int handle, ref IntPtr str, Int16 frm);
		[DllImport("GpsLibCE", EntryPoint="Position_GetLongitudeString", CharSet=CharSet.Unicode)]
		private static extern Int16 Position_GetLongitudeString(int handle, ref IntPtr str, Int16 frm);
		[DllImport("GpsLibCE", EntryPoint="Position_GetAltitude")]
		private static extern void Position_GetAltitude(int handle, Int16 frm, ref double v);
		[DllImport("GpsLibCE", EntryPoint="Position_SetAltitude")]
		private static extern void Position_SetAltitude(int handle, ref double Alt, Int16 frm);
		[DllImport("GpsLibCE", EntryPoint="Position_SetNorthing")]
		private static extern void Position_SetNorthing(int handle, ref double v);
		[DllImport("GpsLibCE", EntryPoint="Position_GetNorthing")]
		private static extern void Position_GetNorthing(int handle, ref double v);
		[DllImport("GpsLibCE", EntryPoint="Position_SetEasting")]
		private static extern void Position_SetEasting(int handle, ref double v);
		[DllImport("GpsLibCE", EntryPoint="Position_GetEasting")]
		private static extern void Position_GetEasting(int handle, ref double v);
		[DllImport("GpsLibCE", EntryPoint="Position_GetZone")]
		private static extern void Position_GetZone(int handle, ref IntPtr zone_str);
		[DllImport("GpsLibCE", EntryPoint="Position_SetZone")]
		private static extern void Position_SetZone(int handle, Int16 v);
		[DllImport("GpsLibCE", EntryPoint="Position_GetDatum")]
		private static extern Int16 Position_GetDatum(int handle);
		[DllImport("GpsLibCE", EntryPoint="Position_SetDatum")]
		private static extern void Position_SetDatum(int handle, Int16 v);
		[DllImport("GpsLibCE", EntryPoint="Position_GetGrid")]
		private static extern Int16 Position_GetGrid(int handle);
		[DllImport("GpsLibCE", EntryPoint="Position_SetGrid")]
		private static extern void Position_SetGrid(int handle, Int16 v);
		[DllImport("GpsLibCE", EntryPoint="Position_SetLatitudeDecDeg")]
		private static extern void Position_SetLatitudeDecDeg(int handle, ref double v);
		[DllImport("GpsLibCE", EntryPoint="Position_GetLatitudeDecDeg")]
		private static extern void Position_GetLatitudeDecDeg(int handle, ref double v);
		[DllImport("GpsLibCE", EntryPoint="Position_SetLongitudeDecDeg")]
		private static extern void Position_SetLongitudeDecDeg(int handle, ref double v);
		[DllImport("GpsLibCE", EntryPoint="Position_GetLongitudeDecDeg")]
		private static extern void Position_GetLongitudeDecDeg(int handle, ref double v);

		#region Public Members
		public int Handle
		{
			get
			{
				m_check_disposed();
				return m_handle;
			}
		}

		/// <summary>
		/// Reads all four latitude parts in one native call; the locals start at zero and are
		/// filled through ref. Failures are reported through m_check_err, not through the Int16 the
		/// native call returns.
		/// </summary>
		public void LatitudeDMS(out Int16 Degrees, out Int16 Minutes, out double Seconds, out string Hemisphere)
		{
			m_check_disposed();
			Int16 v1 = 0;
			Int16 v2 = 0;
			double v3 = 0;
			IntPtr v4 = new IntPtr(0);
			Position_GetLatitudeDMS(m_handle, ref v1, ref v2, ref v3, ref v4);
			m_check_err();
			Degrees = v1;
			Minutes = v2;
			Seconds = v3;
			// The hemisphere pointer is copied into a managed string only after the error check.
			Hemisphere = Marshal.PtrToStringUni(v4);
		}
		/// <summary>
		/// Same sequence as LatitudeDMS, applied to the longitude parts.
		/// </summary>
		public void LongitudeDMS(out Int16 Degrees, out Int16 Minutes, out double Seconds, out string Hemisphere)
		{
			m_check_disposed();
			Int16 v1 = 0;
			Int16 v2 = 0;
			double v3 = 0;
			IntPtr v4 = new IntPtr(0);
			Position_GetLongitudeDMS(m_handle, ref v1, ref v2, ref v3, ref v4);
			m_check_err();
			Degrees = v1;			
			Minutes = v2;
			Seconds = v3;
			Hemisphere = Marshal.PtrToStringUni(v4);
		}
		/// <summary>
		/// frm goes straight to the native side; unlike the DMS readers, the returned pointer is
		/// converted to a string before m_check_err runs.
		/// </summary>
		public string LatitudeString(Int16 frm)
		{
			m_check_disposed();
			IntPtr v1 = new IntPtr(0);
			Position_GetLatitudeString(m_handle, ref v1, frm);
			string v2 = Marshal.PtrToStringUni(v1);
			m_check_err();
			return v2;
		}
		public string LongitudeString(Int16 frm)
		{
			m_check_disposed();
			IntPtr v1 = new IntPtr(0);
			Position_GetLongitudeString(m_handle, ref v1, frm);
			string v2 = Marshal.PtrToStringUni(v1);
			m_check_err();
			return v2;
		}
		public double Altitude(Int16 frm)
		{
			m_check_disposed();
			double v = 0;
			Position_GetAltitude(m_handle, frm, ref v);
			m_check_err();
			return v;
		}
		/// <summary>
		/// Degrees and minutes are doubles here, although the readers return them as Int16. Each is
		/// passed by reference, but these are local copies of the arguments, so the caller's
		/// variables never change.
		/// </summary>
		public void SetLatitudeDMS(double Degrees, double Minutes, double Seconds, string Hemisphere)
		{
			m_check_disposed();
			Position_SetLatitudeDMS(m_handle, ref Degrees, ref Minutes, ref Seconds, Hemisphere);
			m_check_err();
		}
		public void SetLongitudeDMS(double Degrees, double Minutes, double Seconds, string Hemisphere)
		{
			m_check_disposed();
			Position_SetLongitudeDMS(m_handle, ref Degrees, ref Minutes, ref Seconds, Hemisphere);
			m_check_err();
		}
		/// <summary>
		/// The argument order is the reverse of the getter's: the value comes first, then frm.
		/// </summary>
		public void SetAltitude(double Alt, Int16 frm)
		{
			m_check_disposed();
			Position_SetAltitude(m_handle, ref Alt, frm);
			m_check_err();
		}
		/// <summary>
		/// Each coordinate property pairs a native setter and getter on the same handle; the setter
		/// passes the implicit value parameter by reference.
		/// </summary>
		public double LatitudeRads
		{
			set
			{
				m_check_disposed();
				Position_SetLatitudeRads(m_handle, ref value);
				m_check_err();
			}			
			get
			{
				m_check_disposed();
				double v = 0;
				Position_GetLatitudeRads(m_handle, ref v);
				m_check_err();
				return v;
			}
		}
		public double LongitudeRads
		{
			set
			{
				m_check_disposed();
				Position_SetLongitudeRads(m_handle, ref value);
				m_check_err();
			}			
			get
			{
				m_check_disposed();
				double v = 0;
				Position_GetLongitudeRads(m_handle, ref v);
				m_check_err();
				return v;
			}
		}
		public double Northing
		{
			set
			{
				m_check_disposed();
				Position_SetNorthing(m_handle, ref value);
				m_check_err();
			}			
			get
			{
				m_check_disposed();
				double v = 0;
				Position_GetNorthing(m_handle, ref v);
				m_check_err();
				return v;
			}
		}
		public double Easting
		{
			set
			{
				m_check_disposed();
				Position_SetEasting(m_handle, ref value);
				m_check_err();
			}			
			get
			{
				m_check_disposed();
				double v = 0;
				Position_GetEasting(m_handle, ref v);
				m_check_err();
				return v;
			}
		}
		public string Zone
		{
			set
			{
				m_check_disposed();
				// Convert.ToInt16 parses the text before any native call: "33" becomes 33,
				// non-numeric text throws FormatException, and anything outside -32768..32767
				// throws OverflowException.
				Int16 v = Convert.ToInt16(value);
				Position_SetZone(m_handle, v);
				m_check_err();
			}			
			get
			{
				m_check_disposed();
				IntPtr v = new IntPtr(0);
				Position_GetZone(m_handle, ref v);
				// The string is copied before the error check, as in LatitudeString.
				string sv = Marshal.PtrToStringUni(v);
				m_check_err();
				return sv;
			}
		}
		/// <summary>
		/// Datum and Grid are raw Int16 codes passed through unchanged, with no range check on this
		/// side.
		/// </summary>
		public Int16 Datum
		{
			set
			{
				m_check_disposed();
				Position_SetDatum(m_handle, value);
				m_check_err();
			}			
			get
			{
				m_check_disposed();
				Int16 v = Position_GetDatum(m_handle);
				m_check_err();
				return v;
			}
		}
		public Int16 Grid
		{
			set
			{
				m_check_disposed();
				Position_SetGrid(m_handle, value);
				m_check_err();
			}			
			get
			{
				m_check_disposed();
				Int16 v = Position_GetGrid(m_handle);
				m_check_err();
				return v;
			}
		}
		/// <summary>
		/// This is the decimal-degree view of the latitude on the same native handle that the
		/// radian and DMS members read and write.
		/// </summary>
		public double Latitude
		{
			set
			{
				m_check_disposed();
				Position_SetLatitudeDecDeg(m_handle, ref value);
				m_check_err();
			}			
			get
			{
				m_check_disposed();
				double v = 0;
				Position_GetLatitudeDecDeg(m_handle, ref v);
				m_check_err();
				return v;
			}
		}
		public double Longitude
		{
			set
			{
				m_check_disposed();
				Position_SetLongitudeDecDeg(m_handle, ref value);
				m_check_err();
			}			
			get
			{
				m_check_disposed();
				double v = 0;
				Position_GetLongitudeDecDeg(m_handle, ref v);
				m_check_err();
				return v;
			}
		}

		#endregion

		#region MISC 

		/// <summary>
		/// Delegates to the Error wrapper created in the constructor; it follows every native call
		/// in this class.
		/// </summary>
		private void m_check_err()
		{
			m_error.m_check_err();
		}
		#endregion

	}
}
