/*
 * Wraps a native document. The public constructor creates an empty document object in the library,
 * and Open then loads a file into it; pages, the outline, embedded files and the DPartRoot are
 * read through it afterwards. Each getter that returns an object gives null when the library
 * returns a zero pointer, and otherwise wraps the pointer in a new object. The outline and the
 * embedded files are walked with First and Next pairs whose position the library holds, since the
 * Next calls take no index. The document frees its own handle once, in Dispose or in the
 * finalizer.
 */
using System;
using System.Runtime.InteropServices;

namespace Talvodor.PdfExtract
{
	public class Document : IDisposable
	{
		internal IntPtr handle;

		#region DLL imports

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaDocumentCreateObject();

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaDocumentDupObject(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern void ExpaDocumentFreeObject(IntPtr handle);

		/// <summary>
		/// CharSet.Unicode passes fileName and password as UTF-16 strings, and the bool result is
		/// marshalled as a four-byte BOOL, so any nonzero value reads as true.
		/// </summary>
		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern bool ExpaDocumentOpenW(IntPtr handle, string fileName, string password);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern int ExpaDocumentGetPageCount(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaDocumentGetPage(IntPtr handle, int pageNo);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaDocumentGetFirstOutlineItem(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaDocumentGetNextOutlineItem(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaDocumentGetFirstEmbeddedFile(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaDocumentGetNextEmbeddedFile(IntPtr handle);

		[DllImport("PDFParser", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr ExpaDocumentGetDPartRoot(IntPtr handle);
		#endregion

		public Document()
		{
			// The library object exists before any file is opened; Open fills it in later.
			handle = ExpaDocumentCreateObject();
		}

		internal Document(IntPtr paramHandle)
		{
			// As in Page, the caller keeps its own handle and this document frees only the copy.
			handle = ExpaDocumentDupObject(paramHandle);
		}

		~Document ()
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
				ExpaDocumentFreeObject(handle);
			} // if(handle != IntPtr.Zero)
			// Zeroing makes a second Dispose, or a later finalizer run, skip the free.
			handle = System.IntPtr.Zero;
		}

		#region Properties

		public int PageCount
		{
			get
			{
				// Asked of the library on every read, so a loop bound on it calls the library once
				// per pass.
				return ExpaDocumentGetPageCount(handle);
			}
		}

		/// <summary>
		/// Null when the document has no DPartRoot.
		/// </summary>
		public DPartRoot DPartRoot
		{
			get
			{
				IntPtr returnObj = ExpaDocumentGetDPartRoot(handle);
				if(returnObj == IntPtr.Zero)
				{
					return null;
				} 

				// A zero pointer means there is none, so callers must check the result for null.
				return new DPartRoot(returnObj);
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// False for a missing file, a file that is not a PDF or a wrong password.
		/// </summary>
		public bool Open(string fileName, string password)
		{
			return ExpaDocumentOpenW(handle, fileName, password);
		}

		/// <summary>
		/// pageNo is 1-based; null outside 1 to PageCount.
		/// </summary>
		public Page GetPage(int pageNo)
		{
			// The range check is the library's; the zero pointer it returns for a bad number
			// becomes null here.
			IntPtr returnObj = ExpaDocumentGetPage(handle, pageNo);
			if(returnObj == IntPtr.Zero)
			{
				return null;
			} 

			return new Page(returnObj);
		}

		/// <summary>
		/// Starts the depth-first walk of the outline continued by GetNextOutlineItem.
		/// </summary>
		public OutlineItem GetFirstOutlineItem()
		{
			IntPtr returnObj = ExpaDocumentGetFirstOutlineItem(handle);
			if(returnObj == IntPtr.Zero)
			{
				return null;
			} 

			return new OutlineItem(returnObj);
		}

		public OutlineItem GetNextOutlineItem()
		{
			// Continues the walk begun by GetFirstOutlineItem and gives null when it ends, so
			// callers loop as Program does with annotations: first, then next until null.
			IntPtr returnObj = ExpaDocumentGetNextOutlineItem(handle);
			if(returnObj == IntPtr.Zero)
			{
				return null;
			} 

			return new OutlineItem(returnObj);
		}

		/// <summary>
		/// Starts the walk of the catalog's EmbeddedFiles continued by GetNextEmbeddedFile.
		/// </summary>
		public EmbeddedFile GetFirstEmbeddedFile()
		{
			IntPtr returnObj = ExpaDocumentGetFirstEmbeddedFile(handle);
			if(returnObj == IntPtr.Zero)
			{
				return null;
			} 

			return new EmbeddedFile(returnObj);
		}

		public EmbeddedFile GetNextEmbeddedFile()
		{
			// Continues the walk begun by GetFirstEmbeddedFile; null marks its end.
			IntPtr returnObj = ExpaDocumentGetNextEmbeddedFile(handle);
			if(returnObj == IntPtr.Zero)
			{
				return null;
			} 

			return new EmbeddedFile(returnObj);
		}

		#endregion
	}
}
