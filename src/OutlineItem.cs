/*
 * Wraps a native outline item with a duplicated handle that internalDispose frees, and that the
 * Count, Dest and Title getters pass to native calls. Dest wraps a non-zero pointer in a
 * Destination, and Title copies UTF-16 text into a managed string. A zero pointer from either
 * getter gives null.
 */
namespace Talvodor.PdfExtract
{
    using System;
    using System.Runtime.InteropServices;

    public class OutlineItem : IDisposable
    {
        internal IntPtr handle;

        [DllImport("PDFParser", EntryPoint = "ExpaOutlineItemDupObject", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaOutlineItemDupObject(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaOutlineItemFreeObject", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern void ExpaOutlineItemFreeObject(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaOutlineItemGetCount", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int ExpaOutlineItemGetCount(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaOutlineItemGetDest", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaOutlineItemGetDest(IntPtr handle);

        [DllImport("PDFParser", EntryPoint = "ExpaOutlineItemGetTitleW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaOutlineItemGetTitleW(IntPtr handle);

        internal OutlineItem(IntPtr paramHandle)
        {
            // Duplicating gives this wrapper its own handle, separate from the caller's pointer.
            this.handle = ExpaOutlineItemDupObject(paramHandle);
        }

        ~OutlineItem()
        {
            this.internalDispose();
        }

        public void Dispose()
        {
            this.internalDispose();
            // SuppressFinalize keeps the finalizer from repeating the release after an explicit
            // Dispose.
            GC.SuppressFinalize(this);
        }
        void internalDispose()
        {
            // Skips the free when the handle is already zero, so repeated Dispose calls do not
            // release the handle twice.
            if (this.handle != IntPtr.Zero)
            {
                ExpaOutlineItemFreeObject(this.handle);
            }

            this.handle = IntPtr.Zero;
        }

        public int Count {
            get
            {
                // Returns the native int unchanged; no managed checks apply.
                return ExpaOutlineItemGetCount(this.handle);
            }
        }

        public Destination Dest {
            get
            {
                IntPtr returnObj = ExpaOutlineItemGetDest(this.handle);
                if (returnObj == IntPtr.Zero)
                {
                    return null;
                }
                // Wraps the non-zero pointer in a new Destination; a zero pointer gives null.
                return new Destination(returnObj);
            }
        }

        public string Title {
            get
            {
                IntPtr retObj = ExpaOutlineItemGetTitleW(this.handle);
                if (retObj == IntPtr.Zero)
                {
                    return null;
                }
                // PtrToStringUni copies characters up to the first null into a managed string.
                return Marshal.PtrToStringUni(retObj);
            }
        }
    }
}
