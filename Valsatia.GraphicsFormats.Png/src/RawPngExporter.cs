/*
 * Wraps a native PNG encoder handle with settings properties and two save paths. Most setters
 * store the value in a managed field, which the getter returns, and then push it to the native
 * encoder; Gamma instead reads and writes the native object directly. The handle is created with a
 * module handshake in the constructor and unreferenced by Dispose or the finalizer. SaveToFile
 * writes a new file, and SaveToMemoryBlock returns a managed copy of a native-encoded buffer that
 * it frees afterwards.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Objo.Runtime.Abstractions;

namespace Valsatia.GraphicsFormats
{
    [ObjoExport]
    public class RawPngExporter : IDisposable
    {
        /// <summary>
        /// Native encoder handle, passed first to every native call the instance members make; set
        /// to zero by Release.
        /// </summary>
        private IntPtr instance;
        /// <summary>
        /// Managed mirror returned by CompressionLevel. The getter reports 6 until the setter runs,
        /// because the constructor does not send this value to native.
        /// </summary>
        private long compressionLevel = 6L;
        private bool ignoreAlphaChannel = false;
        /// <summary>
        /// Metadata mirrors start empty, and the constructor sends none of them to native; each
        /// reaches the encoder only through its property setter.
        /// </summary>
        private string title = "";
        private string author = "";
        private string description = "";
        private string software = "";
        private string copyright = "";
        private string disclaimer = "";
        private string warning = "";
        private string source = "";

        /// <summary>
        /// Maps a nonzero error code to a native UTF-8 description, decoded for exception messages.
        /// </summary>
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr RawPng_GetErrorDescription(int errorNumber);
        
        /// <summary>
        /// Returns a native buffer with its length in size; a null return means failure, with the
        /// code in error.
        /// </summary>
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr PngExporter_SaveToBytes(IntPtr instance, IntPtr image, ref int size, ref int error);

        // Native functions for RawPngExporter
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr RawPng_CreateExporter(IntPtr handshake);

        /// <summary>
        /// Receives the bool as byte 1 or 0.
        /// </summary>
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PngExporter_SetIgnoreAlphaChannel(IntPtr instance, byte value);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern double PngExporter_GetGamma(IntPtr instance);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PngExporter_SetGamma(IntPtr instance, double value);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PngExporter_SetCompressionLevel(IntPtr instance, long value);

        /// <summary>
        /// Each metadata setter receives the value as a UTF-8 string pointer that is valid only
        /// during the call.
        /// </summary>
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PngExporter_SetTitle(IntPtr instance, IntPtr value);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PngExporter_SetDescription(IntPtr instance, IntPtr value);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PngExporter_SetSoftware(IntPtr instance, IntPtr value);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PngExporter_SetCopyright(IntPtr instance, IntPtr value);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PngExporter_SetDisclaimer(IntPtr instance, IntPtr value);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PngExporter_SetWarning(IntPtr instance, IntPtr value);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PngExporter_SetSource(IntPtr instance, IntPtr value);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PngExporter_SetAuthor(IntPtr instance, IntPtr value);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void PngExporter_SaveToFile(IntPtr instance, IntPtr image, IntPtr nativePath, ref int error);

        /// <summary>
        /// Throws when the native constructor returns null, so a constructed exporter always holds
        /// a nonzero handle.
        /// </summary>
        public RawPngExporter()
        {
            IntPtr result = RawPng_CreateExporter(RawBitmap.GetModuleHandshake());
            if (result == IntPtr.Zero)
            {
                throw new Exception("Failed to create RawPngExporter");
            }
            this.instance = result;
        }

        ~RawPngExporter()
        {
            Release();
        }

        /// <summary>
        /// Release runs before finalization is suppressed, so the handle is unreferenced here and
        /// the finalizer never repeats it.
        /// </summary>
        public void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The zero check makes repeated Release calls harmless.
        /// </summary>
        private void Release()
        {
            if (this.instance != IntPtr.Zero)
            {
                RawBitmapUtilities.RawBitmap_UnRefObject(this.instance);
                this.instance = IntPtr.Zero;
            }
        }
        
        public static GraphicsFormatInformation Information => new GraphicsFormatInformation(
            "PNG Image",
            "public.image",
            "public.png",
            new[] { "image/png" },
            new[] { "png" }
        );

        /// <summary>
        /// The field is updated before the native call, so the getter reflects the last value set.
        /// </summary>
        public bool IgnoreAlphaChannel
        {
            get => ignoreAlphaChannel;
            set
            {
                ignoreAlphaChannel = value;
                PngExporter_SetIgnoreAlphaChannel(this.instance, value ? (byte)1 : (byte)0);
            }
        }

        public double Gamma
        {
            get => PngExporter_GetGamma(this.instance);
            set => PngExporter_SetGamma(this.instance, value);
        }

        /// <summary>
        /// No range check: any long is stored and forwarded as is.
        /// </summary>
        public long CompressionLevel
        {
            get => compressionLevel;
            set
            {
                compressionLevel = value;
                PngExporter_SetCompressionLevel(this.instance, value);
            }
        }

        /// <summary>
        /// The value is converted to UTF-8 and sent within the callback; the instance is copied to
        /// a local so the lambda captures only the pointer.
        /// </summary>
        public string Title
        {
            get => title;
            set
            {
                title = value;
                var instancePtr = this.instance;
                RawBitmapUtilities.StringToUtf8IntPtr(value, (valuePtr) =>
                {
                    PngExporter_SetTitle(instancePtr, valuePtr);
                });
            }
        }

        /// <summary>
        /// Same store-then-forward pattern as Title, using the native author setter.
        /// </summary>
        public string Author
        {
            get => author;
            set
            {
                author = value;
                var instancePtr = this.instance;
                RawBitmapUtilities.StringToUtf8IntPtr(value, (valuePtr) =>
                {
                    PngExporter_SetAuthor(instancePtr, valuePtr);
                });
            }
        }

        /// <summary>
        /// Same pattern as Title, using the native description setter.
        /// </summary>
        public string Description
        {
            get => description;
            set
            {
                description = value;
                var instancePtr = this.instance;
                RawBitmapUtilities.StringToUtf8IntPtr(value, (valuePtr) =>
                {
                    PngExporter_SetDescription(instancePtr, valuePtr);
                });
            }
        }

        /// <summary>
        /// Same pattern as Title, using the native software setter.
        /// </summary>
        public string Software
        {
            get => software;
            set
            {
                software = value;
                var instancePtr = this.instance;
                RawBitmapUtilities.StringToUtf8IntPtr(value, (valuePtr) =>
                {
                    PngExporter_SetSoftware(instancePtr, valuePtr);
                });
            }
        }

        public string Copyright
        {
            get => copyright;
            set
            {
                copyright = value;
                var instancePtr = this.instance;
                RawBitmapUtilities.StringToUtf8IntPtr(value, (valuePtr) =>
                {
                    PngExporter_SetCopyright(instancePtr, valuePtr);
                });
            }
        }

        /// <summary>
        /// Same pattern as Title, using the native disclaimer setter.
        /// </summary>
        public string Disclaimer
        {
            get => disclaimer;
            set
            {
                disclaimer = value;
                var instancePtr = this.instance;
                RawBitmapUtilities.StringToUtf8IntPtr(value, (valuePtr) =>
                {
                    PngExporter_SetDisclaimer(instancePtr, valuePtr);
                });
            }
        }

        /// <summary>
        /// Same pattern as Title, using the native warning setter.
        /// </summary>
        public string Warning
        {
            get => warning;
            set
            {
                warning = value;
                var instancePtr = this.instance;
                RawBitmapUtilities.StringToUtf8IntPtr(value, (valuePtr) =>
                {
                    PngExporter_SetWarning(instancePtr, valuePtr);
                });
            }
        }

        /// <summary>
        /// Same pattern as Title, using the native source setter.
        /// </summary>
        public string Source
        {
            get => source;
            set
            {
                source = value;
                var instancePtr = this.instance;
                RawBitmapUtilities.StringToUtf8IntPtr(value, (valuePtr) =>
                {
                    PngExporter_SetSource(instancePtr, valuePtr);
                });
            }
        }

        /// <summary>
        /// Refuses any existing file or directory at the path. The native save and its error check
        /// run inside the UTF-8 path callback.
        /// </summary>
        public void SaveToFile(RawBitmap image, string filePath)
        {
            if (File.Exists(filePath) || Directory.Exists(filePath))
            {
                throw new Exception("File already exists");
            }
            
            // Captured by the lambda so the native write through ref error is seen by the check.
            int error = 0;
            var instancePtr = this.instance;
            RawBitmapUtilities.StringToUtf8IntPtr(filePath, (filePathPtr) =>
            {
                PngExporter_SaveToFile(instancePtr, image.DataPtr, filePathPtr, ref error);
                if (error != 0)
                {
                    throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawPng_GetErrorDescription(error)));
                }
            });
        }

        /// <summary>
        /// A null image is rejected before any native call. A null buffer means failure; otherwise
        /// size bytes are copied into a managed array, for example a size of 2048 gives a 2048-byte
        /// array.
        /// </summary>
        public byte[] SaveToMemoryBlock(RawBitmap image)
        {
            if (image == null)
            {
                throw new Exception("Image may not be null");
            }
            int size = 0;
            int error = 0;
            IntPtr ptr = PngExporter_SaveToBytes(this.instance, image.DataPtr, ref size, ref error);
            if (ptr == IntPtr.Zero)
            {
                throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawPng_GetErrorDescription(error)));
            }
            byte[] array = new byte[size];
            Marshal.Copy(ptr, array, 0, size);
            // Freed only after the copy, because the returned array must not depend on native
            // memory.
            RawBitmapUtilities.RawBitmap_FreeBuffer(ptr);
            return array;
        }
    }
}
