/*
 * Wraps a native HDR importer handle from libRawHdr and decodes HDR data from a file path or a
 * byte array into a RawBitmap. HdrImportFormats chooses the channel layout, and the native side
 * holds a default format that the DefaultImportFormat property reads and writes. The constructor
 * creates the handle and Release gives it back. Each open method checks its input first and then
 * makes a single native call. A null result or an error code is turned into an exception, and a
 * successful result is wrapped with RawBitmap.FromIntPtr.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Objo.Runtime.Abstractions;

namespace Valsatia.GraphicsFormats;

/// <summary>
/// Enum representing choices for how to import HDR images.
/// </summary>
[ObjoExport]
public enum HdrImportFormats : long
{
    /// <summary>
    /// The HDR image is returned as 8 bits per channel RGB format.
    /// </summary>
    RGB,
    /// <summary>
    /// The HDR image is returned as 16 bits per channel RGB format.
    /// </summary>
    RRGGBB,
    /// <summary>
    /// The HDR image is returned as RGB float format.
    /// </summary>
    RGBf
}

/// <summary>
/// A class to Import <see cref="RawBitmap"/> from a Hdr format. The picture can be imported from a File or <see cref="MemoryBlock"/>.
/// </summary>
[ObjoExport]
public class RawHdrImporter : IDisposable
{
    // **** DllImport Method    
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern double HDRImporter_Gamma(IntPtr instance);
    
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern void HDRImporter_SetGamma(IntPtr instance, double value);
    
    /// <summary>
    /// Takes the path as a pointer to a UTF-8 string prepared by the caller, not as a marshalled
    /// string.
    /// </summary>
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern IntPtr HDRImporter_OpenFromFile(IntPtr instance, IntPtr path, ref int error);
    
    /// <summary>
    /// The "2" variant takes an explicit format, passed as the enum's long value.
    /// </summary>
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern IntPtr HDRImporter_OpenFromFile2(IntPtr instance, IntPtr path, long format, ref int error);
    
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern IntPtr RawHdr_GetErrorDescription(int error);
    
    /// <summary>
    /// Reads the native default format as a raw long.
    /// </summary>
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern long HDRImporter_DefaultImportFormat(IntPtr instance);
    
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern void HDRImporter_SetDefaultImportFormat(IntPtr instance, long value);
    
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern IntPtr RawHdr_CreateImporter(IntPtr handshake);
    
    /// <summary>
    /// Reads length bytes starting at data; the caller must keep the memory valid for the whole
    /// call.
    /// </summary>
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern IntPtr HDRImporter_OpenFromBytes(IntPtr instance, IntPtr data, int length, ref int error);
    
    [DllImport("libRawHdr", CallingConvention =CallingConvention.Cdecl)]
    internal static extern IntPtr HDRImporter_OpenFromBytes2(IntPtr instance, IntPtr data, int length, long format, ref int error);
    
    // ***** 
    
    private IntPtr instance = IntPtr.Zero;
    
    public RawHdrImporter()
    {
        var handle = RawHdr_CreateImporter(RawBitmap.GetModuleHandshake());
        
        // A zero handle is rejected so that every later native call receives a real importer.
        if (handle == IntPtr.Zero) {
            throw new Exception("Failed to create RawHdrImporter");
        } else {
            instance = handle;
        }
    }
    
    /// <summary>
    /// The finalizer releases the handle if Dispose was never called.
    /// </summary>
    ~RawHdrImporter() => Release();
    
    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }
    
    private void Release()
    {
        // Clearing the field after unreferencing makes repeated Release calls harmless.
        if(instance != IntPtr.Zero){
            RawBitmapUtilities.RawBitmap_UnRefObject(instance);
            instance = IntPtr.Zero;
        }
    }
    
    /// <summary>
    /// Returns information about this graphic format
    /// </summary>
    public static GraphicsFormatInformation Information{
        // A new information object is built on every read, identical to the exporter's.
        get {   return new GraphicsFormatInformation("Hdr",
                                                     "public.image", "public.radiance",       
                                                     ["image/vnd.radiance"],
                                                     ["hdr"]);
            }
    }
    
    public double Gamma {
        get => HDRImporter_Gamma(instance);
        set => HDRImporter_SetGamma(instance, value);
    }
    
    public HdrImportFormats DefaultImportFormat {
        // The cast does not check that the native value names a defined member.
        get => (HdrImportFormats)HDRImporter_DefaultImportFormat(instance);
        set => HDRImporter_SetDefaultImportFormat(instance, (long)value);
    }
    
    public RawBitmap OpenFromFile(string filePath) {
        
        // Null and empty paths are both rejected before the file system is touched.
        if(String.IsNullOrEmpty(filePath)) {
            throw new Exception("File path may not be empty");
        }
        
        // Validate whether it exists
        if (!File.Exists(filePath)) {
            throw new Exception("File does not exist");
        }
        
        // Validate whether its a directory
        var attr = File.GetAttributes(filePath);
        if (attr.HasFlag(FileAttributes.Directory)) {
            throw new Exception("Path is a directory: " + filePath);
        }
        
        var error = 0;
        var outputPtr = IntPtr.Zero;
        // The native call and its checks run inside the callback, where pathPtr holds the UTF-8
        // copy of filePath.
        RawBitmapUtilities.StringToUtf8IntPtr(filePath, (pathPtr)=> {
            outputPtr = HDRImporter_OpenFromFile(instance, pathPtr, ref error);
                
            // The error code is checked before the null result, so a native description takes
            // priority over the generic message below.
            if (error != 0)
            {
                throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawHdr_GetErrorDescription(error)));
            }
            if (outputPtr == IntPtr.Zero)
            {
                throw new Exception("Failed to open file from path: " + filePath);
            }
        });
        
        // The native bitmap pointer is wrapped as a RawBitmap only after both checks have passed.
        return RawBitmap.FromIntPtr(outputPtr);
    }
    
    /// <summary>
    /// Performs the same validation and callback sequence as the one-argument overload but calls
    /// the "2" entry point, passing format as a long.
    /// </summary>
    public RawBitmap OpenFromFile(string filePath, HdrImportFormats format) {
        
        if(String.IsNullOrEmpty(filePath)) {
            throw new Exception("File path may not be empty");
        }
        
        // Validate whether it exists
        if (!File.Exists(filePath)) {
            throw new Exception("File does not exist");
        }
        
        // Validate whether its a directory
        var attr = File.GetAttributes(filePath);
        if (attr.HasFlag(FileAttributes.Directory)) {
            throw new Exception("Path is a directory: " + filePath);
        }
        
        var error = 0;
        var outputPtr = IntPtr.Zero;
        RawBitmapUtilities.StringToUtf8IntPtr(filePath, (pathPtr)=> {
            outputPtr = HDRImporter_OpenFromFile2(instance, pathPtr, (long)format, ref error);
                
            if (error != 0)
            {
                throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawHdr_GetErrorDescription(error)));
            }
            if (outputPtr == IntPtr.Zero)
            {
                throw new Exception("Failed to open file from path: " + filePath);
            }
        });
        
       return RawBitmap.FromIntPtr(outputPtr);
    }
    
    public unsafe RawBitmap OpenFromMemoryBlock(byte[] data)
    {
        // Null and zero-length arrays are both rejected; a native call on an empty buffer would
        // have nothing to decode.
        if (data == null || data.Length == 0)
        {
            throw new Exception("Data may not be empty");
        }
        var error = 0;
        var outputPtr = IntPtr.Zero;
        
        // Pinning keeps the array from moving while the native code reads from its address.
        fixed (byte* bytePtr = data)
        {
            outputPtr = HDRImporter_OpenFromBytes(instance, (IntPtr)bytePtr, data.Length, ref error);
            
            // Only a null result counts as failure here, and error then supplies the message text.
            if (outputPtr == IntPtr.Zero)
            {
                throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawHdr_GetErrorDescription(error)));
            }
        }
        return RawBitmap.FromIntPtr(outputPtr);
    }
    
    public unsafe RawBitmap OpenFromMemoryBlock(byte[] data, HdrImportFormats format)
    {
        if (data == null || data.Length == 0)
        {
            throw new Exception("Data may not be empty");
        }
        var error = 0;
        var outputPtr = IntPtr.Zero;
        
        fixed (byte* bytePtr = data)
        {
            // Same as the one-argument overload, but with an explicit format passed as a long; for
            // example, RGBf is passed as 2.
            outputPtr = HDRImporter_OpenFromBytes2(instance, (IntPtr)bytePtr, data.Length, (long)format, ref error);
            
            if (outputPtr == IntPtr.Zero)
            {
                throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawHdr_GetErrorDescription(error)));
            }
        }
        return RawBitmap.FromIntPtr(outputPtr);
    }
    
}
