/*
 * Wraps one native satellite record from GpsLibCE, exposing its ID, signal-to-noise ratio,
 * elevation and azimuth as Int16 values that the native getters return directly. Satellites.Item
 * creates instances from a handle that the new object then owns. Each getter follows the same
 * order: reject use after disposal, call the native function with m_handle, then run the error
 * check before returning the value.
 */
using System;
using System.Runtime.InteropServices;

namespace GpsToolsNETcf
{
	public class Satellite : IDisposable
	{
		#region Constructors and Destructors

		/// <summary>
		/// Satellites.Item calls this only with a non-zero handle.
		/// </summary>
		internal Satellite(int handle)
		{
			m_handle = handle;
			m_error = new Error(Satellite_GetErrHandle(m_handle));
		}
		~Satellite()
		{
			Dispose(false);
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		#region Protected Members
		/// <summary>
		/// Deletes only this satellite's native object; the Satellites list that produced it keeps
		/// its own handle and its own Dispose.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!m_disposed)
			{
				if (disposing)
				{
					m_error =  null;
				}
				Satellite_Delete(m_handle);
				m_handle = 0;
			}
			m_disposed = true;
		}
		#endregion

		#region Private Members

		private void m_check_disposed()
		{
			if (m_disposed == true)
				throw new ObjectDisposedException("Satellite");
		}
		#endregion

		private bool m_disposed = false;
		private int m_handle = 0;
		private Error m_error;

		[DllImport("GpsLibCE", EntryPoint="Satellite_Delete")]
		private static extern void Satellite_Delete(int handle);
		[DllImport("GpsLibCE", EntryPoint="Satellite_GetErrHandle")]
		private static extern int Satellite_GetErrHandle(int handle);
		[DllImport("GpsLibCE", EntryPoint="Satellite_GetID")]
		private static extern Int16 Satellite_GetID(int handle);
		[DllImport("GpsLibCE", EntryPoint="Satellite_GetSNR")]
		private static extern Int16 Satellite_GetSNR(int handle);
		[DllImport("GpsLibCE", EntryPoint="Satellite_GetElevation")]
		private static extern Int16 Satellite_GetElevation(int handle);
		[DllImport("GpsLibCE", EntryPoint="Satellite_GetAzimuth")]
		private static extern Int16 Satellite_GetAzimuth(int handle);

		#region Public Members

		public Int16 ID
		{
			get
			{
				m_check_disposed();
				// The native getter returns the value itself, so no ref slot is needed here,
				// unlike the double reads in Position and Quality.
				Int16 v = Satellite_GetID(m_handle);
				m_check_err();
				return v;
			}
		}
		public Int16 SNR
		{
			get
			{
				m_check_disposed();
				Int16 v = Satellite_GetSNR(m_handle);
				m_check_err();
				return v;
			}
		}
		public Int16 Elevation
		{
			get
			{
				m_check_disposed();
				Int16 v = Satellite_GetElevation(m_handle);
				m_check_err();
				return v;
			}
		}
		public Int16 Azimuth
		{
			get
			{
				m_check_disposed();
				Int16 v = Satellite_GetAzimuth(m_handle);
				m_check_err();
				return v;
			}
		}
		#endregion

		#region MISC 

		private void m_check_err()
		{
			m_error.m_check_err();
		}

		#endregion


	}
}
