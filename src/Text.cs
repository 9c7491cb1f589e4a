using System;
using System.Runtime.InteropServices;
using Talvodor.Pdf;

namespace Talvodor.PdfExtract
{
	/// <summary>
	/// Wraps a native text handle. Like Image, each instance duplicates the handle it is given and
	/// frees its own copy exactly once.
	/// </summary>
	public class Text : IDisposable
	{
		/// <summary>
		/// Owned duplicated handle, set to IntPtr.Zero after disposal. Members do not check it
		/// before native calls.
		/// </summary>
		internal IntPtr handle;
		/// <summary>
		/// PDFExpaTextDupObject
		/// </summary>
		/// <param name="handle">Handle of object to duplicate</param>
		/// <returns>Handle of duplicated object</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaTextDupObject")]
		static extern IntPtr ExpaTextDupObject(IntPtr handle);

		/// <summary>
		/// PDFExpaTextFreeObject
		/// </summary>
		/// <param name="handle">Handle of text object</param>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaTextFreeObject")]
		static extern void ExpaTextFreeObject(IntPtr handle);

		/// <summary>
		/// PDFExpaTextGetBoundingBox
		/// </summary>
		/// <param name="handle">Text handle</param>
		/// <returns>Text bounding box</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaTextGetBoundingBox")]
		static extern IntPtr ExpaTextGetBoundingBox(IntPtr handle);

		/// <summary>
		/// PDFExpaTextGetQuadPoints
		/// </summary>
		/// <param name="handle">Text handle</param>
		/// <returns>Text quadpoints. Note, this funciton is deprecated</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaTextGetQuadPoints")]
		static extern IntPtr ExpaTextGetQuadPoints(IntPtr handle);

		/// <summary>
		/// PDFExpaTextGetFontSize
		/// </summary>
		/// <param name="handle">Text handle</param>
		/// <returns>Text font size in text space</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaTextGetFontSize")]
		static extern float ExpaTextGetFontSize(IntPtr handle);

		/// <summary>
		/// PDFExpaTextGetStringLength
		/// </summary>
		/// <param name="handle">Text handle</param>
		/// <returns>Text length</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaTextGetStringLength")]
		static extern Int32 ExpaTextGetStringLength(IntPtr handle);

		/// <summary>
		/// PDFExpaTextGetRotation
		/// </summary>
		/// <param name="handle">Text handle</param>
		/// <returns>Text rotation angle in radians</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaTextGetRotation")]
		static extern float ExpaTextGetRotation(IntPtr handle);

		/// <summary>
		/// PDFExpaTextGetUnicodeString
		/// </summary>
		/// <param name="handle">Text handle</param>
		/// <returns>Unicode or UTF-16 representation of extracted text</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaTextGetUnicodeString")]
		static extern IntPtr ExpaTextGetUnicodeString(IntPtr handle);

		/// <summary>
		/// PDFExpaTextGetRawString
		/// </summary>
		/// <param name="handle">Text handle</param>
		/// <returns>Raw text string</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaTextGetRawString")]
		static extern IntPtr ExpaTextGetRawString(IntPtr handle);

		/// <summary>
		/// PDFExpaTextGetWidth
		/// </summary>
		/// <param name="handle">Text handle</param>
		/// <returns>Total text width</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaTextGetWidth")]
		static extern float ExpaTextGetWidth(IntPtr handle);

		/// <summary>
		/// PDFExpaTextGetPosition
		/// </summary>
		/// <param name="handle">Text handle</param>
		/// <returns>Positions of each text output</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaTextGetPosition")]
		static extern IntPtr ExpaTextGetPosition(IntPtr handle);

		/// <summary>
		/// Instantiate Text providing the Text creates the text handle.
		/// </summary>
		/// <param name="paramHandle">Handle to text.</param>
		internal Text(IntPtr paramHandle)
		{
			// The caller keeps ownership of paramHandle, and this object frees only the duplicate.
			handle = ExpaTextDupObject(paramHandle);
		}

