using System.Runtime.InteropServices;

namespace Talvodor.PdfExtract
{
	/// <summary>
	/// A range of 1-based page numbers; None (0, 0) when there is none.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PDFPageRange
	{
		public int first;
		public int last;

		public static readonly PDFPageRange None = new PDFPageRange();
	}
}
