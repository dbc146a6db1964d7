using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Valsatia.GraphicsFormats;

/// <summary>
/// Exports a bitmap to a JPEG image (.jpg) through the native RawJpeg shared library.
/// </summary>
[Objo.Runtime.Abstractions.ObjoExport]
public class RawJpegExporter : IDisposable
{
    // the native RawJpeg instance pointer
    private nint instance;

    // ------------------ DynamicLibrary declaration ------------------

    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint RawJpeg_CreateExporter(nint handshake);

    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern long JpegExporter_GetQuality(nint instance);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern void JpegExporter_SetQuality(nint instance, long value);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern long JpegExporter_GetSmoothingFactor(nint instance);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern void JpegExporter_SetSmoothingFactor(nint instance, long value);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern byte JpegExporter_GetBaseline(nint instance);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern void JpegExporter_SetBaseline(nint instance, byte value);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern byte JpegExporter_GetProgressive(nint instance);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern void JpegExporter_SetProgressive(nint instance, byte value);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern byte JpegExporter_GetGrayscale(nint instance);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern void JpegExporter_SetGrayscale(nint instance, byte value);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern void JpegExporter_SaveToFile(nint instance, nint image, nint filePath, ref int error);
    [DllImport("libRawJpeg", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint JpegExporter_SaveToBytes(nint instance, nint image, ref int size, ref int error);

    /// <summary>
    /// Instantiates a new RawJpeg exporter.
    /// </summary>
    public RawJpegExporter()
    {
        // The native exporter is tied to the bitmap module by its handshake value, so both come
        // from the same loaded library.
        nint handle = RawJpeg_CreateExporter(RawBitmap.GetModuleHandshake());
        // A zero pointer means the native side could not create the exporter, and every property
        // and save call needs a live instance.
        if (handle == IntPtr.Zero)
            throw new Exception("Failed to create RawJpegExporter");

        instance = handle;
    }

    /// <summary>
    /// Releases the native exporter if it was not disposed.
    /// </summary>
    ~RawJpegExporter()
    {
        // The finalizer only frees the native object when Dispose was never called, because
        // Dispose clears the pointer.
        Release();
    }

    /// <summary>
    /// Frees the exporter.
    /// </summary>
    public void Dispose()
    {
        Release();
        // After an explicit release the finalizer has nothing left to free, so it is skipped.
        GC.SuppressFinalize(this);
    }

    private void Release()
    {
        // Clearing the pointer after the unref makes a second Dispose or a later finalizer a
        // no-op, so the object is never unreferenced twice.
        if (instance != IntPtr.Zero)
        {
            // The exporter is released through the shared bitmap reference counting instead of a
            // JPEG-specific free.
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
            // Each call builds a new information object holding the MIME type and six file
            // extensions.
            return new GraphicsFormatInformation("JPEG image", "public.image", "public.jpeg",
                new string[] { "image/jpeg" }, new string[] { "jpg", "jpeg", "jpe", "jif", "jfif", "jfi" });
        }
    }

    /// <summary>
    /// Set the quality of the generated JPEG file. Valid values are between 1 and 100. Default value is 75.
    /// </summary>
    public long Quality
    {
        get { return JpegExporter_GetQuality(instance); }
        set { JpegExporter_SetQuality(instance, value); }
    }

    /// <summary>
    /// Set the Smoothing Factor of the generated JPEG file. This is not a Blur or something. It's more of a Color Quantization. Default is 0.
    /// </summary>
    public long SmoothingFactor
    {
        get { return JpegExporter_GetSmoothingFactor(instance); }
        set { JpegExporter_SetSmoothingFactor(instance, value); }
    }

    /// <summary>
    /// If true, use only Baseline JPEG compression.
    /// </summary>
    public bool Baseline
    {
        get { return JpegExporter_GetBaseline(instance) != 0; }
        // The native flags are single bytes where any nonzero value means true, so the bool is
        // passed as 0 or 1.
        set { JpegExporter_SetBaseline(instance, (byte)(value ? 1 : 0)); }
    }

    /// <summary>
    /// If true, create Progressive JPEG files.
    /// </summary>
    public bool Progressive
    {
        get { return JpegExporter_GetProgressive(instance) != 0; }
        set { JpegExporter_SetProgressive(instance, (byte)(value ? 1 : 0)); }
    }

    /// <summary>
    /// If true, encode the picture as grayscale.
    /// </summary>
    public bool Grayscale
    {
        get { return JpegExporter_GetGrayscale(instance) != 0; }
        set { JpegExporter_SetGrayscale(instance, (byte)(value ? 1 : 0)); }
    }

    /// <summary>
    /// Save the Picture to a JPEG file.
    /// </summary>
    /// <param name="image">The Picture object to be saved</param>
    /// <param name="filePath">The File</param>
    public void SaveToFile(RawBitmap image, string filePath)
    {
        int error = 0;

        // The path is passed as UTF-8 and its pointer is only valid inside this callback, so the
        // save and error lookup happen within it.
        RawBitmapUtilities.StringToUtf8IntPtr(filePath, pathPtr =>
        {
            JpegExporter_SaveToFile(instance, image.DataPtr, pathPtr, ref error);
            if (error != 0)
            {
                // Code 1000 means the message is held on the instance instead of in the fixed
                // description table.
                if (error == 1000)
                {
                    nint spPtr = RawJpegImporter.RawJpeg_GetSpecialError(instance);
                    string spMsg = RawBitmapUtilities.IntPtrToStringUTF8(spPtr);

                    throw new Exception("Special error: " + spMsg);
                }
                else
                {
                    nint descPtr = RawJpegImporter.RawJpeg_GetErrorDescription(error);
                    string desc = RawBitmapUtilities.IntPtrToStringUTF8(descPtr);

                    throw new Exception(desc);
                }
            }
        });
    }

    /// <summary>
    /// Save the Picture to a JPEG file that is returned in a MemoryBlock.
    /// </summary>
    /// <param name="image">The Picture object to be saved</param>
    /// <returns>the Image data</returns>
    public byte[] SaveToMemoryBlock(RawBitmap image)
    {
        // Only this method checks for a null image; SaveToFile reads image.DataPtr with no check.
        if (image == null)
            throw new Exception("Image may not be null");

        int error = 0;
        int size = 0;

        // On success the native side sets size to the encoded length and returns a buffer that
        // this method must free.
        nint dataPtr = JpegExporter_SaveToBytes(instance, image.DataPtr, ref size, ref error);

        if (error != 0)
        {
            // A buffer returned with an error is freed before throwing so it is not leaked.
            if (dataPtr != IntPtr.Zero)
                RawBitmapUtilities.RawBitmap_FreeBuffer(dataPtr);

            if (error == 1000)
            {
                nint spPtr = RawJpegImporter.RawJpeg_GetSpecialError(instance);
                string spMsg = RawBitmapUtilities.IntPtrToStringUTF8(spPtr);

                throw new Exception("Special error: " + spMsg);
            }
            else
            {
                nint descPtr = RawJpegImporter.RawJpeg_GetErrorDescription(error);
                string desc = RawBitmapUtilities.IntPtrToStringUTF8(descPtr);

                throw new Exception(desc);
            }
        }

        byte[] memoryBlock = new byte[size];
        // The encoded bytes are copied into a managed array first, so the native buffer can be
        // freed before returning.
        Marshal.Copy(dataPtr, memoryBlock, 0, size);
        RawBitmapUtilities.RawBitmap_FreeBuffer(dataPtr);

        return memoryBlock;
    }
}