		/// <summary>
		/// Finalize text
		/// </summary>
		~Text()
		{
			//Free text
			internalDispose();
		}
		/// <summary>
		/// Dispose text
		/// </summary>
		public void Dispose()
		{
			//Free text
			internalDispose();
			//Suppress GC of disposed object
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Zeroing after the free keeps Dispose and the finalizer from freeing the handle twice.
		/// </summary>
		private void internalDispose()
		{
			//if handle is set
			if (handle != IntPtr.Zero)
			{
				//free text
				ExpaTextFreeObject(handle);
			}
			//Set handle to null
			handle = IntPtr.Zero;

		}

		/// <summary>
		/// Boundingbox of complete text.
		/// </summary>
		public PDFRect BoundingBox
		{
			get
			{
				IntPtr bboxPtr = ExpaTextGetBoundingBox(handle);
				if (bboxPtr != IntPtr.Zero)
				{
					return (PDFRect)Marshal.PtrToStructure(bboxPtr, typeof(PDFRect));
				}
				// A missing box is returned as PDFRect.None rather than null, because PDFRect is
				// returned by value.
				return PDFRect.None;
			}
		}

		/// <summary>
		/// Collection of quadpoints describing the text (4 points). This function is now deprecated. Please use text boundingbox.
		/// </summary>
		public PDFVector[] QuadPoints
		{
			get
			{
				IntPtr quadPtr = ExpaTextGetQuadPoints(handle);
				if (quadPtr == IntPtr.Zero)
				{
					return null;
				}
				//Create quadpoint array
				PDFVector[] quadArray = new PDFVector[4];
				//Get quadpoints
				for (int i = 0; i < 4; i++)
				{
					quadArray[i] = (PDFVector)Marshal.PtrToStructure(quadPtr, typeof(PDFVector));
					quadPtr = new IntPtr(quadPtr.ToInt64() + Marshal.SizeOf(typeof(PDFVector)));
				}
				//Return array
				return quadArray;
			}
		}

		/// <summary>
		/// Fontsize of text in text space
		/// </summary>
		public float FontSize
		{
			get
			{
				return ExpaTextGetFontSize(handle);
			}
		}

		/// <summary>
		/// Length of text string
		/// </summary>
		public Int16 StringLength
		{
			get
			{
				// The native length is an Int32, and the cast keeps only the low 16 bits.
				return (Int16)ExpaTextGetStringLength(handle);
			}
		}

		/// <summary>
		/// Rotation angle of text.
		/// </summary>
		public float Rotation
		{
			get
			{
				return ExpaTextGetRotation(handle);
			}
		}

		/// <summary>
		/// Unicode text string
		/// </summary>
		public String UnicodeString
		{
			get
			{
				IntPtr strPtr = ExpaTextGetUnicodeString(handle);
				if (strPtr == IntPtr.Zero)
				{
					return null;
				}
				// The native string is read up to its terminating null character and copied into a
				// managed string.
				return Marshal.PtrToStringUni(strPtr);
			}
		}

		/// <summary>
		/// Raw text string. References into page buffer. NOTE: Do not use in global Text search as buffer is deleted after page iteration.
		/// </summary>
		public byte[] RawString
		{
			get
			{
				IntPtr strPtr = ExpaTextGetRawString(handle);
				if (strPtr == IntPtr.Zero)
				{
					return null;
				}
				// The bytes point into the page buffer, so this getter must be called while the
				// page is still being iterated. The copy made here then outlives that buffer.
				PDFByteArray pdfBytes = (PDFByteArray)Marshal.PtrToStructure(strPtr, typeof(PDFByteArray));
				//Check that data is not 0
				if (pdfBytes.data == IntPtr.Zero || pdfBytes.size == 0)
				{
					return null;
				}
				//Create array
				byte[] rawString = new byte[pdfBytes.size];
				//Copy bytes into array
				Marshal.Copy(pdfBytes.data, rawString, 0, (int)pdfBytes.size);
				//Return value
				return rawString;
			}
		}

		/// <summary>
		/// Total width of all text
		/// </summary>
		public float Width
		{
			get
			{
				return ExpaTextGetWidth(handle);
			}
		}

		/// <summary>
		/// Text positions. Position for each character in UnicodeString
		/// </summary>
		public PDFVector[] Position
		{
			get
			{
				IntPtr posPtr = ExpaTextGetPosition(handle);
				if (posPtr == IntPtr.Zero)
				{
					return null;
				}
				//Create return array
				PDFVector[] posArray = new PDFVector[ExpaTextGetStringLength(handle) + 1];
				// Sized from the native Int32 length, since the Int16 StringLength wraps for runs
				// over 32767 characters.
				for (int i = 0; i < posArray.Length; i++)
				{
					posArray[i] = (PDFVector)Marshal.PtrToStructure(posPtr, typeof(PDFVector));
					posPtr = new IntPtr(posPtr.ToInt64() + Marshal.SizeOf(typeof(PDFVector)));
				}
				//Return array
				return posArray;
			}
		}
	}
}
