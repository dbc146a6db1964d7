/*
 * Wraps a native WebP decoder handle and turns WebP data, from a path or from a byte array, into
 * either a full RawBitmap or only a RawBitmapDescription read from the header. File methods
 * validate the path in .NET first, then pass a UTF-8 copy of the path and the file length to the
 * native call. Byte methods pin the array and pass its address and length. Native error codes
 * become exceptions carrying the native description text. The handle follows the same lifetime as
 * the exporter's: created in the constructor and released at most once by Dispose or the
 * finalizer.
 */
using System;
using System.Runtime.InteropServices;
using Objo.Runtime.Abstractions;

namespace Valsatia.GraphicsFormats
{
  /// <summary>
  /// A class to Import RawBitmap from a <br/>
  /// WebP format.<br/>
  /// The picture can be imported from a <br/>
  /// File or Bytes buffer
  /// </summary>
  [ObjoExport]
  public class RawWebPImporter : IDisposable
  {
    /// <summary>
    /// Native decoder handle owned by this object; zero means it was never created or has already
    /// been released.
    /// </summary>
    private IntPtr instance = IntPtr.Zero;

    ~RawWebPImporter()
    {
      Release();
    }

    public void Dispose()
    {
      Release();
      GC.SuppressFinalize(this);
    }

    private void Release()
    {
      // The zero check plus the reset below make repeated Dispose calls and a later finalizer
      // harmless.
      if (instance != IntPtr.Zero) {
        RawBitmapUtilities.RawBitmap_UnRefObject(instance);
        instance = IntPtr.Zero;
      }
    }

    public RawWebPImporter()
    {
      var ptr = RawWebP_CreateImporter(RawBitmap.GetModuleHandshake());
      // Creation failure throws, so no importer exists with a zero handle from construction.
      if (ptr == IntPtr.Zero) {
        throw new Exception("Failed to create RawWebPImporter");
      }
      this.instance = ptr;
    }

    // Native methods

