using System;
using System.Runtime.InteropServices;
using Talvodor.Pdf;

namespace Talvodor.PdfExtract
{
	/// <summary>
	/// Wraps a native image handle. Each instance owns its own duplicated handle and frees it on
	/// Dispose or in the finalizer, so it stays valid after the handle it was built from is
	/// released.
	/// </summary>
	public class Image : IDisposable
	{
		/// <summary>
		/// Becomes IntPtr.Zero after disposal. Members still pass it to the native calls and do not
		/// check it first.
		/// </summary>
		internal IntPtr handle;
		/// <summary>
		/// PDFExpaImageDupObject
		/// </summary>
		/// <param name="handle">Handle of object to duplicate</param>
		/// <returns>Handle of duplicated object</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageDupObject")]
		static extern IntPtr ExpaImageDupObject(IntPtr handle);

		/// <summary>
		/// PDFExpaImageFreeObject
		/// </summary>
		/// <param name="handle">Handle of image object</param>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageFreeObject")]
		static extern void ExpaImageFreeObject(IntPtr handle);

		/// <summary>
		/// PDFExpaImageGetAlternates
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <returns>Alternate handle</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageGetAlternates")]
		static extern IntPtr ExpaImageGetAlternates(IntPtr handle);

		/// <summary>
		/// PDFExpaImageGetBitsPerComponent
		/// </summary>
		/// <param name="handle">Handle of image object</param>
		/// <returns>Bits per component for image</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageGetBitsPerComponent")]
		static extern Int32 ExpaImageGetBitsPerComponent(IntPtr handle);

		/// <summary>
		/// PDFExpaImageGetColorSpace
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <returns>Handle of image colorspace</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageGetColorSpace")]
		static extern IntPtr ExpaImageGetColorSpace(IntPtr handle);

		/// <summary>
		/// PDFExpaImageGetHeight
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <returns>Image height in pixels</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageGetHeight")]
		static extern Int32 ExpaImageGetHeight(IntPtr handle);

		/// <summary>
		/// PDFExpaImageIsBitonal
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <returns>True if image is bitonal</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageIsBitonal")]
		static extern bool ExpaImageIsBitonal(IntPtr handle);

		/// <summary>
		/// PDFExpaImageIsColor
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <returns>True if image is color image</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageIsColor")]
		static extern bool ExpaImageIsColor(IntPtr handle);

		/// <summary>
		/// PDFExpaImageIsMonochrome
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <returns>True if image is monochrome</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageIsMonochrome")]
		static extern bool ExpaImageIsMonochrome(IntPtr handle);

		/// <summary>
		/// PDFExpaImageGetMask
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <returns>Mask handle</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageGetMask")]
		static extern IntPtr ExpaImageGetMask(IntPtr handle);

		/// <summary>
		/// PDFExpaImageGetSMask
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <returns>SMask handle</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageGetSMask")]
		static extern IntPtr ExpaImageGetSMask(IntPtr handle);

		/// <summary>
		/// PDFExpaImageGetSamples
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <returns>Ptr to ByteArray with image samples</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageGetSamples")]
		static extern IntPtr ExpaImageGetSamples(IntPtr handle);

		/// <summary>
		/// PDFExpaImageGetWidth
		/// </summary>
		/// <param name="handle">PDF Image handle</param>
		/// <returns>Image width in pixels</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageGetWidth")]
		static extern Int32 ExpaImageGetWidth(IntPtr handle);

		/// <summary>
		/// PDFExpaImageChangeOrientation
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <param name="orientation">Target orientation</param>
		/// <returns>True on success</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageChangeOrientation")]
		static extern bool ExpaImageChangeOrientation(IntPtr handle, PDFOrientation orientation);

		/// <summary>
		/// PDFExpaImageConvertToRGB
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <returns>True if image was converted</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageConvertToRGB")]
		static extern bool ExpaImageConvertToRGB(IntPtr handle);

		/// <summary>
		/// PDFExpaImageGetImage
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <returns>Ptr to ByteArray with image</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageGetImage")]
		static extern IntPtr ExpaImageGetImage(IntPtr handle);

		/// <summary>
		/// PDFExpaImageGetResolution
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <param name="matrix">Pointer to matrix</param>
		/// <returns>Resolution value</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageGetResolution")]
		static extern float ExpaImageGetResolution(IntPtr handle, IntPtr matrix);

		/// <summary>
		/// PDFExpaImageStore
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <param name="fileName">Output file name</param>
		/// <param name="compression">Target compression</param>
		/// <returns>True on success</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageStoreW")]
		static extern bool ExpaImageStoreW(IntPtr handle, string fileName, PDFCompression compression);

