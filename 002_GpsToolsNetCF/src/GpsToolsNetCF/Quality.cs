/*
 * Gives a read-only view of a native fix-quality object from GpsLibCE, reporting horizontal,
 * vertical and position dilution of precision as doubles. Only code inside the assembly can create
 * it, from an existing handle that this wrapper then owns and deletes on Dispose or finalization.
 * Each getter checks for disposal, reads through a ref double, then runs the Error wrapper's
 * check.
 */
using System;
using System.Runtime.InteropServices;

namespace GpsToolsNETcf
{
	public class Quality : IDisposable
	{
		#region Constructors and Destructors

		/// <summary>
		/// Internal: the handle comes from elsewhere in this assembly, and deleting it becomes this
		/// wrapper's job.
		/// </summary>
		internal Quality(int handle)
		{
			m_handle = handle;
			m_error = new Error(Quality_GetErrHandle(m_handle));
		}
		~Quality()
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
		/// Uses the same once-only teardown as Position: the native delete happens on either path,
		/// and the managed Error reference is dropped only when disposing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!m_disposed)
			{
				if (disposing)
				{
					m_error =  null;
				}
				Quality_Delete(m_handle);
				m_handle = 0;
			}
			m_disposed = true;
		}
		#endregion

		#region Private Members
		private void m_check_disposed()
		{
			if (m_disposed == true)
				throw new ObjectDisposedException("Quality");
		}
		#endregion

		private bool m_disposed = false;
		private int m_handle = 0;
		private Error m_error;
		
		/// <summary>
		/// Being internal, this lets other classes in the assembly release a quality handle
		/// directly.
		/// </summary>
		[DllImport("GpsLibCE", EntryPoint="Quality_Delete")]
		internal static extern void Quality_Delete(int handle);
		[DllImport("GpsLibCE", EntryPoint="Quality_GetErrHandle")]
		private static extern int Quality_GetErrHandle(int handle);
		[DllImport("GpsLibCE", EntryPoint="Quality_GetHDOP")]
		private static extern void Quality_GetHDOP(int handle, ref double v);
		[DllImport("GpsLibCE", EntryPoint="Quality_GetVDOP")]
		private static extern void Quality_GetVDOP(int handle, ref double v);
		[DllImport("GpsLibCE", EntryPoint="Quality_GetPDOP")]
		private static extern void Quality_GetPDOP(int handle, ref double v);

		#region Public Members

		public double HDOP
		{
			get
			{
				m_check_disposed();
				// Starts at 0 and is overwritten by the native call through the ref argument.
				double v = 0;
				Quality_GetHDOP(m_handle, ref v);
				m_check_err();
				return v;
			}
		}
		public double VDOP
		{
			get
			{
				m_check_disposed();
				double v = 0;
				Quality_GetVDOP(m_handle, ref v);
				m_check_err();
				return v;
			}
		}
		public double PDOP
		{
			get
			{
				m_check_disposed();
				double v = 0;
				Quality_GetPDOP(m_handle, ref v);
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
