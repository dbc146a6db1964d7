/*
 * Wraps a native BMP importer handle from libRawBmp, created with the module handshake and
 * unreferenced once by Release, from Dispose or the finalizer. Both open methods validate their
 * input in managed code first, then pass the handle and either a UTF-8 path pointer or a pinned
 * byte buffer to a native call. That call returns a native image pointer, which
 * RawBitmap.FromIntPtr wraps. A non-zero error code becomes an exception with the native
 * description and takes precedence over the null-pointer check.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Objo.Runtime.Abstractions;

namespace Valsatia.GraphicsFormats;

[ObjoExport]
public class RawBmpImporter : IDisposable
{
	[DllImport("libRawBmp", EntryPoint = "RawBmp_CreateImporter", CallingConvention = CallingConvention.Cdecl)]
	internal static extern IntPtr RawBmp_CreateImporter(IntPtr handshake);

	[DllImport("libRawBmp", EntryPoint = "RawBmp_GetErrorDescription", CallingConvention = CallingConvention.Cdecl)]
	internal static extern IntPtr RawBmp_GetErrorDescription(int error);

	[DllImport("libRawBmp", EntryPoint = "BMPImporter_OpenFromFile", CallingConvention = CallingConvention.Cdecl)]
	internal static extern IntPtr BMPImporter_OpenFromFile(IntPtr instance, IntPtr pathPtr, ref int error);

	[DllImport("libRawBmp", EntryPoint = "BMPImporter_OpenFromBytes", CallingConvention = CallingConvention.Cdecl)]
	internal static extern IntPtr BMPImporter_OpenFromBytes(IntPtr instance, IntPtr data, int size, ref int error);

    /// <summary>
    /// Native importer handle: non-zero from construction until Release zeroes it, which prevents a
    /// second unreference.
    /// </summary>
    private IntPtr instance;

	public RawBmpImporter()
	{
		IntPtr handle = RawBmp_CreateImporter(RawBitmap.GetModuleHandshake());
		if (handle == IntPtr.Zero)
			throw new Exception("Failed to create RawBmpImporter");
		instance = handle;
	}

	~RawBmpImporter() => Release();

	public void Dispose()
	{
		Release();
		GC.SuppressFinalize(this);
	}

	private void Release()
	{
		if (instance != IntPtr.Zero)
		{
			RawBitmapUtilities.RawBitmap_UnRefObject(instance);
			instance = IntPtr.Zero;
		}
	}

	public static GraphicsFormatInformation Information => new GraphicsFormatInformation(
		"Windows bitmap",
		"public.image",
		"com.microsoft.bmp",
		new string[] { "image/bmp", "image/x-bmp" },
		new string[] { "bmp", "dib" }
	);

	public RawBitmap OpenFromFile(string filePath)
	{
		// Null and empty paths are both rejected before any file system call.
		if (string.IsNullOrEmpty(filePath))
			throw new Exception("File path may not be empty");

		if (!File.Exists(filePath))
			throw new Exception("File does not exist");

		FileAttributes attr = File.GetAttributes(filePath);
		if (attr.HasFlag(FileAttributes.Directory))
			throw new Exception("Path is a directory: " + filePath);

		int error = 0;
		IntPtr rawpixelImagePtr = IntPtr.Zero;

		// Both checks run inside the callback, so an exception thrown here leaves the callback
		// before control returns below.
		RawBitmapUtilities.StringToUtf8IntPtr(filePath, pathPtr =>
		{
			rawpixelImagePtr = BMPImporter_OpenFromFile(instance, pathPtr, ref error);
			if (error != 0)
			{
				throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawBmp_GetErrorDescription(error)));
			}
			if (rawpixelImagePtr == IntPtr.Zero)
			{
				throw new Exception("Failed to open file from path: " + filePath);
			}
		});

		// Reached only with a non-null pointer and a zero error code.
		return RawBitmap.FromIntPtr(rawpixelImagePtr);
	}

	public unsafe RawBitmap OpenFromMemoryBlock(byte[] data)
	{
		// A null array and a zero-length array are both rejected before pinning.
		if ((data == null) || (data.Length == 0))
			throw new Exception("Data may not be empty");

		int error = 0;
		IntPtr rawpixelImagePtr = IntPtr.Zero;

		// Pinning stops the GC from moving the array while native code reads it, and the pointer
		// is valid only within this block.
		fixed (byte* pData = data)
		{
			rawpixelImagePtr = BMPImporter_OpenFromBytes(instance, (IntPtr)pData, data.Length, ref error);
		}
		// Errors are checked after unpinning, using the values captured during the native call.
		if (error != 0)
			throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawBmp_GetErrorDescription(error)));
		if (rawpixelImagePtr == IntPtr.Zero)
			throw new Exception("Failed to open from byte array");

		return RawBitmap.FromIntPtr(rawpixelImagePtr);
	}
}
