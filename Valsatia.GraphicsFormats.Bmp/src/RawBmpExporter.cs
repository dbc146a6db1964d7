/*
 * Wraps a native BMP exporter handle from libRawBmp. The constructor obtains the handle using the
 * module handshake, and both save methods pass that handle and the bitmap's native data pointer to
 * native calls. Native failures come back as integer codes, which are turned into exceptions
 * carrying the native description text. Release drops the native reference at most once, from
 * either Dispose or the finalizer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Objo.Runtime.Abstractions;

namespace Valsatia.GraphicsFormats;

[ObjoExport]
public class RawBmpExporter : IDisposable
{
	[DllImport("libRawBmp", EntryPoint = "RawBmp_CreateExporter", CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr RawBmp_CreateExporter(IntPtr handshake);

	[DllImport("libRawBmp", EntryPoint = "RawBmp_GetErrorDescription", CallingConvention = CallingConvention.Cdecl)]
	internal static extern IntPtr RawBmp_GetErrorDescription(int error);

	[DllImport("libRawBmp", EntryPoint = "BMPExporter_SaveToFile", CallingConvention = CallingConvention.Cdecl)]
	private static extern void BMPExporter_SaveToFile(IntPtr instance, IntPtr image, IntPtr filePath, ref int error);

	[DllImport("libRawBmp", EntryPoint = "BMPExporter_SaveToBytes", CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr BMPExporter_SaveToBytes(IntPtr instance, IntPtr image, ref int size, ref int error);

	/// <summary>
	/// Native exporter handle: non-zero from construction until Release, which zeroes it so that a
	/// later Release does not unreference it a second time.
	/// </summary>
	private IntPtr instance;

	public RawBmpExporter()
	{
		IntPtr handle = RawBmp_CreateExporter(RawBitmap.GetModuleHandshake());
		if (handle == IntPtr.Zero)
			throw new Exception("Failed to create RawBmpExporter");
		instance = handle;
	}

	~RawBmpExporter() => Release();

	public void Dispose()
	{
		Release();
		// Once the handle is released, the finalizer is no longer needed.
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

	public void SaveToFile(RawBitmap image, string filePath)
	{
		if (image == null)
			throw new Exception("Image may not be nothing");
		// Refuses to overwrite an existing file rather than replacing it.
		if (File.Exists(filePath))
			throw new Exception("File already exists");

		int error = 0;

		// The path reaches native code only as a UTF-8 pointer handed to this callback, so the
		// native save runs inside it.
		RawBitmapUtilities.StringToUtf8IntPtr(filePath, filePathPtr =>
		{
			BMPExporter_SaveToFile(instance, image.DataPtr, filePathPtr, ref error);
		});

		// Any non-zero code set by the native call counts as failure, even though no result
		// pointer is involved.
		if (error != 0)
		{
			throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawBmp_GetErrorDescription(error)));
		}
	}

	public byte[] SaveToMemoryBlock(RawBitmap image)
	{
		if (image == null)
			throw new Exception("Image may not be nothing");

		int size = 0;
		int error = 0;

		IntPtr buffer = BMPExporter_SaveToBytes(instance, image.DataPtr, ref size, ref error);
		// Here failure is signalled by a null buffer, and the error code only supplies the
		// message.
		if (buffer == IntPtr.Zero)
			throw new Exception(RawBitmapUtilities.IntPtrToStringUTF8(RawBmp_GetErrorDescription(error)));

		// The native call reports the byte count through size; if it sets 1078, exactly 1078 bytes
		// are copied.
		byte[] result = new byte[size];
		Marshal.Copy(buffer, result, 0, size);

		// The native buffer is freed after copying, so the returned array owns its data
		// independently.
		RawBitmapUtilities.RawBitmap_FreeBuffer(buffer);

		return result;
	}
}
