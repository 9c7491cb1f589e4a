/*
 * Wraps a native PDF color space and exposes its properties by forwarding the handle to native
 * calls. It owns a duplicated handle, which Dispose or the finalizer frees. BaseColorSpace returns
 * a further ColorSpace that duplicates the returned pointer in its own constructor, so it must be
 * disposed separately. Count-like values are narrowed from int to short, names come back as ANSI
 * strings, and the lookup table is copied out as a byte array. Zero pointers from the native side
 * come back as null.
 */
namespace Talvodor.PdfExtract
{
    using System;
    using System.Runtime.InteropServices;

    public class ColorSpace : IDisposable
    {
        internal IntPtr handle;

        [DllImport("PDFParser", EntryPoint = "ExpaCSDupObject", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaCSDupObject(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaCSFreeObject", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern void ExpaCSFreeObject(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaCSGetBaseColorSpace", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaCSGetBaseColorSpace(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaCSGetColorantName", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern IntPtr ExpaCSGetColorantName(IntPtr handle, int component);

        [DllImport("PDFParser", EntryPoint = "ExpaCSGetComponentsPerPixel", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int ExpaCSGetComponentsPerPixel(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaCSGetHighIndex", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int ExpaCSGetHighIndex(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaCSIsColor", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern bool ExpaCSIsColor(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaCSIsIndexed", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern bool ExpaCSIsIndexed(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaCSIsMonochrome", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern bool ExpaCSIsMonochrome(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaCSGetLookup", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaCSGetLookup(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaCSGetName", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern IntPtr ExpaCSGetName(IntPtr handle);

        internal ColorSpace(IntPtr paramHandle)
        {
            // Duplicating gives the wrapper a handle of its own, independent of the caller's
            // pointer.
            this.handle = ExpaCSDupObject(paramHandle);
        }

        ~ColorSpace()
        {
            this.internalDispose();
        }

        public void Dispose()
        {
            this.internalDispose();
            GC.SuppressFinalize(this);
        }
        void internalDispose()
        {
            // A zero handle means the object was already released, so the native free is skipped.
            if (this.handle != IntPtr.Zero)
            {
                ExpaCSFreeObject(this.handle);
            }

            this.handle = IntPtr.Zero;
        }

        public ColorSpace BaseColorSpace {
            get
            {
                IntPtr returnObj = ExpaCSGetBaseColorSpace(this.handle);
                if (returnObj == IntPtr.Zero)
                {
                    return null;
                }
                // The new wrapper duplicates this pointer, which gives the caller a separately
                // owned object to dispose.
                return new ColorSpace(returnObj);
            }
        }

        /// <summary>
        /// component is widened from short to int for the native call; a zero result gives null,
        /// otherwise an ANSI copy of the name.
        /// </summary>
        public string GetColorantName(short component)
        {
            IntPtr retObj = ExpaCSGetColorantName(this.handle, component);
            if (retObj == IntPtr.Zero)
            {
                return null;
            }
            return Marshal.PtrToStringAnsi(retObj);
        }

        public short ComponentsPerPixel {
            get
            {
                // The explicit int-to-short cast keeps only the low 16 bits in an unchecked
                // context, so 70000 becomes 4464; values within short range pass through
                // unchanged.
                return (short)ExpaCSGetComponentsPerPixel(this.handle);
            }
        }

        public short HighIndex {
            get
            {
                // Same int-to-short narrowing as ComponentsPerPixel.
                return (short)ExpaCSGetHighIndex(this.handle);
            }
        }

        public bool IsColor {
            get
            {
                return ExpaCSIsColor(this.handle);
            }
        }

        public bool IsIndexed {
            get
            {
                return ExpaCSIsIndexed(this.handle);
            }
        }

        public bool IsMonochrome {
            get
            {
                return ExpaCSIsMonochrome(this.handle);
            }
        }

        public byte[] Lookup {
            get
            {
                IntPtr retObj = ExpaCSGetLookup(this.handle);
                if (retObj == IntPtr.Zero)
                {
                    return null;
                }

                // Reads the size-and-data descriptor; a null data pointer or a zero size yields
                // null rather than an empty array.
                Pdf.PDFByteArray returnObj = (Pdf.PDFByteArray)Marshal.PtrToStructure(retObj, typeof(Pdf.PDFByteArray));
                if (returnObj.data == IntPtr.Zero || returnObj.size == 0)
                {
                    return null;
                }

                byte[] retVal = new byte[returnObj.size];
                // Copies size bytes from native memory, so a descriptor with size 12 produces a
                // 12-byte managed array.
                Marshal.Copy(returnObj.data, retVal, 0, (int)returnObj.size);

                return retVal;
            }
        }

        public string Name
        {
            get
            {
                IntPtr retObj = ExpaCSGetName(this.handle);
                if (retObj == IntPtr.Zero)
                {
                    return null;
                }
                // The ANSI conversion copies the null-terminated name into a managed string.
                return Marshal.PtrToStringAnsi(retObj);
            }
        }
    }
}
