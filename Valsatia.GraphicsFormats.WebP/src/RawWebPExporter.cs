/*
 * Wraps a native WebP encoder behind a disposable class. The constructor obtains a native handle,
 * Quality and EncodeLossless read and write straight through to it, and the two save methods
 * encode a RawBitmap's native data either into a new file or into a managed byte array. The handle
 * is released at most once, by Dispose or otherwise by the finalizer, and is zeroed afterwards.
 * Native failures come back as nonzero error codes, which RawWebP_GetErrorDescription turns into
 * exception text.
 */
using System;
using System.Runtime.InteropServices;
using Objo.Runtime.Abstractions;

namespace Valsatia.GraphicsFormats
{
  /// <summary>
  /// A class to Export RawBitmap to a <br/>
  /// WebP format.<br/>
  /// The picture can be exported to <br/>
  /// a File or MemoryBlock
  /// </summary>
  [ObjoExport]
  public class RawWebPExporter : IDisposable
  {
    /// <summary>
    /// Native encoder handle owned by this object; zero means it was never created or has already
    /// been released.
    /// </summary>
    private IntPtr instance = IntPtr.Zero;

    ~RawWebPExporter()
    {
      Release();
    }

    public void Dispose()
    {
      Release();
      // Suppressing finalization after the release keeps the finalizer from calling Release again.
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Release unreferences the handle and then zeroes it, so a second Dispose, or the finalizer
    /// after Dispose, does nothing.
    /// </summary>
    private void Release()
    {
      if (instance != IntPtr.Zero) {
        RawBitmapUtilities.RawBitmap_UnRefObject(instance);
        instance = IntPtr.Zero;
      }
    }

    /// <summary>
    /// Constructor
    /// </summary>

    public RawWebPExporter()
    {
      var instance = RawWebP_CreateExporter(RawBitmap.GetModuleHandshake());
      // A zero handle throws here, so a constructed exporter never starts with a zero handle.
      if (instance == IntPtr.Zero) {
        throw new Exception("Failed to create RawWebPExporter");
      }
      this.instance = instance;
    }

    // Native methods

    [DllImport("libRawWebP", CallingConvention = CallingConvention.Cdecl)]
    static extern double WebPExporter_GetQuality(IntPtr instance);

    [DllImport("libRawWebP", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr RawWebP_GetErrorDescription(int error);

    [DllImport("libRawWebP", CallingConvention = CallingConvention.Cdecl)]
    static extern void WebPExporter_SetQuality(IntPtr instance, double value);

    [DllImport("libRawWebP", CallingConvention = CallingConvention.Cdecl)]
    static extern byte WebPExporter_GetEncodeLossless(IntPtr instance);

    [DllImport("libRawWebP", CallingConvention = CallingConvention.Cdecl)]
    static extern void WebPExporter_SetEncodeLossless(IntPtr instance, byte value);

    [DllImport("libRawWebP", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr RawWebP_CreateExporter(IntPtr handshake);

    [DllImport("libRawWebP", CallingConvention = CallingConvention.Cdecl)]
    static extern void WebPExporter_SaveToFile(IntPtr instance, IntPtr image, IntPtr filePath, ref int error);

    [DllImport("libRawWebP", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr WebPExporter_SaveToBytes(IntPtr instance, IntPtr image, ref int size, ref int error);

    // Properties

    public static GraphicsFormatInformation Information => new GraphicsFormatInformation("WebP", "public.image", "org.webmproject.webp", ["image/webp"], ["webp"]);

    public double Quality { get { return WebPExporter_GetQuality(instance); } set { WebPExporter_SetQuality(instance, value); } }

    /// <summary>
    /// The native flag is a byte: any nonzero value reads as true, and setting true writes 1 while
    /// false writes 0.
    /// </summary>
    public bool EncodeLossless { get { return WebPExporter_GetEncodeLossless(instance) != 0; } set { WebPExporter_SetEncodeLossless(instance, (byte)(value ? 1 : 0)); } }

    // Methods

    public void SaveToFile(RawBitmap image, string filePath)
    {
      if (image is null) {
        throw new Exception("Image may not be nothing");
      }
      // Existing files are never overwritten; a path that already exists throws before any
      // encoding starts.
      if (System.IO.File.Exists(filePath)) {
        throw new Exception("File already exists");
      }

      int error = 0;
      // The UTF-8 copy of the path is only available inside this callback, so the native save runs
      // there and reports through the captured error variable.
      RawBitmapUtilities.StringToUtf8IntPtr(filePath, (IntPtr filePathPtr) => {
        WebPExporter_SaveToFile(instance, image.DataPtr, filePathPtr, ref error);

        });
      // Zero means success; any other code is looked up for its description and thrown.
      if (error != 0) {
        throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawWebP_GetErrorDescription(error)));
      }
    }

    public byte[] SaveToMemoryBlock(RawBitmap image)
    {
      if (image is null) {
        throw new Exception("Image may not be nothing");
      }

      int size = 0;
      int error = 0;
      // The native call returns an encoded buffer and writes its length into size; a zero pointer
      // signals failure, with the reason in error.
      IntPtr buffer = WebPExporter_SaveToBytes(instance, image.DataPtr, ref size, ref error);
      if (buffer == IntPtr.Zero) {
        throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawWebP_GetErrorDescription(error)));
      }
      byte[] result = new byte[size];
      // The size bytes are copied into a managed array before the native buffer is freed, so the
      // returned array does not depend on native memory.
      Marshal.Copy(buffer, result, 0, size);
      RawBitmapUtilities.RawBitmap_FreeBuffer(buffer);
      return result;
    }
  }
}
