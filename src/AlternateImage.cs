/*
 * Wraps native alternate-image handles from the PDFParser library. AlternateArray reports a count
 * and returns AlternateImage wrappers by index, and each AlternateImage exposes a printing-default
 * flag and its Image. Neither class duplicates or frees the native pointer it receives. Disposal
 * only clears the stored handle, so any getter called afterwards passes a zero handle to the
 * native call.
 */
namespace Talvodor.PdfExtract
{
    using System;
    using System.Runtime.InteropServices;

    public class AlternateImage : IDisposable
    {
        /// <summary>
        /// Raw pointer passed to every native call; internalDispose sets it to zero.
        /// </summary>
        internal IntPtr handle;

        [DllImport("PDFParser", EntryPoint = "ExpaAlternateGetDefaultForPrinting", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern bool ExpaAlternateGetDefaultForPrinting(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAlternateGetImage", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaAlternateGetImage(IntPtr handle);

        /// <summary>
        /// Stores the pointer as given, without the duplicate call that the owning wrappers make,
        /// so this object never releases it.
        /// </summary>
        internal AlternateImage(IntPtr paramHandle)
        {
            this.handle = paramHandle;
        }

        ~AlternateImage()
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
            // Only clears the field; no native release call is made here.
            this.handle = IntPtr.Zero;
        }

        public bool DefaultForPrinting
        {
            get
            {
                return ExpaAlternateGetDefaultForPrinting(this.handle);
            }
        }

        public Image Image
        {
            get
            {
                IntPtr returnObj = ExpaAlternateGetImage(this.handle);
                // A zero pointer from the native side becomes null instead of an Image wrapper.
                if (returnObj == IntPtr.Zero)
                {
                    return null;
                }
                return new Image(returnObj);
            }
        }
    }

    public class AlternateArray : IDisposable
    {
        internal IntPtr handle;

        [DllImport("PDFParser", EntryPoint = "ExpaAlternateArrayGetCount", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int ExpaAlternateArrayGetCount(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAlternateArrayGetElement", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern IntPtr ExpaAlternateArrayGetElement(IntPtr handle, int index);

        internal AlternateArray(IntPtr paramHandle)
        {
            this.handle = paramHandle;
        }

        ~AlternateArray()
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
            this.handle = IntPtr.Zero;
        }

        public int Count
        {
            get
            {
                return ExpaAlternateArrayGetCount(this.handle);
            }
        }

        /// <summary>
        /// The index goes to the native call unchanged, with no managed range check against Count;
        /// a zero result yields null.
        /// </summary>
        public AlternateImage GetElement(int index)
        {
            IntPtr returnObj = ExpaAlternateArrayGetElement(this.handle, index);
            if (returnObj == IntPtr.Zero)
            {
                return null;
            }
            return new AlternateImage(returnObj);
        }
    }
}
