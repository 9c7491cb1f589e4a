using System;
using System.Runtime.InteropServices;

namespace Talvodor.PdfExtract {
    /// <summary>
    /// Root of a DPart for the PDF/VT standard
    /// </summary>
    public class DPartRoot : IDisposable {
        /// <summary>
        /// internal, do not use. The internal handle
        /// </summary>
        internal IntPtr handle;
        /// <summary>
        /// internal, do not use. The internal constructor
        /// </summary>
        /// <param name="paramHandle"></param>
        internal DPartRoot(IntPtr paramHandle) {
            // Stores the handle without taking ownership. Nothing in this class ever frees it.
            this.handle = paramHandle;
        }

        /// <summary>
        /// destructor
        /// </summary>
        ~DPartRoot() {
            this.internalDispose();
        }
        /// <summary>
        /// destructor
        /// </summary>
        public void Dispose() {
            this.internalDispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// internal, do not use. The internal destructor method
        /// </summary>
        private void internalDispose() {
            // Dispose only forgets the handle; it makes no native release call. The native side
            // keeps the lifetime of this object.
            this.handle = IntPtr.Zero;
        }
        [DllImport("PDFParser", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern Int32 ExpaDPartRootGetRecordLevel(IntPtr handle);

        /// <summary>
        /// returns the record level
        /// </summary>
        public Int32 RecordLevel {
            get {
                // After Dispose the handle is zero, and it is still passed straight to the native
                // call.
                return ExpaDPartRootGetRecordLevel(this.handle);
            }
        }

        [DllImport("PDFParser", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern Int32 ExpaDPartRootGetNodeNameCount(IntPtr handle);

        /// <summary>
        /// returns the node name count
        /// </summary>
        public Int32 NodeNameCount {
            get {
                return ExpaDPartRootGetNodeNameCount(handle);
            }
        }

        [DllImport("PDFParser", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaDPartRootGetNodeNameW(IntPtr handle, Int32 index);

        /// <summary>
        /// returns the node name for the given index
        /// </summary>
        /// <param name="index">the index of the name to be returned. Must be smaller than NodeNameCount</param>
        public string GetNodeName(Int32 index) {
            // index is not range-checked here; 0 to NodeNameCount - 1 are the documented valid
            // values.
            IntPtr marshalled = ExpaDPartRootGetNodeNameW(this.handle, index);
            if (marshalled.Equals(IntPtr.Zero)) {
                return null;
            }
            return Marshal.PtrToStringUni(marshalled);
        }

        [DllImport("PDFParser", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaDPartRootGetRootNode(IntPtr handle);

        /// <summary>
        /// returns the root node of a PDF DPart
        /// </summary>
        public DPartNode RootNode {
            get {
                IntPtr marshalled = ExpaDPartRootGetRootNode(this.handle);
                if (marshalled.Equals(IntPtr.Zero)) {
                    return null;
                }
                // Wraps the handle in a DPartNode, which never frees it. Disposing the node does
                // not release native memory.
                return new DPartNode(marshalled);
            }
        }
    }
}