		/// <summary>
		/// PDFExpaImageStoreInMemory
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <param name="extension">Extension of output file</param>
		/// <param name="compression">Target compression</param>
		/// <returns>True on success</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageStoreInMemoryW")]
		static extern bool ExpaImageStoreInMemoryW(IntPtr handle, string extension, PDFCompression compression);

		/// <summary>
		/// PDFExpaImageGetCompression
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <returns>Target compression</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageGetCompression")]
		static extern PDFCompression ExpaImageGetCompression(IntPtr handle);

		/// <summary>
		/// PDFExpaImageGetObjNumber
		/// </summary>
		/// <param name="handle">Image handle</param>
		/// <returns>Object number</returns>
		[DllImport("PDFParser", CharSet = CharSet.Unicode, EntryPoint = "ExpaImageGetObjNumber")]
		static extern Int32 ExpaImageGetObjNumber(IntPtr handle);

		/// <summary>
		/// Instantiate image providing the image creates the image handle.
		/// </summary>
		/// <param name="paramHandle">Handle to image.</param>
		internal Image(IntPtr paramHandle)
		{
			// The handle passed in is duplicated, not adopted. The caller keeps ownership of
			// paramHandle and remains responsible for freeing it.
			handle = ExpaImageDupObject(paramHandle);
		}