    [DllImport("libRawWebP", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr RawWebP_CreateImporter(IntPtr handshake);

    [DllImport("libRawWebP", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr RawWebP_GetErrorDescription(int error);

    [DllImport("libRawWebP", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr WebPImporter_OpenFromFile(IntPtr instance, IntPtr nativePath, long fileSize, ref int error);

    [DllImport("libRawWebP", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void WebPImporter_ReadHeaderFile(IntPtr instance, IntPtr nativePath, long fileSize, ref long outWidth, ref long outHeight,
      ref byte outHasAlphaChannel, ref byte outHasPalette, ref long outDepth, ref byte outLossyFormat, ref int error);

    [DllImport("libRawWebP", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr WebPImporter_OpenFromBytes(IntPtr instance, IntPtr data, int size, ref int error);

    [DllImport("libRawWebP", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void WebPImporter_ReadHeaderBytes(IntPtr instance, IntPtr data, int size, ref long outWidth, ref long outHeight,
      ref byte outHasAlphaChannel, ref byte outHasPalette, ref long outDepth, ref byte outLossyFormat, ref int error);

    // Properties

    public static GraphicsFormatInformation Information => new GraphicsFormatInformation("WebP", "public.image", "org.webmproject.webp", ["image/webp"], ["webp"]);

    // Methods

    public RawBitmap OpenFromFile(string filePath)
    {
      // Checks run in order: empty path, existence, directory, size. For example, an existing
      // 10-byte file passes the first three checks and fails on size.
      if (string.IsNullOrEmpty(filePath)) {
        throw new Exception("File path may not be empty");
      }
      if (!System.IO.File.Exists(filePath)) {
        throw new Exception("File does not exist");
      }
      var attributes = System.IO.File.GetAttributes(filePath);
      if (attributes.HasFlag(System.IO.FileAttributes.Directory)) {
        throw new Exception("Path is a directory: " + filePath);
      }
      var fileInfo = new System.IO.FileInfo(filePath);
      // Files shorter than 12 bytes are rejected without reaching native code; an 11-byte file
      // throws here, while a 12-byte file goes on to the decoder.
      if (fileInfo.Length < 12) {
        throw new Exception("File is too small to be a valid WebP file");
      }
      int error = 0;
      IntPtr result = IntPtr.Zero;
      RawBitmapUtilities.StringToUtf8IntPtr(filePath, (IntPtr pathPtr) =>
      {
        // The file length measured above is passed along with the path, and result and error are
        // captured from inside the callback.
        result = WebPImporter_OpenFromFile(instance, pathPtr, fileInfo.Length, ref error);
        // The error code is checked before the pointer, so a nonzero code throws its description
        // even if a pointer came back, while a zero code with a zero pointer gets the generic path
        // message.
        if (error != 0) {
          throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawWebP_GetErrorDescription(error)));
        }
        if (result == IntPtr.Zero) {
          throw new Exception("Failed to open file from path: " + filePath);
        }
      });
      // Only reached with a nonzero pointer, which FromIntPtr wraps as a RawBitmap.
      return RawBitmap.FromIntPtr(result);
    }

    public RawBitmapDescription ReadHeader(string filePath)
    {
      if (string.IsNullOrEmpty(filePath)) {
        throw new Exception("File path may not be empty");
      }
      if (!System.IO.File.Exists(filePath)) {
        throw new Exception("File does not exist");
      }
      var attributes = System.IO.File.GetAttributes(filePath);
      if (attributes.HasFlag(System.IO.FileAttributes.Directory)) {
        throw new Exception("Path is a directory: " + filePath);
      }
      var fileInfo = new System.IO.FileInfo(filePath);
      if (fileInfo.Length < 12) {
        throw new Exception("File is too small to be a valid WebP file");
      }
      int error = 0;
      long width = 0, height = 0, depth = 0;
      byte hasAlphaChannel = 0, hasPalette = 0, lossyFormat = 0;
      RawBitmapUtilities.StringToUtf8IntPtr(filePath, (IntPtr pathPtr) => {
        // A header read fails only through the error code; the ref outputs keep their zero
        // starting values unless the native call writes them.
        WebPImporter_ReadHeaderFile(instance, pathPtr, fileInfo.Length, ref width, ref height, ref hasAlphaChannel, ref hasPalette, ref depth, ref lossyFormat, ref error);
        if (error != 0) {
          throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawWebP_GetErrorDescription(error)));
        }
      });
      // Byte flags become booleans by a nonzero test; for example, lossyFormat 1 yields true and 0
      // yields false.
      return new RawBitmapDescription(width, height, depth, hasAlphaChannel != 0, lossyFormat != 0);
    }

    public RawBitmap OpenFromMemoryBlock(byte[] data)
    {
      // Null and zero-length arrays are rejected first, so the fixed statement below always pins a
      // real array with a non-null address.
      if (data == null || data.Length == 0) {
        throw new Exception("Data may not be empty");
      }
      int error = 0;
      IntPtr result = IntPtr.Zero;
      unsafe {
        // Pinning stops the garbage collector from moving the array while native code reads it,
        // and the pointer is valid only inside this block.
        fixed (byte* ptr = data)
        {
          result = WebPImporter_OpenFromBytes(instance, (IntPtr)ptr, data.Length, ref error);
          // Here failure is judged by a zero result pointer, and the error code only supplies the
          // message text.
          if (result == IntPtr.Zero) {
            throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawWebP_GetErrorDescription(error)));
          }
        }
      }
      return RawBitmap.FromIntPtr(result);
    }

    public RawBitmapDescription ReadHeader(byte[] data)
    {
      if (data == null || data.Length == 0) {
        throw new Exception("Data may not be empty");
      }
      int error = 0;
      long width = 0, height = 0, depth = 0;
      byte hasAlphaChannel = 0, hasPalette = 0, lossyFormat = 0;
      unsafe {
        fixed (byte* ptr = data)
        {
          WebPImporter_ReadHeaderBytes(instance, (IntPtr)ptr, data.Length, ref width, ref height, ref hasAlphaChannel, ref hasPalette, ref depth, ref lossyFormat, ref error);
          // A nonzero code throws with the native description before any description object is
          // built.
          if (error != 0) {
            throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawWebP_GetErrorDescription(error)));
          }
        }
      }
      // Width, height and depth pass through unchanged, while the alpha and lossy flags use the
      // same nonzero test as the file overload.
      return new RawBitmapDescription(width, height, depth, hasAlphaChannel != 0, lossyFormat != 0);
    }
  }
}
