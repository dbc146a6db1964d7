using System;
using System.IO;
using System.Runtime.InteropServices;
using Objo.Runtime.Abstractions;

namespace Valsatia.GraphicsFormats;

/// <summary>
/// Imports PNG images using the native RawPng library.
/// </summary>
[ObjoExport]
public class RawPngImporter : IDisposable
{
    /// <summary>
    /// Handle to the native importer; zero means it is not created or already released.
    /// </summary>
    private nint _instance;

    #region native

    /// <summary>
    /// The metadata getters return UTF-8 strings that are converted with IntPtrToStringUTF8, which
    /// is why the wrapper properties are nullable.
    /// </summary>
    [DllImport("libRawPng", EntryPoint = "PngImporter_GetTitle", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint PngImporter_GetTitle(nint instance);

    [DllImport("libRawPng", EntryPoint = "RawImporter_OpenFromFile", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint RawImporter_OpenFromFile(nint instance, nint nativePath, ref int error);

    [DllImport("libRawPng", EntryPoint = "RawImporter_OpenFromBytes", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint RawImporter_OpenFromBytes(nint instance, nint data, int size, ref int error);

    [DllImport("libRawPng", EntryPoint = "PngImporter_GetDisclaimer", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint PngImporter_GetDisclaimer(nint instance);

    [DllImport("libRawPng", EntryPoint = "PngImporter_GetAuthor", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint PngImporter_GetAuthor(nint instance);

    [DllImport("libRawPng", EntryPoint = "PngImporter_GetDescription", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint PngImporter_GetDescription(nint instance);

    [DllImport("libRawPng", EntryPoint = "PngImporter_GetSoftware", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint PngImporter_GetSoftware(nint instance);

    [DllImport("libRawPng", EntryPoint = "PngImporter_GetCopyright", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint PngImporter_GetCopyright(nint instance);

    /// <summary>
    /// Returns zero when the importer cannot be created.
    /// </summary>
    [DllImport("libRawPng", EntryPoint = "RawPng_CreateImporter", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint RawPng_CreateImporter(nint handshake);

    [DllImport("libRawPng", EntryPoint = "PngImporter_GetForce8bitDepth", CallingConvention = CallingConvention.Cdecl)]
    internal static extern byte PngImporter_GetForce8bitDepth(nint instance);

    [DllImport("libRawPng", EntryPoint = "PngImporter_SetForce8bitDepth", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void PngImporter_SetForce8bitDepth(nint instance, byte value);

    [DllImport("libRawPng", EntryPoint = "PngImporter_GetWarning", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint PngImporter_GetWarning(nint instance);

    [DllImport("libRawPng", EntryPoint = "PngImporter_GetSource", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint PngImporter_GetSource(nint instance);

    [DllImport("libRawPng", EntryPoint = "PngImporter_GetGamma", CallingConvention = CallingConvention.Cdecl)]
    internal static extern double PngImporter_GetGamma(nint instance);

    [DllImport("libRawPng", EntryPoint = "PngImporter_SetGamma", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void PngImporter_SetGamma(nint instance, double value);

    /// <summary>
    /// Maps a native error number to a UTF-8 message for the exceptions thrown below.
    /// </summary>
    [DllImport("libRawPng", EntryPoint = "RawPng_GetErrorDescription", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint RawPng_GetErrorDescription(int errorNumber);

    /// <summary>
    /// Returns a non-zero pointer on success; the header values come back through the ref
    /// arguments, and error is non-zero on failure.
    /// </summary>
    [DllImport("libRawPng", EntryPoint = "PngImporter_ReadHeaderFile", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint PngImporter_ReadHeaderFile(nint instance, nint nativePath, ref long outWidth, ref long outHeight, ref byte outHasAlphaChannel, ref byte outHasPalette, ref long outDepth, ref byte outLossyFormat, ref int error);

    #endregion native

    /// <summary>
    /// Initializes a new instance of the <see cref="RawPngImporter"/> class.
    /// </summary>
    /// <exception cref="Exception">Thrown when the importer cannot be created.</exception>
    public RawPngImporter()
    {
        // The module handshake from RawBitmap is passed so the importer is created against the
        // same native module that RawBitmap.FromIntPtr later wraps.
        var result = RawPng_CreateImporter(RawBitmap.GetModuleHandshake());
        // A null handle means the native side refused to create the importer; no wrapper is built
        // around it.
        if (result == nint.Zero)
            throw new Exception("Failed to create RawPngImporter");

        _instance = result;
    }
    /// <summary>
    /// Finalizes the instance.
    /// </summary>
    ~RawPngImporter()
    {
        // Runs when Dispose was never called, so the native reference is still dropped.
        Release();
    }
    /// <summary>
    /// Disposes the instance and releases native resources.
    /// </summary>
    public void Dispose()
    {
        Release();
        // The native reference is already dropped, so the finalizer would have nothing to do.
        GC.SuppressFinalize(this);
    }


    void Release()
    {
        if (_instance != nint.Zero)
        {
            // The native importer is reference counted, so it is released by dropping this
            // wrapper's reference rather than by freeing it directly.
            RawBitmapUtilities.RawBitmap_UnRefObject(_instance);
            // Clearing the handle makes Release idempotent, so Dispose followed by the finalizer,
            // or repeated Dispose calls, unref only once.
            _instance = nint.Zero;
        }
    }

    /// <summary>
    /// Gets information about supported image submission types.
    /// </summary>
    public static GraphicsFormatInformation Information => new GraphicsFormatInformation(
        "PNG Image",
        "public.image",
        "public.png",
        new[] { "image/png" },
        new[] { "png" }
    );

    #region api

    /// <summary>
    /// Gets or sets the gamma value used when reading PNG files.
    /// </summary>
    public double Gamma
    {
        // After Dispose the handle is zero and is still passed through, so gamma and all other
        // accessors should be used only on an undisposed instance.
        get => PngImporter_GetGamma(_instance);
        set => PngImporter_SetGamma(_instance, value);
    }

    /// <summary>
    /// Gets the PNG title metadata.
    /// </summary>
    public string? Title => RawBitmapUtilities.IntPtrToStringUTF8(PngImporter_GetTitle(_instance));

    /// <summary>
    /// Gets the PNG author metadata.
    /// </summary>
    public string? Author => RawBitmapUtilities.IntPtrToStringUTF8(PngImporter_GetAuthor(_instance));

    /// <summary>
    /// Gets the PNG description metadata.
    /// </summary>
    public string? Description => RawBitmapUtilities.IntPtrToStringUTF8(PngImporter_GetDescription(_instance));

    /// <summary>
    /// Gets the software metadata field from the PNG.
    /// </summary>
    public string? Software => RawBitmapUtilities.IntPtrToStringUTF8(PngImporter_GetSoftware(_instance));

    /// <summary>
    /// Gets the PNG copyright metadata.
    /// </summary>
    public string? Copyright => RawBitmapUtilities.IntPtrToStringUTF8(PngImporter_GetCopyright(_instance));

    /// <summary>
    /// Gets the PNG disclaimer metadata.
    /// </summary>
    public string? Disclaimer => RawBitmapUtilities.IntPtrToStringUTF8(PngImporter_GetDisclaimer(_instance));

    /// <summary>
    /// Gets the PNG warning metadata.
    /// </summary>
    public string? Warning => RawBitmapUtilities.IntPtrToStringUTF8(PngImporter_GetWarning(_instance));

    /// <summary>
    /// Gets the source metadata from the PNG file.
    /// </summary>
    public string? Source => RawBitmapUtilities.IntPtrToStringUTF8(PngImporter_GetSource(_instance));

    /// <summary>
    /// Gets or sets whether 16-bit PNG data is forced to 8-bit.
    /// </summary>
    public bool Force8bitDepth
    {
        // Any non-zero byte reads as true.
        get => PngImporter_GetForce8bitDepth(_instance) != 0;
        // Writes exactly 0 or 1 so the native flag never holds another value.
        set => PngImporter_SetForce8bitDepth(_instance, (byte)(value ? 1 : 0));
    }

    /// <summary>
    /// Opens a PNG image from the given file path.
    /// </summary>
    /// <param name="filePath">Filename of the file to read.</param>
    /// <returns>Returns the decoded image.</returns>
    /// <exception cref="Exception">Thrown when the file cannot be opened or decoding fails.</exception>
    public RawBitmap OpenFromFile(string filePath)
    {
        // These checks run before any native call so that a missing file or a directory gives a
        // readable message instead of a native error code.
        if (!File.Exists(filePath))
            throw new Exception("File not found: " + filePath);

        var attr = File.GetAttributes(filePath);

        if (attr.HasFlag(FileAttributes.Directory))
            throw new Exception("Path is a directory: " + filePath);

        int error = 0;

        nint output = nint.Zero;
        RawBitmapUtilities.StringToUtf8IntPtr(filePath,
           (pathPtr) =>
           {
              // The path pointer is valid only inside this callback, so the native call has to
              // happen here and not after StringToUtf8IntPtr returns.
              output = RawImporter_OpenFromFile(_instance, pathPtr, ref error);
              if (error != 0)
                  throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawPng_GetErrorDescription(error))!);

              if (output == nint.Zero)
                  throw new Exception("Failed to open file from path: " + filePath); 
          });

        // Reached only when the callback ran without throwing, so output is non-zero here.
        return RawBitmap.FromIntPtr(output);
    }

    /// <summary>
    /// Opens a PNG from a memory buffer.
    /// </summary>
    /// <param name="data">The PNG image data buffer.</param>
    /// <returns>Returns the decoded image.</returns>
    public RawBitmap OpenFromMemoryBlock(byte[] data)
    {
        int error = 0;

        nint output = nint.Zero;
        unsafe
        {
            // The array stays pinned only inside this block, so the native call must finish
            // reading the bytes before it ends. A null or empty array gives a null pointer with
            // length zero.
            fixed (byte* ptr = data)
            {
              output = RawImporter_OpenFromBytes(_instance, (nint)ptr, data.Length, ref error);
              if (error != 0)
                  throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawPng_GetErrorDescription(error))!);

              if (output == nint.Zero)
                  throw new Exception("Failed to open from byte array");
            }
        }

        return RawBitmap.FromIntPtr(output);
    }
    /// <summary>
    /// Reads the header metadata of a PNG file.
    /// </summary>
    /// <param name="path">The PNG file path.</param>
    /// <returns>A <see cref="RawBitmapDescription"/> with PNG properties.</returns>
    public RawBitmapDescription ReadHeader(string path)
    {
        int error = 0;
        long width = 0;
        long height = 0;
        byte hasAlphaChannel = 0;
        byte hasPalette = 0;
        long depth = 0;
        byte lossyFormat = 0;

        nint output = nint.Zero;
        RawBitmapUtilities.StringToUtf8IntPtr(path,
           (pathPtr) =>
           {
              // The native reader fills every ref argument in place; hasPalette is read here but
              // not carried into the returned description.
              output = PngImporter_ReadHeaderFile(_instance, pathPtr, ref width, ref height, ref hasAlphaChannel, ref hasPalette, ref depth, ref lossyFormat, ref error);
              if (error != 0)
                  throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawPng_GetErrorDescription(error))!);

              if (output == nint.Zero)
                  throw new Exception("Failed to open file from path: " + path);
          });

        // Byte flags from the native side count as true for any non-zero value, not just 1.
        return new (width, height, depth, hasAlphaChannel != 0, lossyFormat != 0);
    } 
    #endregion api
}
