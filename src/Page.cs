/*
 * Wraps a native page object from the PDFParser library and exposes its page boxes, rotation,
 * colour data, content, owning document and annotations as managed members. The constructor
 * duplicates the caller's handle, so this instance owns its own native reference, released once
 * through Dispose or the finalizer. Each box property passes a fresh PDFRect by reference for the
 * native call to fill. Object-valued getters and the annotation methods return null when the
 * native side gives a zero pointer, and otherwise wrap the pointer in a new managed object.
 * GetNextAnnotation receives only the page handle, so the annotation walk relies on state kept
 * behind that handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Talvodor.PdfExtract
{
	public class Page : IDisposable
	{
		/// <summary>
		/// Owned native reference; reset to zero once released, which marks the page as disposed.
		/// </summary>
		internal IntPtr handle;

		#region DLL imports

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaPageDupObject(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern void ExpaPageFreeObject(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern int ExpaPageGetArtBox2(IntPtr handle, ref Pdf.PDFRect ArtBox);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern int ExpaPageGetBleedBox2(IntPtr handle, ref Pdf.PDFRect BleedBox);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaPageGetContent(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern int ExpaPageGetCropBox2(IntPtr handle, ref Pdf.PDFRect CropBox);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaPageGetDeviceColorantW(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern bool ExpaPageGetHasColor(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaPageGetDocument(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern int ExpaPageGetMediaBox2(IntPtr handle, ref Pdf.PDFRect MediaBox);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern int ExpaPageGetRotate(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern int ExpaPageGetTrimBox2(IntPtr handle, ref Pdf.PDFRect TrimBox);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaPageGetFirstAnnotation(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaPageGetNextAnnotation(IntPtr handle);
		#endregion

		internal Page(IntPtr paramHandle)
		{
			// The passed handle is duplicated rather than stored, so the caller's handle and this
			// one can be freed independently.
			handle = ExpaPageDupObject(paramHandle);
		}

		~Page ()
		{
			internalDispose();
		}

		public void Dispose()
		{
			internalDispose();
			// The native reference is already released, so the finalizer would have nothing left
			// to do.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Shared by Dispose and the finalizer; zeroing the handle afterwards makes any later call
		/// skip the free, so the reference is released only once.
		/// </summary>
		private void internalDispose()
		{
			if(handle != System.IntPtr.Zero)
			{
				ExpaPageFreeObject(handle);
			} // if(handle != IntPtr.Zero)
			handle = System.IntPtr.Zero;
		}

		#region Properties

		public Pdf.PDFRect ArtBox
		{
			get
			{
				Pdf.PDFRect retVal = new Pdf.PDFRect();
				// The int the native call returns is not checked; the caller gets whatever retVal
				// holds after the call.
				ExpaPageGetArtBox2(handle, ref retVal);
				return retVal;
			}
		}

		public Pdf.PDFRect BleedBox
		{
			get
			{
				Pdf.PDFRect retVal = new Pdf.PDFRect();
				ExpaPageGetBleedBox2(handle, ref retVal);
				return retVal;
			}
		}

		public Content Content
		{
			get
			{
				IntPtr returnObj = ExpaPageGetContent(handle);
				if(returnObj == IntPtr.Zero)
				{
					return null;
				} 

				return new Content(returnObj);
			}
		}

		public Pdf.PDFRect CropBox
		{
			get
			{
				Pdf.PDFRect retVal = new Pdf.PDFRect();
				ExpaPageGetCropBox2(handle, ref retVal);
				return retVal;
			}
		}

		public string DeviceColorant
		{
			get
			{
				// Wide-character export, matching the UTF-16 read below.
				IntPtr retObj = ExpaPageGetDeviceColorantW(handle);
				if(retObj == IntPtr.Zero)
				{
					return null;
				}
				// Copies the UTF-16 text up to its null terminator into a managed string.
				return Marshal.PtrToStringUni(retObj);
			}
		}

		public bool HasColor
		{
			get
			{
				// With default marshalling, the bool return is read as a 4-byte Win32 BOOL, where
				// any nonzero value is true.
				return ExpaPageGetHasColor(handle);
			}
		}

		public Document Document
		{
			get
			{
				IntPtr returnObj = ExpaPageGetDocument(handle);
				if(returnObj == IntPtr.Zero)
				{
					return null;
				} 

				return new Document(returnObj);
			}
		}

		public Pdf.PDFRect MediaBox
		{
			get
			{
				Pdf.PDFRect retVal = new Pdf.PDFRect();
				ExpaPageGetMediaBox2(handle, ref retVal);
				return retVal;
			}
		}

		public short Rotate
		{
			get
			{
				// Narrows the native int to short; a rotation such as 90 or 270 fits unchanged.
				return (short)ExpaPageGetRotate(handle);
			}
		}

		public Pdf.PDFRect TrimBox
		{
			get
			{
				Pdf.PDFRect retVal = new Pdf.PDFRect();
				ExpaPageGetTrimBox2(handle, ref retVal);
				return retVal;
			}
		}

		#endregion

		#region Methods

		public Annotation GetFirstAnnotation()
		{
			IntPtr returnObj = ExpaPageGetFirstAnnotation(handle);
			if(returnObj == IntPtr.Zero)
			{
				return null;
			} 

			return new Annotation(returnObj);
		}

		public Annotation GetNextAnnotation()
		{
			// A zero pointer ends the walk, so callers loop until this returns null.
			IntPtr returnObj = ExpaPageGetNextAnnotation(handle);
			if(returnObj == IntPtr.Zero)
			{
				return null;
			} 

			return new Annotation(returnObj);
		}

		#endregion
	}
}
