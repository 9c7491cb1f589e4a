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
			handle = System.IntPtr.Zero;
		}

		#region Properties

		public int PageCount
		{
			get
			{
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
				IntPtr swigPtr = ExpaDocumentGetDPartRoot(handle);
				if(swigPtr == IntPtr.Zero)
				{
					return null;
				} 

				return new DPartRoot(swigPtr);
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
			IntPtr swigPtr = ExpaDocumentGetPage(handle, pageNo);
			if(swigPtr == IntPtr.Zero)
			{
				return null;
			} 

			return new Page(swigPtr);
		}

		/// <summary>
		/// Starts the depth-first walk of the outline continued by GetNextOutlineItem.
		/// </summary>
		public OutlineItem GetFirstOutlineItem()
		{
			IntPtr swigPtr = ExpaDocumentGetFirstOutlineItem(handle);
			if(swigPtr == IntPtr.Zero)
			{
				return null;
			} 

			return new OutlineItem(swigPtr);
		}

		public OutlineItem GetNextOutlineItem()
		{
			IntPtr swigPtr = ExpaDocumentGetNextOutlineItem(handle);
			if(swigPtr == IntPtr.Zero)
			{
				return null;
			} 

			return new OutlineItem(swigPtr);
		}

		/// <summary>
		/// Starts the walk of the catalog's EmbeddedFiles continued by GetNextEmbeddedFile.
		/// </summary>
		public EmbeddedFile GetFirstEmbeddedFile()
		{
			IntPtr swigPtr = ExpaDocumentGetFirstEmbeddedFile(handle);
			if(swigPtr == IntPtr.Zero)
			{
				return null;
			} 

			return new EmbeddedFile(swigPtr);
		}

		public EmbeddedFile GetNextEmbeddedFile()
		{
			IntPtr swigPtr = ExpaDocumentGetNextEmbeddedFile(handle);
			if(swigPtr == IntPtr.Zero)
			{
				return null;
			} 

			return new EmbeddedFile(swigPtr);
		}

		#endregion
	}
}
