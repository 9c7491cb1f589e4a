using System;
using System.Runtime.InteropServices;

namespace Talvodor.PdfExtract
{
    /// <summary>
    /// represents an embedded file. This class can be used to store the 
    /// file or retrieve its properties.
    /// </summary>
    public class EmbeddedFile : IDisposable
    {
        /// <summary>
        /// do not use. This is an internal attribute.
        /// </summary>
        internal IntPtr handle;
        /// <summary>
        /// Duplicates the handle it is given, so this instance owns a separate copy and the caller
        /// keeps its own handle.
        /// </summary>
        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaEFDupObject(IntPtr handle);
        internal EmbeddedFile(IntPtr paramHandle)
        {
            // Each EmbeddedFile frees only its own duplicate, so disposing it does not affect the
            // object the handle came from.
            handle = ExpaEFDupObject(paramHandle);
        }

        ~EmbeddedFile()
        {
            this.internalDispose();
        }
        /// <summary>
        /// destructor of EmbedddedFile
        /// </summary>
        public void Dispose()
        {
          this.internalDispose();
          GC.SuppressFinalize(this);
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern void ExpaEFFreeObject(IntPtr handle);

        private void internalDispose()
        {
            // Skipping a zero handle makes Dispose and the finalizer safe to call in any order
            // without freeing twice.
            if (handle != IntPtr.Zero)
            {
                ExpaEFFreeObject(handle);
            }
            // Cleared after freeing so that any later call through this instance sees zero rather
            // than a freed pointer.
            handle = IntPtr.Zero;
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaEFGetFileNameW(IntPtr handle);
        /// <summary>
        /// gets the name of the embedded file.
        /// </summary>
        public string FileName
        {
            get
            {
                IntPtr marshalled = ExpaEFGetFileNameW(handle);
                if (marshalled == IntPtr.Zero)
                {
                    return null;
                }
                // Reads UTF-16 up to the first null character; a null pointer from the native side
                // becomes null.
                return Marshal.PtrToStringUni(marshalled);
            }
        }
        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaEFGetCreationDateW(IntPtr handle);

        /// <summary>
        /// gets the creation date of the embedded file.
        /// </summary>
        public string CreationDate
        {
            get
            {
                // Returns the date as text. CreationDate2 gives the same date as a PDFDate
                // structure.
                IntPtr marshalled = ExpaEFGetCreationDateW(handle);
                if (marshalled == IntPtr.Zero)
                {
                    return null;
                }
                return Marshal.PtrToStringUni(marshalled);
            }
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 ExpaEFGetCreationDate2(IntPtr handle, ref Talvodor.Pdf.PDFDate CreationDate2);
        /// <summary>
        /// gets the creation date of the embedded file.
        /// </summary>
        public Talvodor.Pdf.PDFDate CreationDate2
        {
            get
            {
                // The structure starts at its default value, and the Int32 return code is ignored.
                // If the native call fills nothing, the caller gets the default PDFDate with no
                // failure signal.
                Talvodor.Pdf.PDFDate result = new Pdf.PDFDate();
                ExpaEFGetCreationDate2(handle, ref result);
                return result;
            }
        }
        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]

        private static extern IntPtr ExpaEFGetModDateW(IntPtr handle);

        /// <summary>
        /// gets the modification date of the embedded file.
        /// </summary>
        public string ModDate
        {
            get
            {
                IntPtr marshalled = ExpaEFGetModDateW(handle);
                if (marshalled == IntPtr.Zero)
                {
                    return null;
                }
                return Marshal.PtrToStringUni(marshalled);
            }
        }
        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 ExpaEFGetModDate2(IntPtr handle, ref Talvodor.Pdf.PDFDate ModDate2);
        /// <summary>
        /// gets the modification date of the embedded file.
        /// </summary>
        public Talvodor.Pdf.PDFDate ModDate2
        {
            get
            {
                // Same as CreationDate2: the return code is ignored, so a failed read is returned
                // as a default PDFDate.
                Talvodor.Pdf.PDFDate result = new Pdf.PDFDate();
                ExpaEFGetModDate2(handle, ref result);
                return result;
            }
        }
        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]

        private static extern IntPtr ExpaEFGetCheckSum(IntPtr handle);

        /// <summary>
        /// returns the checksum of the embedded file.
        /// </summary>
        public byte[] CheckSum
        {
            get
            {
                // Returns a PDFByteArray descriptor. A missing descriptor, a null data pointer or
                // size zero all give null.
                IntPtr marshalled = ExpaEFGetCheckSum(handle);
                if (marshalled == IntPtr.Zero)
                {
                    return null;
                }
                Talvodor.Pdf.PDFByteArray rv = (Talvodor.Pdf.PDFByteArray)Marshal.PtrToStructure(marshalled, typeof(Talvodor.Pdf.PDFByteArray));
                if (rv.data == IntPtr.Zero || rv.size == 0)
                { // null value?
                    return null;
                }
                // Copies into a new managed array, so the result outlives the native buffer.
                byte[] result = new byte[rv.size];
                Marshal.Copy(rv.data, result, 0, (int)rv.size);
                return result;
            }
        }
        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaEFGetMediaTypeW(IntPtr handle);

        /// <summary>
        /// gets the media type  of the embedded file.
        /// </summary>
        public string MediaType
        {
            get
            {
                IntPtr marshalled = ExpaEFGetMediaTypeW(handle);
                if (marshalled == IntPtr.Zero)
                {
                    return null;
                }
                return Marshal.PtrToStringUni(marshalled);
            }
        }
        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaEFGetAssociationRelationshipW(IntPtr handle);

        /// <summary>
        /// gets the association relationship of the embedded file.
        /// </summary>
        public string AssociationRelationship
        {
            get
            {
                IntPtr marshalled = ExpaEFGetAssociationRelationshipW(handle);
                if (marshalled == IntPtr.Zero)
                {
                    return null;
                }
                return Marshal.PtrToStringUni(marshalled);
            }
        }
        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaEFGetDescriptionW(IntPtr handle);

        /// <summary>
        /// gets the description of the embedded file.
        /// </summary>
        public string Description
        {
            get
            {
                IntPtr marshalled = ExpaEFGetDescriptionW(handle);
                if (marshalled == IntPtr.Zero)
                {
                    return null;
                }
                return Marshal.PtrToStringUni(marshalled);
            }
        }
        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern Boolean ExpaEFIsInitialDocument(IntPtr handle);
        /// <summary>
        /// checks if the embedded file is the initial document
        /// </summary>
        public Boolean IsInitialDocument
        {
            get
            {
                return ExpaEFIsInitialDocument(handle);
            }
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern Boolean ExpaEFStoreW(IntPtr handle, string fileName);
        /// <summary>
        /// stores the embedded file to a file
        /// </summary>
        /// <param name="fileName">the name of the file that the embedded file is stored in</param>
        /// <returns>true, if the embedded file was saved successfully</returns>
        public Boolean Store(string fileName)
        {
            // The native library writes the file. Failure shows up only as false, not as an
            // exception.
            return ExpaEFStoreW(handle, fileName);
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaEFStoreInMemory(IntPtr handle);
        /// <summary>
        /// returns the embedded file that are saved in a byte-array.
        /// </summary>
        public byte[] StoreInMemory()
        {
            // Uses the same descriptor handling as CheckSum. An empty attachment gives null rather
            // than a zero-length array.
            IntPtr marshalled = ExpaEFStoreInMemory(handle);
            if (marshalled == IntPtr.Zero)
            {
                return null;
            }
            Talvodor.Pdf.PDFByteArray rv = (Talvodor.Pdf.PDFByteArray)Marshal.PtrToStructure(marshalled, typeof(Talvodor.Pdf.PDFByteArray));
            if (rv.data == IntPtr.Zero || rv.size == 0)
            { // null value?
                return null;
            }
            byte[] result = new byte[rv.size];
            Marshal.Copy(rv.data, result, 0, (int)rv.size);
            return result;
        }
    }
}
