using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Valsatia.GraphicsFormats;

/// <summary>
/// Imports a bitmap from a JPEG image (.jpg) through the native RawJpeg shared library.
/// </summary>
[Objo.Runtime.Abstractions.ObjoExport]
public class RawJpegImporter : IDisposable
{
    // the native RawJpeg instance pointer
    private nint instance;

    // ------------------ DynamicLibrary declaration ------------------

    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint RawJpeg_CreateImporter(nint handshake);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint RawJpeg_GetSpecialError(nint instance);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint RawJpeg_GetErrorDescription(int error);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern byte JpegImporter_GetGrayscale(nint instance);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern void JpegImporter_SetGrayscale(nint instance, byte value);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint JpegImporter_OpenFromFile(nint instance, nint path, ref int error);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint JpegImporter_OpenFromBytes(nint instance, nint data, int size, ref int error);

    /// <summary>
    /// Instantiates a new RawJpeg importer.
    /// </summary>
    public RawJpegImporter()
    {
        // The importer is created with the same module handshake as the exporter and bitmaps.
        nint handle = RawJpeg_CreateImporter(RawBitmap.GetModuleHandshake());
        if (handle == IntPtr.Zero)
            throw new Exception("Failed to create RawJpegImporter");

        instance = handle;
    }

    /// <summary>
    /// Releases the native importer if it was not disposed.
    /// </summary>
    ~RawJpegImporter()
    {
        Release();
    }

    /// <summary>
    /// Frees the importer.
    /// </summary>
    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }

    private void Release()
    {
        // Clearing the pointer after the unref keeps Dispose and the finalizer from releasing it
        // twice.
        if (instance != IntPtr.Zero)
        {
            RawBitmapUtilities.RawBitmap_UnRefObject(instance);
            instance = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Gets the JPEG file information.
    /// </summary>
    public static GraphicsFormatInformation Information
    {
        get
        {
            return new GraphicsFormatInformation("JPEG image", "public.image", "public.jpeg",
                new string[] { "image/jpeg" }, new string[] { "jpg", "jpeg", "jpe", "jif", "jfif", "jfi" });
        }
    }

    /// <summary>
    /// If true, decode the picture as grayscale.
    /// </summary>
    public bool Grayscale
    {
        get { return JpegImporter_GetGrayscale(instance) != 0; }
        set { JpegImporter_SetGrayscale(instance, (byte)(value ? 1 : 0)); }
    }

    /// <summary>
    /// Open a JPEG file and Decompress it to return the image.
    /// </summary>
    /// <param name="filePath">This is the file path to the JPEG file</param>
    /// <returns>the RawBitmap</returns>
    public RawBitmap OpenFromFile(string filePath)
    {
        // Missing files and directories are rejected before the native call with clearer messages
        // than the codec's error codes.
        if (!File.Exists(filePath))
            throw new Exception("File not found: " + filePath);

        FileAttributes attr = File.GetAttributes(filePath);
        if (attr.HasFlag(FileAttributes.Directory))
            throw new Exception("Path is a directory: " + filePath);

        int error = 0;
        IntPtr imagePtr = IntPtr.Zero;

        // The UTF-8 path pointer lives only for this callback, so the decoded image pointer is
        // captured in the outer variable.
        RawBitmapUtilities.StringToUtf8IntPtr(filePath, pathPtr =>
        {
            imagePtr = JpegImporter_OpenFromFile(instance, pathPtr, ref error);

            if (error != 0)
            {
                if (error == 1000)
                {
                    nint spPtr = RawJpeg_GetSpecialError(instance);
                    string spMsg = RawBitmapUtilities.IntPtrToStringUTF8(spPtr);

                    // Importer special errors are thrown with the bare message, while the exporter
                    // adds a "Special error: " prefix.
                    throw new Exception(spMsg);
                }
                else
                {
                    nint descPtr = RawJpeg_GetErrorDescription(error);
                    string desc = RawBitmapUtilities.IntPtrToStringUTF8(descPtr);

                    throw new Exception(desc);
                }
            }
        });

        // A zero image with no error code still counts as failure, so a null bitmap is never
        // wrapped.
        if (imagePtr == IntPtr.Zero)
            throw new Exception("Failed to open file from path: " + filePath);

        // The native image pointer is handed to the returned RawBitmap.
        return RawBitmap.FromIntPtr(imagePtr);
    }

    /// <summary>
    /// Open a JPEG image from a buffer and Decompress it to return the image.
    /// </summary>
    /// <remarks>
    /// The file read in buffer must be a valid JPEG file to be supported.
    /// </remarks>
    /// <param name="data">These are the bytes from the JPEG file</param>
    /// <returns>the RawBitmap</returns>
    public RawBitmap OpenFromMemoryBlock(byte[] data)
    {
        int error = 0;
        IntPtr imagePtr = IntPtr.Zero;

        unsafe
        {
            // Pinning keeps the array from moving while the native decoder reads it; the pointer
            // is valid only inside the fixed block.
            fixed (byte* pData = data)
            {
                // A null data array throws at data.Length before the decoder is called.
                imagePtr = JpegImporter_OpenFromBytes(instance, (nint)pData, data.Length, ref error);
            }
        }

        if (error != 0)
        {
            if (error == 1000)
            {
                nint spPtr = RawJpeg_GetSpecialError(instance);
                string spMsg = RawBitmapUtilities.IntPtrToStringUTF8(spPtr);

                throw new Exception(spMsg);
            }
            else
            {
                nint descPtr = RawJpeg_GetErrorDescription(error);
                string desc = RawBitmapUtilities.IntPtrToStringUTF8(descPtr);

                throw new Exception(desc);
            }
        }

        // The decoder may report no error yet return no image, so that case is also turned into an
        // exception.
        if (imagePtr == IntPtr.Zero)
            throw new Exception("Failed to open image from buffer");

        return RawBitmap.FromIntPtr(imagePtr);
    }
}
