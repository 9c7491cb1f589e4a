using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;

namespace Talvodor.PdfExtract
{
    /// <summary>
    /// represents a PDF object.
    /// </summary>
    public class PDFObject : IDisposable
    {
        /// <summary>
        /// internal, do not use. The internal handle
        /// </summary>
        internal IntPtr handle;
        /// <summary>
        /// Flag for SetDefaultDllDirectories that limits native DLL lookup to the application
        /// folder, System32 and any folders registered with AddDllDirectory.
        /// </summary>
        private const UInt32 LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 AddDllDirectory(string newDir);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern Boolean SetDefaultDllDirectories(UInt32 dirFlags);
        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern void ExpaInitialize();

#pragma warning disable CA1810
        // CA1810: Initialize reference type static fields inline
        static PDFObject()
        {
            // The first call is also the probe for the native library: if "PDFParser" cannot be
            // resolved on the normal search path, the P/Invoke throws and we retry after
            // registering the architecture-specific folder.
            try
            {
                ExpaInitialize();
            }
            catch (Exception)
            {
                // Register win-x64 or win-x86 next to this assembly before retrying, so the loader
                // can find the DLL there.
                AddUnmanagedDllDir();
                // This retry is not guarded, so a second failure escapes the static constructor.
                // The type then becomes unusable for the rest of the process, and every later
                // access throws TypeInitializationException.
                ExpaInitialize();
            }
        }
#pragma warning restore CA1810
        private static void AddUnmanagedDllDir()
        {
            // Assembly.Location is the folder the managed DLL was loaded from, which is where the
            // win-x64 and win-x86 subfolders are expected.
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string finalPath = "";
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, so the process bitness
            // decides which native build is loaded, not the machine.
            if (8 == IntPtr.Size)
            {
                // 64-bit build
                finalPath = Path.Combine(assemblyFolder, Path.Combine("win-x64", "PDFParser.dll"));
            }
            else
            {
                // must be 32
                finalPath = Path.Combine(assemblyFolder, Path.Combine("win-x86", "PDFParser.dll"));
            }

            // If the subfolder is missing, the search path is left untouched and the retry in the
            // static constructor fails as before.
            if (File.Exists(finalPath))
            {
                // This must run before AddDllDirectory. Directories added with AddDllDirectory are
                // only searched once the default search includes user directories, which
                // LOAD_LIBRARY_SEARCH_DEFAULT_DIRS does.
                SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_DEFAULT_DIRS);
                // Only the folder is registered, not the file. The DllImport name "PDFParser" is
                // still resolved by the loader within that folder.
                AddDllDirectory(Path.GetDirectoryName(finalPath));
            }
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaPDFObjectCreateObject();
        /// <summary>
        /// Creates an empty PDFObject instance.
        /// </summary>
        public PDFObject()
        {
            // The instance owns this native object and frees it in internalDispose.
            handle = ExpaPDFObjectCreateObject();
        }
        /// <summary>
        /// Takes ownership of a handle returned by the native library, and destroys it on Dispose
        /// or finalization like any other instance.
        /// </summary>
        internal PDFObject(IntPtr paramHandle)
        {
            handle = paramHandle;
        }

