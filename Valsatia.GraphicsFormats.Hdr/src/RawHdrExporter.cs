/*
 * Wraps a native HDR exporter handle from libRawHdr, so HDR data can be written either to a file
 * or to a byte array. The constructor obtains the handle, and Release gives it back, either from
 * Dispose or from the finalizer. Both save methods check the bitmap first and then pass its
 * DataPtr to the native exporter. Native failures are turned into exceptions using the text
 * returned by RawHdr_GetErrorDescription. Gamma is read from and written to native state each
 * time, with nothing cached on the managed side.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Objo.Runtime.Abstractions;

namespace Valsatia.GraphicsFormats;

/// <summary>
/// A class to Export <see cref="RawBitmap"/> to a Hdr format. The picture can be exported to a File or <see cref="MemoryBlock"/>.
/// </summary>
[ObjoExport]
public class RawHdrExporter : IDisposable
{
    // **** DllImport Method    
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern IntPtr HDRExporter_SaveToBytes(IntPtr exporter, IntPtr imageData, ref int size, ref int error);
    
    /// <summary>
    /// Creates the native exporter and is passed the handshake from RawBitmap; a zero result means
    /// creation failed.
    /// </summary>
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern IntPtr RawHdr_CreateExporter(IntPtr handshake);
    
    /// <summary>
    /// The path is marshalled as a UTF-8 C string; failures are reported only through the error
    /// out-parameter.
    /// </summary>
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern void HDRExporter_SaveToFile(IntPtr exporter, IntPtr imageData, [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath, ref int error);
    
    /// <summary>
    /// Returns a pointer to the description text for an error code, which IntPtrToStringUTF8 then
    /// reads.
    /// </summary>
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern IntPtr RawHdr_GetErrorDescription(int error);
    
    
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern double HDRExporter_Gamma(IntPtr instance);
    
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern void HDRExporter_SetGamma(IntPtr instance, double value);
    
    // ***** 
    
    private IntPtr instance = IntPtr.Zero;
    
    public RawHdrExporter()
    {
        var handle = RawHdr_CreateExporter(RawBitmap.GetModuleHandshake());
        
        // A zero handle is rejected so that every later native call receives a real exporter.
        if (handle == IntPtr.Zero) {
            throw new Exception("Failed to create RawHdrExporter");
        } else {
            instance = handle;
        }
    }
    
    /// <summary>
    /// The finalizer releases the handle if Dispose was never called.
    /// </summary>
    ~RawHdrExporter() => Release();
    
    public void Dispose()
    {
        Release();
        // Once Dispose has released the handle, running the finalizer as well would be redundant.
        GC.SuppressFinalize(this);
    }
    
    private void Release()
    {
        // Zeroing the field after unreferencing makes Release a no-op on a second call, whether
        // from Dispose or the finalizer.
        if(instance != IntPtr.Zero){
            RawBitmapUtilities.RawBitmap_UnRefObject(instance);
            instance = IntPtr.Zero;
        }
    }
    
    /// <summary>
    /// Returns information about this graphic format
    /// </summary>
    public static GraphicsFormatInformation Information{
        // A new information object is built on every read.
        get {   return new GraphicsFormatInformation("Hdr",
                                                     "public.image", "public.radiance",       
                                                     ["image/vnd.radiance"],
                                                     ["hdr"]);
            }
    }
    
    public void SaveToFile(RawBitmap image, string filePath)
    {
        if(image == null) {
            throw new Exception("Image may not be nothing");
        }
        
        // Validate file does not exist
        if (File.Exists(filePath)) {
            throw new Exception("File already exists");
        }
        
        // CMYK is rejected before any native call is made.
        if (image.ColorSpace == ColorSpaces.CMYK)
            throw new Exception("CMYK color space is not supported for HDR export");
        
        var err = 0;
        HDRExporter_SaveToFile(instance, image.DataPtr, filePath, ref err);
        
        if (err != 0) {
            throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawHdr_GetErrorDescription(err)));
        }
    }
    
    public byte[] SaveToMemoryBlock(RawBitmap image)
    {
        if(image == null) {   
            throw new Exception("Image may not be nothing");
        }
        
        if (image.ColorSpace == ColorSpaces.CMYK)
            throw new Exception("CMYK color space is not supported for HDR export");
        
        var size = 0;
        var error = 0;
        // The native call sets size to the number of encoded bytes and signals failure with a null
        // pointer; error then carries the code used for the message.
        var buffer = HDRExporter_SaveToBytes(instance, image.DataPtr, ref size, ref error);
        if (buffer == IntPtr.Zero)
        {
            throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawHdr_GetErrorDescription(error)));
        }
        var result = new byte[size];
        // The bytes are copied into managed memory before the native buffer is freed, because
        // freeing first would leave Marshal.Copy reading released memory.
        Marshal.Copy(buffer, result, 0, size);
        RawBitmapUtilities.RawBitmap_FreeBuffer(buffer);
        
        return result;
    }
    
    public double Gamma {
        get => HDRExporter_Gamma(instance);
        set => HDRExporter_SetGamma(instance, value);
    }
}
