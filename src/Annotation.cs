/*
 * Wraps a native PDF annotation and exposes its fields through properties that each make one
 * native call on the stored handle. The constructor duplicates the incoming handle, so each
 * Annotation owns its own copy, and internalDispose frees it from either Dispose or the finalizer.
 * String getters copy native text into managed strings, and struct getters have the native side
 * fill a default value by reference. Array getters read a size-and-pointer descriptor and copy its
 * elements, while object getters wrap non-zero pointers in Destination or EmbeddedFile. A zero
 * pointer from the native side comes back as null.
 */
namespace Talvodor.PdfExtract
{
    using System;
    using System.Runtime.InteropServices;

    public class Annotation : IDisposable
    {
        /// <summary>
        /// Owned duplicate of the caller's handle, set to zero once it has been freed.
        /// </summary>
        internal IntPtr handle;

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationDupObject", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaAnnotationDupObject(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationFreeObject", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern void ExpaAnnotationFreeObject(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationGetColor", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int ExpaAnnotationGetColor(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationGetContentsW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaAnnotationGetContentsW(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationGetDate2", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int ExpaAnnotationGetDate2(IntPtr handle, ref Pdf.PDFDate Date);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationGetDestination", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaAnnotationGetDestination(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationGetFlags", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int ExpaAnnotationGetFlags(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationIsMarkup", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern bool ExpaAnnotationIsMarkup(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationGetName", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern IntPtr ExpaAnnotationGetName(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationGetRect2", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int ExpaAnnotationGetRect2(IntPtr handle, ref Pdf.PDFRect Rect);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationGetSubjW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaAnnotationGetSubjW(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationGetSubtype", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern IntPtr ExpaAnnotationGetSubtype(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationGetTextLabelW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaAnnotationGetTextLabelW(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationGetURIW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaAnnotationGetURIW(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationGetVertices", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaAnnotationGetVertices(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationGetQuadPoints", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaAnnotationGetQuadPoints(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaAnnotationGetAttachedFile", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaAnnotationGetAttachedFile(IntPtr handle);

        internal Annotation(IntPtr paramHandle)
        {
            // Duplicating means the caller's pointer stays the caller's to manage, and freeing
            // this copy later does not release it.
            this.handle = ExpaAnnotationDupObject(paramHandle);
        }

        ~Annotation()
        {
            this.internalDispose();
        }

        public void Dispose()
        {
            this.internalDispose();
            // SuppressFinalize stops the finalizer from running internalDispose again after an
            // explicit Dispose.
            GC.SuppressFinalize(this);
        }
        void internalDispose()
        {
            // After the first release the field is zero, so a repeated Dispose finds zero and
            // skips the native free.
            if (this.handle != IntPtr.Zero)
            {
                ExpaAnnotationFreeObject(this.handle);
            }

            this.handle = IntPtr.Zero;
        }

        public int Color
        {
            get
            {
                // Returns the native int unchanged, with no managed decoding of the colour value.
                return ExpaAnnotationGetColor(this.handle);
            }
        }

        public string Contents
        {
            get
            {
                IntPtr retObj = ExpaAnnotationGetContentsW(this.handle);
                if (retObj == IntPtr.Zero)
                {
                    return null;
                }
                // PtrToStringUni copies UTF-16 characters up to the first null terminator into a
                // new managed string.
                return Marshal.PtrToStringUni(retObj);
            }
        }

        public Pdf.PDFDate Date
        {
            get
            {
                // Starts from a default-initialized struct that the native call fills by
                // reference. The int the call returns is not used, so the caller gets whatever was
                // written, or the defaults if nothing was.
                Pdf.PDFDate retVal = new Pdf.PDFDate();
                ExpaAnnotationGetDate2(this.handle, ref retVal);
                return retVal;
            }
        }

        public Destination Destination
        {
            get
            {
                IntPtr returnObj = ExpaAnnotationGetDestination(this.handle);
                if (returnObj == IntPtr.Zero)
                {
                    return null;
                }
                // Wraps the non-zero pointer in a new Destination; a zero pointer gives null
                // instead.
                return new Destination(returnObj);
            }
        }

        public int Flags
        {
            get
            {
                // The flag bits come back as a plain int, and no managed masking is applied.
                return ExpaAnnotationGetFlags(this.handle);
            }
        }

        public bool IsMarkup()
        {
            return ExpaAnnotationIsMarkup(this.handle);
        }

        public string Name
        {
            get
            {
                // Name uses the ANSI conversion, unlike the W-suffixed getters, and reads a
                // null-terminated single-byte-based string.
                IntPtr retObj = ExpaAnnotationGetName(this.handle);
                if (retObj == IntPtr.Zero)
                {
                    return null;
                }
                return Marshal.PtrToStringAnsi(retObj);
            }
        }

        public Pdf.PDFRect Rect
        {
            get
            {
                Pdf.PDFRect retVal = new Pdf.PDFRect();
                // Same by-reference fill as Date; the native int result is not used.
                ExpaAnnotationGetRect2(this.handle, ref retVal);
                return retVal;
            }
        }

        public string Subj
        {
            get
            {
                IntPtr retObj = ExpaAnnotationGetSubjW(this.handle);
                if (retObj == IntPtr.Zero)
                {
                    return null;
                }
                return Marshal.PtrToStringUni(retObj);
            }
        }

        public string Subtype
        {
            get
            {
                // Subtype is also read as an ANSI string, not UTF-16.
                IntPtr retObj = ExpaAnnotationGetSubtype(this.handle);
                if (retObj == IntPtr.Zero)
                {
                    return null;
                }
                return Marshal.PtrToStringAnsi(retObj);
            }
        }

        public string TextLabel
        {
            get
            {
                IntPtr retObj = ExpaAnnotationGetTextLabelW(this.handle);
                if (retObj == IntPtr.Zero)
                {
                    return null;
                }
                return Marshal.PtrToStringUni(retObj);
            }
        }

        public string URI
        {
            get
            {
                IntPtr retObj = ExpaAnnotationGetURIW(this.handle);
                if (retObj == IntPtr.Zero)
                {
                    return null;
                }
                return Marshal.PtrToStringUni(retObj);
            }
        }

        public float[] Vertices
        {
            get
            {
                IntPtr retObj = ExpaAnnotationGetVertices(this.handle);
                if (retObj == IntPtr.Zero)
                {
                    return null;
                }

                // PtrToStructure copies only the size-and-data descriptor into a managed struct;
                // the elements are still in native memory at this point.
                Pdf.PDFFloatArray returnObj = (Pdf.PDFFloatArray)Marshal.PtrToStructure(retObj, typeof(Pdf.PDFFloatArray));
                // A missing buffer or a zero size yields null rather than an empty array, so
                // callers see both cases the same way.
                if (returnObj.data == IntPtr.Zero || returnObj.size == 0)
                {
                    return null;
                }

                float[] retVal = new float[returnObj.size];
                // Copies size floats out of native memory; for example, size 8 fills an
                // eight-element array whose index 0 holds the first native float.
                Marshal.Copy(returnObj.data, retVal, 0, (int)returnObj.size);

                return retVal;
            }
        }

        public float[] QuadPoints
        {
            get
            {
                IntPtr retObj = ExpaAnnotationGetQuadPoints(this.handle);
                if (retObj == IntPtr.Zero)
                {
                    return null;
                }

                // Same descriptor read, null rules and element copy as Vertices, applied to the
                // quad-point data.
                Pdf.PDFFloatArray returnObj = (Pdf.PDFFloatArray)Marshal.PtrToStructure(retObj, typeof(Pdf.PDFFloatArray));
                if (returnObj.data == IntPtr.Zero || returnObj.size == 0)
                {
                    return null;
                }

                float[] retVal = new float[returnObj.size];
                Marshal.Copy(returnObj.data, retVal, 0, (int)returnObj.size);

                return retVal;
            }
        }

        public EmbeddedFile AttachedFile
        {
            get
            {
                IntPtr returnObj = ExpaAnnotationGetAttachedFile(this.handle);
                if (returnObj == IntPtr.Zero)
                {
                    return null;
                }
                // Wraps the non-zero pointer in a new EmbeddedFile; a zero pointer gives null.
                return new EmbeddedFile(returnObj);
            }
        }
    }
}