        ~PDFObject()
        {
            // May run on the finalizer thread, so the native destroy call can happen on a thread
            // other than the one that created the object.
            this.internalDispose();
        }
        /// <summary>
        /// Destructor of PDFObject
        /// </summary>
        public void Dispose()
        {
            this.internalDispose();
            // The handle is already released, so finalization would only repeat a no-op.
            GC.SuppressFinalize(this);
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern void ExpaPDFObjectDestroyObject(IntPtr handle);

        private void internalDispose()
        {
            // Zero marks a handle that is already released or was never obtained, so repeated
            // Dispose calls destroy the native object only once.
            if (this.handle != IntPtr.Zero)
            {
                ExpaPDFObjectDestroyObject(this.handle);
            }
            // Clearing the field after destroying is what keeps a second Dispose, or the finalizer
            // after Dispose, from freeing it twice.
            this.handle = IntPtr.Zero;
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern Talvodor.Pdf.PDFObjectType ExpaPDFObjectGetType(IntPtr handle);

        /// <summary>
        /// returns the type of the object
        /// </summary>
        public Talvodor.Pdf.PDFObjectType Type
        {
            get
            {
                // The handle is passed as is, even after Dispose has set it to zero.
                return ExpaPDFObjectGetType(this.handle);
            }
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ExpaPDFObjectGetBooleanValue(IntPtr handle);

        /// <summary>
        /// returns the boolean value of the object
        /// </summary>
        public bool BooleanValue
        {
            get
            {
                return ExpaPDFObjectGetBooleanValue(this.handle);
            }
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int ExpaPDFObjectGetIntegerValue(IntPtr handle);

        /// <summary>
        /// returns the integer value of the object
        /// </summary>
        public int IntegerValue
        {
            get
            {
                return ExpaPDFObjectGetIntegerValue(this.handle);
            }
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern float ExpaPDFObjectGetRealValue(IntPtr handle);

        /// <summary>
        /// returns the floating point value of the object
        /// </summary>
        public float RealValue
        {
            get
            {
                return ExpaPDFObjectGetRealValue(this.handle);
            }
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaPDFObjectGetStringValue(IntPtr handle);

        /// <summary>
        /// returns the byte value of the object
        /// </summary>
        public byte[] StringValue
        {
            get
            {
                // The native call returns a pointer to a PDFByteArray descriptor, not the bytes
                // themselves. The bytes are read through its data and size fields.
                IntPtr marshalled = ExpaPDFObjectGetStringValue(this.handle);
                if (marshalled == IntPtr.Zero)
                {
                    return null;
                }
                Talvodor.Pdf.PDFByteArray rv = (Talvodor.Pdf.PDFByteArray)Marshal.PtrToStructure(marshalled, typeof(Talvodor.Pdf.PDFByteArray));
                // An empty string and a missing value both come back as null, never as a
                // zero-length array.
                if (rv.data == IntPtr.Zero || rv.size == 0)
                { // null value?
                    return null;
                }
                // The bytes are copied into managed memory, so the returned array does not depend
                // on the native buffer staying alive.
                byte[] result = new byte[rv.size];
                // size is cast to int for Marshal.Copy, which takes an int length.
                Marshal.Copy(rv.data, result, 0, (int)rv.size);
                return result;
            }
        }
        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaPDFObjectGetTextStringValueW(IntPtr handle);

        /// <summary>
        /// returns the text value of the object
        /// </summary>
        public string TextStringValue
        {
            get
            {
                IntPtr marshalled = ExpaPDFObjectGetTextStringValueW(this.handle);
                if (marshalled == IntPtr.Zero)
                {
                    return null;
                }
                // Reads UTF-16 up to the first null character.
                return Marshal.PtrToStringUni(marshalled);
            }
        }
        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaPDFObjectGetNameW(IntPtr handle);

        /// <summary>
        /// returns the name value of the object
        /// </summary>
        public string Name
        {
            get
            {
                IntPtr marshalled = ExpaPDFObjectGetNameW(this.handle);
                if (marshalled == IntPtr.Zero)
                {
                    return null;
                }
                return Marshal.PtrToStringUni(marshalled);
            }
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaPDFObjectGetEntryW(IntPtr handle, string key);
        /// <summary>
        /// gets a value from a PDFObject. Used to retrieve values from a dictionary.
        /// </summary>
        /// <param name="key">The key of the value to be retrieved</param>
        /// <returns>The value of the corresponding key or 'null'</returns>
        public PDFObject GetEntry(string key)
        {
            // The key is marshalled as a UTF-16 string because of CharSet.Unicode.
            IntPtr marshalled = ExpaPDFObjectGetEntryW(this.handle, key);
            if (marshalled == IntPtr.Zero)
            {
                return null;
            }
            // Every call wraps a new PDFObject that destroys its handle when disposed, so callers
            // should dispose each returned entry.
            return new PDFObject(marshalled);
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int ExpaPDFObjectGetBegin(IntPtr handle);
        /// <summary>
        /// returns the start iteration of an iteration over the entries of a PDFObject
        /// </summary>
        public int Begin
        {
            get
            {
                // Begin, GetNext and End form a cursor pattern: start at Begin, call GetNext until
                // the value equals End, and read GetKey or GetValue at each step.
                return ExpaPDFObjectGetBegin(this.handle);
            }
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int ExpaPDFObjectGetNext(IntPtr handle, int enumerator);
        /// <summary>
        /// moves the iteration forward
        /// </summary>
        /// <param name="enumerator">a value previously returned by Begin or GetNext</param>
        /// <returns>the rolling iterator value pointing to the next key and value pair</returns>
        public int GetNext(int enumerator)
        {
            // The enumerator is an opaque value from the native side. Only values returned by
            // Begin or GetNext for this same object should be passed.
            return ExpaPDFObjectGetNext(this.handle, enumerator);
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int ExpaPDFObjectGetEnd(IntPtr handle);
        /// <summary>
        /// returns the end temporary value that is a tag for the end of the iteration.
        /// </summary>
        public int End
        {
            get
            {
                return ExpaPDFObjectGetEnd(this.handle);
            }
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaPDFObjectGetKeyW(IntPtr handle, int enumerator);
        /// <summary>
        /// returns the key of the key and value pair at iterator position
        /// </summary>
        /// <param name="enumerator">value previously returned by Begin or GetNext</param>
        /// <returns>the key at iteration position</returns>
        public string GetKey(int enumerator)
        {
            IntPtr marshalled = ExpaPDFObjectGetKeyW(this.handle, enumerator);
            if (marshalled == IntPtr.Zero)
            {
                return null;
            }
            return Marshal.PtrToStringUni(marshalled);
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaPDFObjectGetValue(IntPtr handle, int enumerator);
        /// <summary>
        /// returns the value of the key and value pair at iterator position
        /// </summary>
        /// <param name="enumerator">value previouslys returned by Begin or GetNext</param>
        /// <returns>the value at iteration position</returns>
        public PDFObject GetValue(int enumerator)
        {
            IntPtr marshalled = ExpaPDFObjectGetValue(this.handle, enumerator);
            if (marshalled == IntPtr.Zero)
            {
                return null;
            }
            // As with GetEntry, the returned wrapper takes ownership of this handle and destroys
            // it when disposed.
            return new PDFObject(marshalled);
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int ExpaPDFObjectGetSize(IntPtr handle);
        /// <summary>
        /// returns the number of elements of a PDFObject
        /// </summary>
        public int Size
        {
            get
            {
                return ExpaPDFObjectGetSize(this.handle);
            }
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaPDFObjectGetElement(IntPtr handle, int ix);
        /// <summary>
        /// returns the element at the given index
        /// </summary>
        /// <param name="ix">the index of the element to be returned. Must be less than Size</param>
        /// <returns>the element at the given index</returns>
        public PDFObject GetElement(int ix)
        {
            // The index is passed through unchecked; 0 to Size - 1 are the documented valid
            // values.
            IntPtr marshalled = ExpaPDFObjectGetElement(this.handle, ix);
            if (marshalled == IntPtr.Zero)
            {
                return null;
            }
            return new PDFObject(marshalled);
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int ExpaPDFObjectGetObjNumber(IntPtr handle);
        /// <summary>
        /// returns the object number of a PDFObject.
        /// </summary>
        public int ObjNumber
        {
            get
            {
                return ExpaPDFObjectGetObjNumber(this.handle);
            }
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern Boolean ExpaPDFObjectGetStreamW(IntPtr handle, string fileName);
        /// <summary>
        /// return the decompressed content of the stream that's saved in file fileName.
        /// </summary>
        /// <param name="fileName">the file that the data is saved in</param>
        /// <returns>returns true if successful, false otherwise</returns>
        public Boolean GetStream(string fileName)
        {
            // The native side writes to the file itself. Failure is reported only through the
            // return value, never as an exception.
            return ExpaPDFObjectGetStreamW(this.handle, fileName);
        }

        [DllImport("PDFParser", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr ExpaPDFObjectGetStreamMem(IntPtr handle);
        /// <summary>
        /// returns the decompressed stream-date that are saved in a byte-array.
        /// </summary>
        public byte[] StreamMem
        {
            get
            {
                // Same descriptor layout as StringValue: an empty stream gives null, not an empty
                // array.
                IntPtr marshalled = ExpaPDFObjectGetStreamMem(this.handle);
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
}
