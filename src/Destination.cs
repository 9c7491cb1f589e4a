/*
 * Wraps a native destination handle. The constructor duplicates the handle it receives, so this
 * wrapper owns and frees only its copy, once, in Dispose or in the finalizer. PageNo reads the
 * page number through the library each time it is read.
 */
using System;
using System.Runtime.InteropServices;

namespace Talvodor.PdfExtract
{
	public class Destination : IDisposable
	{
		internal IntPtr handle;

		#region DLL imports

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaDestinationDupObject(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern void ExpaDestinationFreeObject(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern int ExpaDestinationGetPageNo(IntPtr handle);
		#endregion

		internal Destination(IntPtr paramHandle)
		{
			handle = ExpaDestinationDupObject(paramHandle);
		}

		~Destination ()
		{
			internalDispose();
		}

		public void Dispose()
		{
			internalDispose();
			GC.SuppressFinalize(this);
		}

		private void internalDispose()
		{
			if(handle != System.IntPtr.Zero)
			{
				ExpaDestinationFreeObject(handle);
			} // if(handle != IntPtr.Zero)
			handle = System.IntPtr.Zero;
		}

		#region Properties

		/// <summary>
		/// The 1-based page the destination points at; 0 when it names none.
		/// </summary>
		public int PageNo
		{
			get
			{
				// Not cached: every read calls the library with the current handle, which is zero
				// after Dispose.
				return ExpaDestinationGetPageNo(handle);
			}
		}

		#endregion
	}
}
