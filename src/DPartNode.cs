using System;
using System.Runtime.InteropServices;

namespace Talvodor.PdfExtract {
    /// <summary>
    /// Represents a node of a PDF DPart
    /// </summary>
    public class DPartNode : IDisposable {
        /// <summary>
        /// internal, do not use. The internal handle
        /// </summary>
        internal IntPtr handle;
        /// <summary>
        /// The DPM getter's import is declared here, next to the fields, not beside the DPM
        /// property.
        /// </summary>
        [DllImport("PDFParser", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaDPartNodeGetDPM(IntPtr handle);

        /// <summary>
        /// internal, do not use. The internal constructor
        /// </summary>
        /// <param name="paramHandle"></param>
        internal DPartNode(IntPtr paramHandle) {
            // Stores a borrowed handle. Nodes come from RootNode or GetChild and are never freed
            // by this class.
            this.handle = paramHandle;
        }

        /// <summary>
        /// destructor
        /// </summary>
        ~DPartNode() {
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
        /// internal, do not use. The internaal destructor method
        /// </summary>
        private void internalDispose() {
            // Only clears the field; no native release call follows, in contrast to PDFObject.
            this.handle = IntPtr.Zero;
        }

        /// <summary>
        /// returns the associated DPM
        /// </summary>
        public PDFObject DPM {
            get {
                // Returns a PDFObject wrapper. Unlike DPartNode, it destroys the handle when
                // disposed or finalized.
                IntPtr marshalled = ExpaDPartNodeGetDPM(this.handle);
                if (marshalled == IntPtr.Zero) {
                    return null;
                }
                return new PDFObject(marshalled);
            }
        }

        [DllImport("PDFParser", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern Int32 ExpaDPartNodeGetChildrenCount(IntPtr handle);

        /// <summary>
        /// returns the children count
        /// </summary>
        public Int32 ChildrenCount {
            get {
                return ExpaDPartNodeGetChildrenCount(this.handle);
            }
        }

        [DllImport("PDFParser", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaDPartNodeGetChild(IntPtr handle, Int32 index);

        /// <summary>
        /// returns the child of the node with the given index
        /// </summary>
        /// <param name="index">the index of the child to be returned. Must be smaller than ChildrenCount</param>
        public DPartNode GetChild(Int32 index) {
            // index is not range-checked here; 0 to ChildrenCount - 1 are the documented valid
            // values.
            IntPtr marshalled = ExpaDPartNodeGetChild(this.handle, index);
            if (marshalled == IntPtr.Zero) {
                return null;
            }
            return new DPartNode(marshalled);
        }

        [DllImport("PDFParser", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern IntPtr ExpaDPartNodeGetPageRange(IntPtr handle);

        /// <summary>
        /// returns the page range of the node. May be PDFPageRange.None
        /// </summary>
        public PDFPageRange PageRange {
            get {
                IntPtr marshalled = ExpaDPartNodeGetPageRange(this.handle);
                if (marshalled == IntPtr.Zero) {
                    // A missing range is reported as PDFPageRange.None, never as null.
                    return PDFPageRange.None;
                }
                // Copies the native structure into a managed value, so the result does not depend
                // on the native memory afterwards.
                return (PDFPageRange)Marshal.PtrToStructure(marshalled, typeof(PDFPageRange));
            }
        }
    }
}
