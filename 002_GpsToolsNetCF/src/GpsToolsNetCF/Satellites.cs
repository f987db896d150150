/*
 * Wraps a native satellite list from GpsLibCE. Count reports its size, and Item looks up one entry
 * by index and wraps the returned native handle in a new Satellite. Like the other wrappers, it
 * owns its handle, checks for disposal before each native call and runs the Error check
 * afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace GpsToolsNETcf
{
	public class Satellites : IDisposable
	{
		#region Constructors and Destructors

		internal Satellites(int handle)
		{
			m_handle = handle;
			m_error = new Error(Satellites_GetErrHandle(m_handle));
		}
		~Satellites()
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

		protected virtual void Dispose(bool disposing)
		{
			if (!m_disposed)
			{
				if (disposing)
				{
					m_error =  null;
				}
				Satellites_Delete(m_handle);
				m_handle = 0;
			}
			m_disposed = true;
		}
		#endregion

		#region Private Members
		private void m_check_disposed()
		{
			if (m_disposed == true)
				throw new ObjectDisposedException("Satellites");
		}
		#endregion

		private bool m_disposed = false;
		private int m_handle = 0;
		private Error m_error;
 
		[DllImport("GpsLibCE", EntryPoint="Satellites_Delete")]
		internal static extern void Satellites_Delete(int handle);
		[DllImport("GpsLibCE", EntryPoint="Satellites_GetErrHandle")]
		private static extern int Satellites_GetErrHandle(int handle);
		[DllImport("GpsLibCE", EntryPoint="Satellites_Item")]
		private static extern int Satellites_Item(int handle, Int16 inx);
		[DllImport("GpsLibCE", EntryPoint="Satellites_GetCount")]
		private static extern Int16 Satellites_GetCount(int handle);

		#region Public Members
		/// <summary>
		/// The index goes to the native lookup unchanged, with no range check on this side. Each
		/// call that gets a non-zero handle builds a new Satellite that deletes that handle on
		/// disposal, so the caller should dispose each returned object.
		/// </summary>
		public Satellite Item(Int16 Index)
		{
			m_check_disposed();
			int v = Satellites_Item(m_handle, Index);
			m_check_err();
			// The error check runs before the zero test, so a native error is reported before a
			// zero handle becomes a null return.
			if (v == 0)
				return null;

			return new Satellite(v);
		}

		public Int16 Count
		{
			get
			{
				m_check_disposed();
				Int16 v = Satellites_GetCount(m_handle);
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
