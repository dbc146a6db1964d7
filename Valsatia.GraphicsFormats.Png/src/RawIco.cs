/*
 * Wraps a native ICO encoder and a native ICO decoder in two disposable classes. Each class holds
 * one native object handle, created with a module handshake in its constructor and released
 * through an unref call from both Dispose and the finalizer. The exporter either collects bitmaps
 * with AddBitmap and then writes them all to a file or byte array, or encodes a single bitmap
 * directly. The importer decodes one image from a file or byte array, optionally chosen by
 * directory index. Native failures come back as a nonzero error code or a null pointer, and are
 * raised as exceptions carrying the library's error description.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Objo.Runtime.Abstractions;

namespace Valsatia.GraphicsFormats
{
    [ObjoExport]
    public class RawIcoExporter : IDisposable
    {
        /// <summary>
        /// Native exporter handle, passed as the first argument of every native call made by the
        /// instance members; nonzero after a successful constructor and set to zero by Release.
        /// </summary>
        private IntPtr instance;

        /// <summary>
        /// Maps a nonzero error code to a native UTF-8 string pointer, which the save methods
        /// decode with IntPtrToStringUTF8 to build their exception message.
        /// </summary>
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr RawPng_GetErrorDescription(int errorNumber);

        // Native method imports
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr RawIco_CreateExporter(IntPtr handshake);

        /// <summary>
        /// Returns a native buffer holding the encoded file, with its length written to size; a
        /// null return signals failure, and error then holds the code.
        /// </summary>
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr IcoExporter_SaveToBytes(IntPtr instance, IntPtr image, ref int size, ref int error);

        // Gamma property
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern double IcoExporter_Gamma(IntPtr instance);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void IcoExporter_SetGamma(IntPtr instance, double value);

        // AddBitmap method
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void IcoExporter_AddBitmap(IntPtr instance, IntPtr image, byte wantPNG);

        /// <summary>
        /// Writes all bitmaps previously passed to IcoExporter_AddBitmap to the path given as a
        /// UTF-8 pointer, reporting failure only through error.
        /// </summary>
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void IcoExporter_SaveBitmapsToFile(IntPtr instance, IntPtr filePath, ref int error);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void IcoExporter_SaveToFile(IntPtr instance, IntPtr image, IntPtr filePath, ref int error);

        /// <summary>
        /// Bytes counterpart of IcoExporter_SaveBitmapsToFile; the returned buffer is freed with
        /// RawBitmap_FreeBuffer after copying.
        /// </summary>
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr IcoExporter_SaveBitmapsToBytes(IntPtr instance, ref int size, ref int error);

        /// <summary>
        /// Throws when the native constructor returns null, so a constructed object always starts
        /// with a nonzero handle.
        /// </summary>
        public RawIcoExporter()
        {
            IntPtr result = RawIco_CreateExporter(RawBitmap.GetModuleHandshake());
            if (result == IntPtr.Zero)
            {
                throw new Exception("Failed to create RawIcoExporter");
            }
            this.instance = result;
        }
        
        /// <summary>
        /// Runs Release only when Dispose was never called, because Dispose suppresses
        /// finalization.
        /// </summary>
        ~RawIcoExporter()
        {
            Release();
        }
        
        public void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// The zero check and reset make repeated calls harmless, so the handle is unreferenced at
        /// most once.
        /// </summary>
        private void Release()
        {
            if (this.instance != IntPtr.Zero)
            {
                RawBitmapUtilities.RawBitmap_UnRefObject(this.instance);
                this.instance = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Builds a new description object on each access; the importer reports the same values.
        /// </summary>
        public static GraphicsFormatInformation Information => new GraphicsFormatInformation(
            "Windows icon",
            "public.image",
            "com.microsoft.ico",
            new[] { "image/x-icon" },
            new[] { "ico" }
        );

        /// <summary>
        /// Not cached: both accessors go straight to the native object.
        /// </summary>
        public double Gamma
        {
            get => IcoExporter_Gamma(this.instance);
            set => IcoExporter_SetGamma(this.instance, value);
        }
        
        /// <summary>
        /// Checks run in order and stop at the first failure. For example, 0x16 fails as too small,
        /// 257x16 as too large, and 256x256 passes; a CMYK image or one whose depth is not 8 is
        /// also rejected.
        /// </summary>
        public void AddBitmap(RawBitmap image, bool usePNG)
        {
            if (image == null)
            {
                throw new Exception("Cannot add nil bitmap to ICO file");
            }
            if (image.Width < 1 || image.Height < 1)
            {
                throw new Exception("Image too small");
            }
            if (image.Width > 256 || image.Height > 256)
            {
                throw new Exception("Image too large");
            }
            if (image.ColorSpace == ColorSpaces.CMYK)
            {
                throw new Exception("Image may not be in CMYK color space");
            }
            if (image.Depth != 8)
            {
                throw new Exception("Image must be 8 bits per channel");
            }
            // The flag crosses the boundary as byte 1 or 0.
            IcoExporter_AddBitmap(this.instance, image.DataPtr, usePNG ? (byte)1 : (byte)0);
        }
        
        /// <summary>
        /// Refuses any existing file or directory at the path, so an existing file is never
        /// overwritten.
        /// </summary>
        public void SaveBitmapsToFile(string filePath)
        {
            if (File.Exists(filePath) || Directory.Exists(filePath))
            {
                throw new Exception("File already exists");
            }
            
            // Captured by the lambda, so the native write through ref error is visible to the
            // check inside the callback.
            int error = 0;
            // Copied into a local so the lambda captures the pointer value rather than the object.
            var instancePtr = this.instance;
            // The native call and its error check both run inside the callback, while the UTF-8
            // path pointer is alive.
            RawBitmapUtilities.StringToUtf8IntPtr(filePath, (filePathPtr) =>
            {
                IcoExporter_SaveBitmapsToFile(instancePtr, filePathPtr, ref error);
                if (error != 0)
                {
                    throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawPng_GetErrorDescription(error)));
                }
            });
        }
        
        /// <summary>
        /// Single-image counterpart of SaveBitmapsToFile, with the same path checks and error
        /// handling; it does not use bitmaps added earlier.
        /// </summary>
        public void SaveToFile(RawBitmap image, string filePath)
        {
            if (image == null)
            {
                throw new Exception("Image may not be nil");
            }
            if (File.Exists(filePath) || Directory.Exists(filePath))
            {
                throw new Exception("File already exists");
            }
            
            int error = 0;
            var instancePtr = this.instance;
            RawBitmapUtilities.StringToUtf8IntPtr(filePath, (filePathPtr) =>
            {
                IcoExporter_SaveToFile(instancePtr, image.DataPtr, filePathPtr, ref error);
                if (error != 0)
                {
                    throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawPng_GetErrorDescription(error)));
                }
            });
        }

        /// <summary>
        /// Failure is detected by a null buffer rather than by the error code. On success, a size
        /// of 1150 yields a 1150-byte managed array.
        /// </summary>
        public byte[] SaveBitmapsToMemoryBlock()
        {
            int size = 0;
            int error = 0;
            IntPtr ptr = IcoExporter_SaveBitmapsToBytes(this.instance, ref size, ref error);
            if (ptr == IntPtr.Zero)
            {
                throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawPng_GetErrorDescription(error)));
            }
            byte[] array = new byte[size];
            Marshal.Copy(ptr, array, 0, size);
            // Freed only after Marshal.Copy, because the managed array must hold its own copy
            // before the native buffer goes away.
            RawBitmapUtilities.RawBitmap_FreeBuffer(ptr);
            return array;
        }
        
        /// <summary>
        /// Same copy-then-free sequence as SaveBitmapsToMemoryBlock, but for one image passed in
        /// directly.
        /// </summary>
        public byte[] SaveToMemoryBlock(RawBitmap image)
        {
            if (image == null)
            {
                throw new Exception("Image may not be nil");
            }
            int size = 0;
            int error = 0;
            IntPtr ptr = IcoExporter_SaveToBytes(this.instance, image.DataPtr, ref size, ref error);
            if (ptr == IntPtr.Zero)
            {
                throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawPng_GetErrorDescription(error)));
            }
            byte[] array = new byte[size];
            Marshal.Copy(ptr, array, 0, size);
            RawBitmapUtilities.RawBitmap_FreeBuffer(ptr);
            return array;
        }
    }

    [ObjoExport]
    public class RawIcoImporter : IDisposable
    {
        /// <summary>
        /// Native importer handle; lifetime rules match the exporter's handle.
        /// </summary>
        private IntPtr instance;

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr RawPng_GetErrorDescription(int errorNumber);

        // Native method imports
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr RawIco_CreateImporter(IntPtr handshake);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern double IcoImporter_Gamma(IntPtr instance);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void IcoImporter_SetGamma(IntPtr instance, double value);

        /// <summary>
        /// Both directory indexes come straight from the native importer on each read.
        /// </summary>
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern long IcoImporter_CurrentDirectoryIndex(IntPtr instance);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern long IcoImporter_LastDirectoryIndex(IntPtr instance);

        // Native functions for RawIcoImporter
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr RawIco_OpenFromFile(IntPtr instance, IntPtr filePath, long directoryIndex, ref int error);

        /// <summary>
        /// Same as RawIco_OpenFromFile but without a directory index argument.
        /// </summary>
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr RawIco_OpenFromFile2(IntPtr instance, IntPtr filePath, ref int error);

        /// <summary>
        /// Takes the directory index as int, whereas the file variant takes long.
        /// </summary>
        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr RawIco_OpenFromBytes(IntPtr instance, IntPtr data, int size, int directoryIndex, ref int error);

        [DllImport("libRawPng", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr RawIco_OpenFromBytes2(IntPtr instance, IntPtr data, int size, ref int error);

        /// <summary>
        /// Throws when the native constructor returns null, so a constructed importer starts with a
        /// nonzero handle.
        /// </summary>
        public RawIcoImporter()
        {
            IntPtr result = RawIco_CreateImporter(RawBitmap.GetModuleHandshake());
            if (result == IntPtr.Zero)
            {
                throw new Exception("Failed to create RawIcoImporter");
            }
            this.instance = result;
        }
        
        ~RawIcoImporter()
        {
            Release();
        }
        
        public void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Idempotent through the zero check, like the exporter's Release.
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
            "Windows icon",
            "public.image",
            "com.microsoft.ico",
            new[] { "image/x-icon" },
            new[] { "ico" }
        );

        public double Gamma
        {
            get => IcoImporter_Gamma(this.instance);
            set => IcoImporter_SetGamma(this.instance, value);
        }
        
        public long CurrentDirectoryIndex => IcoImporter_CurrentDirectoryIndex(this.instance);
        
        public long LastDirectoryIndex => IcoImporter_LastDirectoryIndex(this.instance);
        
        // OpenFromFile method with directoryIndex
        public RawBitmap OpenFromFile(string filePath, int directoryIndex)
        {
            // The path must name an existing file; otherwise the exception message includes the
            // path.
            if (!File.Exists(filePath))
            {
                throw new Exception("File not found: " + filePath);
            }
            
            FileAttributes attributes = File.GetAttributes(filePath);
            if (attributes.HasFlag(FileAttributes.Directory))
            {
                throw new Exception("Path is a directory: " + filePath);
            }
            
            // Declared outside the callback so the lambda can assign it and RawBitmap.FromIntPtr
            // can wrap it after the callback returns.
            IntPtr result = IntPtr.Zero;
            var instancePtr = this.instance;
            RawBitmapUtilities.StringToUtf8IntPtr(filePath, (filePathPtr) =>
            {
                int error = 0;
                result = RawIco_OpenFromFile(instancePtr, filePathPtr, directoryIndex, ref error);
                // The error code is checked before the null result, so a native error description
                // takes priority over the generic message.
                if (error != 0)
                {
                    throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawPng_GetErrorDescription(error)));
                }
                if (result == IntPtr.Zero)
                {
                    throw new Exception("Failed to open file from path: " + filePath);
                }
            });
            
            // Wraps the returned native bitmap pointer in a managed RawBitmap.
            return RawBitmap.FromIntPtr(result);
        }
        
        // OpenFromFile method without directoryIndex
        public RawBitmap OpenFromFile(string filePath)
        {
            // Same checks and flow as the indexed overload; only the native entry point differs.
            if (!File.Exists(filePath))
            {
                throw new Exception("File not found: " + filePath);
            }
            
            FileAttributes attributes = File.GetAttributes(filePath);
            if (attributes.HasFlag(FileAttributes.Directory))
            {
                throw new Exception("Path is a directory: " + filePath);
            }
            
            IntPtr result = IntPtr.Zero;
            var instancePtr = this.instance;
            RawBitmapUtilities.StringToUtf8IntPtr(filePath, (filePathPtr) =>
            {
                int error = 0;
                result = RawIco_OpenFromFile2(instancePtr, filePathPtr, ref error);
                if (error != 0)
                {
                    throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawPng_GetErrorDescription(error)));
                }
                if (result == IntPtr.Zero)
                {
                    throw new Exception("Failed to open file from path: " + filePath);
                }
            });
            
            return RawBitmap.FromIntPtr(result);
        }
        
        // OpenFromMemoryBlock method with directoryIndex
        public unsafe RawBitmap OpenFromMemoryBlock(byte[] data, int directoryIndex)
        {
            // The fixed block pins the array so the collector cannot move it while native code
            // reads it; the pointer is valid only inside the block. For a null or empty array,
            // fixed yields a null pointer, and a null array then throws at data.Length.
            IntPtr result = IntPtr.Zero;
            fixed (byte* ptr = data)
            {
                int error = 0;
                result = RawIco_OpenFromBytes(this.instance, (IntPtr)ptr, data.Length, directoryIndex, ref error);
                // Error code first, then null result, as in the file overloads.
                if (error != 0)
                {
                    throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawPng_GetErrorDescription(error)));
                }
                if (result == IntPtr.Zero)
                {
                    throw new Exception("Failed to open ICO from byte array with directory index: " + directoryIndex);
                }
            }
            
            return RawBitmap.FromIntPtr(result);
        }
        
        // OpenFromMemoryBlock method without directoryIndex
        public unsafe RawBitmap OpenFromMemoryBlock(byte[] data)
        {
            // Same pinning and checks as the indexed overload, calling the entry point without an
            // index.
            IntPtr result = IntPtr.Zero;
            fixed (byte* ptr = data)
            {
                int error = 0;
                result = RawIco_OpenFromBytes2(this.instance, (IntPtr)ptr, data.Length, ref error);
                if (error != 0)
                {
                    throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawPng_GetErrorDescription(error)));
                }
                if (result == IntPtr.Zero)
                {
                    throw new Exception("Failed to open ICO from byte array.");
                }
            }
            
            return RawBitmap.FromIntPtr(result);
        }
    }
}
