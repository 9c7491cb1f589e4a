using System;
using System.Runtime.InteropServices;

namespace Talvodor.Pdf
{
	public enum PDFObjectType
	{
		Null,
		Boolean,
		Integer,
		Real,
		String,
		Name,
		Array,
		Dictionary,
		Stream
	}

	public enum PDFOrientation
	{
		Rotate0,
		Rotate90,
		Rotate180,
		Rotate270
	}

	public enum PDFCompression
	{
		Raw,
		Flate,
		LZW,
		RunLength,
		CCITTFax,
		JBIG2,
		DCT,
		JPX
	}

	/// <summary>
	/// A native byte buffer; size counts bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PDFByteArray
	{
		public IntPtr data;
		public long size;
	}

	/// <summary>
	/// A native float buffer; size counts floats.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PDFFloatArray
	{
		public IntPtr data;
		public long size;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct PDFRect
	{
		public float left;
		public float bottom;
		public float right;
		public float top;

		/// <summary>
		/// The empty rectangle, all zero.
		/// </summary>
		public static readonly PDFRect None = new PDFRect();
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct PDFVector
	{
		public float x;
		public float y;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct PDFTransformMatrix
	{
		public float a;
		public float b;
		public float c;
		public float d;
		public float e;
		public float f;
	}

	/// <summary>
	/// A date; tzOffset is in minutes east of UTC.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PDFDate
	{
		public int year;
		public int month;
		public int day;
		public int hour;
		public int minute;
		public int second;
		public int tzOffset;
	}
}