		/// <summary>
		/// Finalize image
		/// </summary>
		~Image()
		{
			//Free image
			internalDispose();
		}
		/// <summary>
		/// Dispose image
		/// </summary>
		public void Dispose()
		{
			//Free image
			internalDispose();
			//Suppress GC of disposed object
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Shared by Dispose and the finalizer. Zeroing the handle after freeing it makes a second
		/// call a no-op, so Dispose followed by finalization never frees the same handle twice.
		/// </summary>
		private void internalDispose()
		{
			//if handle is set
			if (handle != IntPtr.Zero)
			{
				//free image
				ExpaImageFreeObject(handle);
			}
			//Set handle to null
			handle = IntPtr.Zero;

		}

		/// <summary>
		/// Get all alternates
		/// </summary>
		public AlternateArray Alternates
		{
			get
			{
				// Each read of Alternates asks the native side again and wraps the result in a new
				// AlternateArray. A zero handle means the image has no alternates.
				IntPtr alternates = ExpaImageGetAlternates(handle);
				if (alternates == IntPtr.Zero)
				{
					return null;
				}
				return new AlternateArray(alternates);
			}
		}

		/// <summary>
		/// Bits per component for the image object
		/// </summary>
		public Int16 BitsPerComponent
		{
			get
			{
				// The native call returns Int32, and the cast keeps only the low 16 bits.
				return (Int16)ExpaImageGetBitsPerComponent(handle);
			}
		}

		/// <summary>
		/// ColorSpace for the image object
		/// </summary>
		public ColorSpace ColorSpace
		{
			get
			{
				// A zero handle is reported as null rather than as an empty color space, so
				// callers must check for null.
				IntPtr colorSpace = ExpaImageGetColorSpace(handle);
				if (colorSpace == IntPtr.Zero)
				{
					return null;
				}
				return new ColorSpace(colorSpace);
			}
		}

		/// <summary>
		/// Height of the image
		/// </summary>
		public Int32 Height
		{
			get
			{
				return ExpaImageGetHeight(handle);
			}
		}

		/// <summary>
		/// If image is bitonal
		/// </summary>
		public bool IsBitonal
		{
			get
			{
				return ExpaImageIsBitonal(handle);
			}
		}

		/// <summary>
		/// If image is color image
		/// </summary>
		public bool IsColor
		{
			get
			{
				return ExpaImageIsColor(handle);
			}
		}

		/// <summary>
		/// If image is monochrome
		/// </summary>
		public bool IsMonochrome
		{
			get
			{
				return ExpaImageIsMonochrome(handle);
			}
		}

		/// <summary>
		/// Mask for this image
		/// </summary>
		public Image Mask
		{
			get
			{
				// Each read makes a new Image that duplicates the mask handle. The caller should
				// dispose it, and the null return means there is no mask.
				IntPtr maskHandle = ExpaImageGetMask(handle);
				if (maskHandle == IntPtr.Zero)
				{
					return null;
				}
				return new Image(maskHandle);
			}
		}

		/// <summary>
		/// SMask for this image
		/// </summary>
		public Image SMask
		{
			get
			{
				// Like Mask, each read gives a new Image with its own duplicated handle, or null
				// when there is no soft mask.
				IntPtr sMaskHandle = ExpaImageGetSMask(handle);
				if (sMaskHandle == IntPtr.Zero)
				{
					return null;
				}
				return new Image(sMaskHandle);
			}
		}

		/// <summary>
		/// Image samples
		/// </summary>
		public byte[] Samples
		{
			get
			{
				//Get image ptr
				IntPtr imgPtr = ExpaImageGetSamples(handle);
				// The native call returns a pointer to a PDFByteArray descriptor, not to the bytes
				// themselves. A zero pointer means there are no samples.
				if (imgPtr == IntPtr.Zero)
				{
					return null;
				}
				//Marshal ptr to object
				PDFByteArray imgBytes = (PDFByteArray)Marshal.PtrToStructure(imgPtr, typeof(PDFByteArray));
				//Check that data is not 0
				if (imgBytes.data == IntPtr.Zero || imgBytes.size == 0)
				{
					// A descriptor with no data or a size of zero also gives null, so callers
					// never get an empty array from this property.
					return null;
				}
				//Create image array
				byte[] imgArray = new byte[imgBytes.size];
				//Copy bytes into image array
				Marshal.Copy(imgBytes.data, imgArray, 0, (int)imgBytes.size);
				//Return image array
				return imgArray;
			}
		}

		/// <summary>
		/// Width of image
		/// </summary>
		public Int32 Width
		{
			get
			{
				return ExpaImageGetWidth(handle);
			}
		}

		/// <summary>
		/// Change orientation of image
		/// </summary>
		/// <param name="orientation">Orientation to change to</param>
		/// <returns>If orientation changed</returns>
		public bool ChangeOrientation(PDFOrientation orientation)
		{
			return ExpaImageChangeOrientation(handle, orientation);
		}

		/// <summary>
		/// Convert to RGB
		/// </summary>
		/// <returns>True if image converted</returns>
		public bool ConvertToRGB()
		{
			return ExpaImageConvertToRGB(handle);
		}

		/// <summary>
		/// Get raw binary image with Ensure compression
		/// </summary>
		/// <returns>Binary image</returns>
		public byte[] GetImage()
		{
			//Get image ptr
			IntPtr imgPtr = ExpaImageGetImage(handle);
			// Same descriptor handling as Samples. The bytes are copied into a managed array, so
			// the result does not depend on the native buffer after the call returns.
			if (imgPtr == IntPtr.Zero)
			{
				return null;
			}
			//Marshal ptr to object
			PDFByteArray imgBytes = (PDFByteArray)Marshal.PtrToStructure(imgPtr, typeof(PDFByteArray));
			//Check that data is not 0
			if (imgBytes.data == IntPtr.Zero || imgBytes.size == 0)
			{
				return null;
			}
			//Create image array
			byte[] imgArray = new byte[imgBytes.size];
			//Copy bytes into image array
			Marshal.Copy(imgBytes.data, imgArray, 0, (int)imgBytes.size);
			//Return image array
			return imgArray;
		}

		/// <summary>
		/// Return nominal resolution of image
		/// </summary>
		/// <param name="matrix">Transform matrix for page containing this image</param>
		/// <returns>Resolution</returns>
		public float GetResolution(PDFTransformMatrix matrix)
		{
			//Store matrix in unmanaged memory
			IntPtr matrixPtr = Marshal.AllocHGlobal(Marshal.SizeOf(matrix));
			// The matrix is copied into unmanaged memory because the native call takes it by
			// pointer. It is freed right after the call, so the native side must not keep the
			// pointer.
			Marshal.StructureToPtr(matrix, matrixPtr, false);
			//Get resolution
			float returnVal = ExpaImageGetResolution(handle, matrixPtr);
			//Free memory for matrix ptr
			Marshal.FreeHGlobal(matrixPtr);
			//Return value
			return returnVal;
		}

		/// <summary>
		/// Store image in file
		/// </summary>
		/// <param name="fileName">Target file name</param>
		/// <param name="compression">Target compression</param>
		/// <returns>True on success</returns>
		public bool Store(String fileName, PDFCompression compression)
		{
			// The string is marshalled as UTF-16 under CharSet.Unicode, matching the W entry
			// point. Success is reported only through the return value.
			return ExpaImageStoreW(handle, fileName, compression);
		}

		/// <summary>
		/// Store image in memory with given extension and compression
		/// </summary>
		/// <param name="extension">Image extension</param>
		/// <param name="compression">Target compression</param>
		/// <returns>True on success</returns>
		public bool StoreInMemory(String extension, PDFCompression compression)
		{
			// The return value is the only result here. This method does not read or return the
			// stored bytes.
			return ExpaImageStoreInMemoryW(handle, extension, compression);
		}

		/// <summary>
		/// Compression for image
		/// </summary>
		public PDFCompression Compression
		{
			get
			{
				return ExpaImageGetCompression(handle);
			}
		}

		/// <summary>
		/// The object number of the image object
		/// </summary>
		public Int32 ObjNumber
		{
			get
			{
				return ExpaImageGetObjNumber(handle);
			}
		}
	}
}
