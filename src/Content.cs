/*
 * Wraps a page's native content handle and hands out its text runs and images one at a time. The
 * constructor takes its own duplicate of the handle it is given, so this wrapper frees only that
 * copy, once, in Dispose or in the finalizer. GetNextText and GetNextImage take no index, so the
 * position of the walk is kept by the library, and each returned item is wrapped in a new object
 * of its own.
 */
using System;
using System.Runtime.InteropServices;

namespace Talvodor.PdfExtract
{
	public class Content : IDisposable
	{
		/// <summary>
		/// Zero once disposed; GetNextText and GetNextImage pass it to the library as it stands.
		/// </summary>
		internal IntPtr handle;

		#region DLL imports

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaContentDupObject(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern void ExpaContentFreeObject(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaContentGetNextText(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaContentGetNextImage(IntPtr handle);
		#endregion

		internal Content(IntPtr paramHandle)
		{
			handle = ExpaContentDupObject(paramHandle);
		}

		~Content ()
		{
			// Runs only when Dispose was never called, since Dispose suppresses finalization.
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
				ExpaContentFreeObject(handle);
			} // if(handle != IntPtr.Zero)
			// Zeroing makes a second Dispose, or a later finalizer run, skip the free.
			handle = System.IntPtr.Zero;
		}

		#region Methods

		/// <summary>
		/// The next text run in content order; null at the end.
		/// </summary>
		public Text GetNextText()
		{
			IntPtr returnObj = ExpaContentGetNextText(handle);
			if(returnObj == IntPtr.Zero)
			{
				return null;
			} 

			return new Text(returnObj);
		}

		/// <summary>
		/// The next image in content order; null at the end.
		/// </summary>
		public Image GetNextImage()
		{
			IntPtr returnObj = ExpaContentGetNextImage(handle);
			if(returnObj == IntPtr.Zero)
			{
				return null;
			} 

			return new Image(returnObj);
		}

		#endregion
	}
}
