/*
 * Wraps a native bitmap handle from libRawBitmap and forwards most queries, drawing and
 * conversions to it through P/Invoke. The single instance field holds the handle. A constructor
 * either obtains the handle from one of the Create entry points after validating sizes, or adopts
 * a handle passed in. Release hands the handle to RawBitmapUtilities at most once, from Dispose or
 * from the finalizer. Colours cross the boundary as doubles in 0..1, scaled from and back to
 * ObjoColour's byte components. Operations that produce a new image return a separate wrapper that
 * owns its own handle and must be disposed on its own.
 */
using System;
using System.Runtime.InteropServices;
using Objo.Runtime.Abstractions;

namespace Valsatia
{
[ObjoExport]
public class RawBitmap : IDisposable
{
	/// <summary>
	/// Flags come back from the library as a byte, where nonzero means true, and are sent as 1 or
	/// 0; coordinates, sizes and counts travel as 64-bit longs.
	/// </summary>
	[DllImport("libRawBitmap", EntryPoint="RawBitmap_SetPixelAlpha", CallingConvention = CallingConvention.Cdecl)]
	internal extern static void RawBitmap_SetPixelAlpha(IntPtr instance, long x, long y, byte alpha);
	
	[DllImport("libRawBitmap", EntryPoint="RawBitmap_GetPixelAlpha", CallingConvention = CallingConvention.Cdecl)]
	internal extern static byte RawBitmap_GetPixelAlpha(IntPtr instance, long x, long y);
	
	/// <summary>
	/// Entry point strings must match the library's exported symbols exactly, including the
	/// RawBitMap spelling used here and for DrawRect and FillRect.
	/// </summary>
	[DllImport("libRawBitmap", EntryPoint="RawBitMap_FillRectAlpha", CallingConvention = CallingConvention.Cdecl)]
	internal extern static void RawBitMap_FillRectAlpha(IntPtr instance, long x, long y, long width, long height, byte alpha);
	
	[DllImport("libRawBitmap", EntryPoint="RawBitmap_DrawEllipse", CallingConvention = CallingConvention.Cdecl)]
	internal extern static void RawBitmap_DrawEllipse(IntPtr instance, long x, long y, long width, long height, double r, double g, double  b, double a, byte antialias);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_DrawPixel", CallingConvention = CallingConvention.Cdecl)]
	internal extern static void RawBitmap_DrawPixel(IntPtr instance, long x, long y, double r, double g, double  b, double a);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_GetPixel", CallingConvention = CallingConvention.Cdecl)]
	internal extern static void RawBitmap_GetPixel(IntPtr instance, long x, long y, ref double r, ref double g, ref double  b, ref double a);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_GetHandshake", CallingConvention = CallingConvention.Cdecl)]
	internal extern static IntPtr RawBitmap_GetHandshake();

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_SetPixel", CallingConvention = CallingConvention.Cdecl)]
	internal extern static void RawBitmap_SetPixel(IntPtr instance, long x, long y, double r, double g, double b, double a);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_DrawLineAntialiased", CallingConvention = CallingConvention.Cdecl)]
	internal extern static void RawBitmap_DrawLineAntialiased(IntPtr instance, long x1, long y1, long x2, long y2, double r, double g, double b, double a);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_DrawLine", CallingConvention = CallingConvention.Cdecl)]
	internal extern static void RawBitmap_DrawLine(IntPtr instance, long x1, long y1, long x2, long y2, double r, double g, double b, double a);

	[DllImport("libRawBitmap", EntryPoint="RawBitMap_DrawRect", CallingConvention = CallingConvention.Cdecl)]
	internal extern static void RawBitMap_DrawRect(IntPtr instance, long x, long y, long width, long height, double r, double g, double b, double a);
	
	[DllImport("libRawBitmap", EntryPoint="RawBitmap_Crop", CallingConvention = CallingConvention.Cdecl)]
	internal extern static IntPtr RawBitmap_Crop(IntPtr instance, long x, long y, long width, long height);
	
	[DllImport("libRawBitmap", EntryPoint="RawBitmap_Clone", CallingConvention = CallingConvention.Cdecl)]
	internal extern static IntPtr RawBitmap_Clone(IntPtr instance, byte addAlphaChannel);

	[DllImport("libRawBitmap", EntryPoint="RawBitMap_FillRect", CallingConvention = CallingConvention.Cdecl)]
	internal extern static void RawBitMap_FillRect(IntPtr instance, long x, long y, long width, long height, double r, double g, double b, double a);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_DrawBitmap", CallingConvention = CallingConvention.Cdecl)]
	internal extern static void RawBitmap_DrawBitmap(IntPtr instance, IntPtr source, long x, long y);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_CopyICCColorProfileFrom", CallingConvention = CallingConvention.Cdecl)]
	internal extern static void RawBitmap_CopyICCColorProfileFrom(IntPtr instance, IntPtr source);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_Convert", CallingConvention = CallingConvention.Cdecl)]
	internal extern static IntPtr RawBitmap_Convert(IntPtr instance, long format);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_ClearICCProfile", CallingConvention = CallingConvention.Cdecl)]
	internal extern static void RawBitmap_ClearICCProfile(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_Unpremultiply", CallingConvention = CallingConvention.Cdecl)]
	internal extern static void RawBitmap_Unpremultiply(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_ICCProfileName", CallingConvention = CallingConvention.Cdecl)]
	internal extern static IntPtr RawBitmap_ICCProfileName(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_Premultiplied", CallingConvention = CallingConvention.Cdecl)]
	internal extern static byte RawBitmap_Premultiplied(IntPtr instance);

	/// <summary>
	/// After the call, the wrapper reads the byte count back from size and uses it as the length to
	/// copy.
	/// </summary>
	[DllImport("libRawBitmap", EntryPoint="RawBitmap_ICCProfileData", CallingConvention = CallingConvention.Cdecl)]
	internal extern static IntPtr RawBitmap_ICCProfileData(IntPtr instance, ref int size);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_ImageFormat", CallingConvention = CallingConvention.Cdecl)]
	internal extern static BitmapFormats RawBitmap_ImageFormat(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_HasICCProfile", CallingConvention = CallingConvention.Cdecl)]
	internal extern static byte RawBitmap_HasICCProfile(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_ColorSpace", CallingConvention = CallingConvention.Cdecl)]
	internal extern static ColorSpaces RawBitmap_ColorSpace(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_RowBytes", CallingConvention = CallingConvention.Cdecl)]
	internal extern static long RawBitmap_RowBytes(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_HasAlphaChannel", CallingConvention = CallingConvention.Cdecl)]
	internal extern static byte RawBitmap_HasAlphaChannel(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_Depth", CallingConvention = CallingConvention.Cdecl)]
	internal extern static long RawBitmap_Depth(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_IsFloatPixelMap", CallingConvention = CallingConvention.Cdecl)]
	internal extern static byte RawBitmap_IsFloatPixelMap(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_PixelBytes", CallingConvention = CallingConvention.Cdecl)]
	internal extern static long RawBitmap_PixelBytes(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_Width", CallingConvention = CallingConvention.Cdecl)]
	internal extern static long RawBitmap_Width(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_Height", CallingConvention = CallingConvention.Cdecl)]
	internal extern static long RawBitmap_Height(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_HorizontalResolution", CallingConvention = CallingConvention.Cdecl)]
	internal extern static long RawBitmap_HorizontalResolution(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_VerticalResolution", CallingConvention = CallingConvention.Cdecl)]
	internal extern static long RawBitmap_VerticalResolution(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_Channels", CallingConvention = CallingConvention.Cdecl)]
	internal extern static long RawBitmap_Channels(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_ImageBytes", CallingConvention = CallingConvention.Cdecl)]
	internal extern static IntPtr RawBitmap_ImageBytes(IntPtr instance);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_Create", CallingConvention = CallingConvention.Cdecl)]
	internal extern static IntPtr RawBitmap_Create(long width, long height);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_Create2", CallingConvention = CallingConvention.Cdecl)]
	internal extern static IntPtr RawBitmap_Create2(long width, long height, long channels);

	[DllImport("libRawBitmap", EntryPoint="RawBitmap_Create3", CallingConvention = CallingConvention.Cdecl)]
	internal extern static IntPtr RawBitmap_Create3(long width, long height, long channels, long rowBytes);

	/// <summary>
	/// BitmapFormats values are passed to this entry point as their numeric long value.
	/// </summary>
	[DllImport("libRawBitmap", EntryPoint="RawBitmap_Create4", CallingConvention = CallingConvention.Cdecl)]
	internal extern static IntPtr RawBitmap_Create4(long width, long height, long rowBytes, long bitmapFormat);

	/// <summary>
	/// The native handle; it is IntPtr.Zero after Release, and every member called after that
	/// passes Zero to the library.
	/// </summary>
	private IntPtr instance;

	/// <summary>
	/// Adopts an existing handle without any checks; this wrapper releases it on Dispose or
	/// finalization, so ownership passes here.
	/// </summary>
	internal RawBitmap(IntPtr instance)
	{
		this.instance = instance;
	}

	[ObjoIgnore]
	public static RawBitmap FromIntPtr(IntPtr instance) {
		// Same ownership rule as the internal constructor; a Zero handle is accepted and yields a
		// wrapper whose calls all pass Zero.
		return new RawBitmap(instance);
	}

	public RawBitmap(long width, long height)
	{
		// Sizes are validated before any native call; a Zero handle from Create means creation
		// failed and is raised as RawBitmapException with code -1.
		if (width <= 0 || height <= 0)
			throw new RawBitmapException("width and height parameters must be larger than zero", -1);
		instance = RawBitmap_Create(width, height);
		if(instance == IntPtr.Zero)
			throw new RawBitmapException("Failed to create RawBitmap", -1);
	}

	public RawBitmap(long width, long height, long channels)
	{
		if (width <= 0 || height <= 0)
			throw new RawBitmapException("width and height parameters must be larger than zero", -1);
		// Only 1 to 4 channels are accepted.
		if (channels < 1 || channels > 4)
			throw new RawBitmapException("channels parameter must be between 1 and 4", -1);
		instance = RawBitmap_Create2(width, height, channels);
		if(instance == IntPtr.Zero)
			throw new RawBitmapException("Failed to create RawBitmap", -1);
	}

	public RawBitmap(long width, long height, long channels, long rowBytes)
	{
		if (width <= 0 || height <= 0)
			throw new RawBitmapException("width and height parameters must be larger than zero", -1);
		if (channels < 1 || channels > 4)
			throw new RawBitmapException("channels parameter must be between 1 and 4", -1);
		// The row stride must hold a whole row; for example, width 100 with 4 channels needs
		// rowBytes of at least 400.
		if (rowBytes < width * channels)
			throw new RawBitmapException("rowBytes parameter must be at least width * channels", -1);
		instance = RawBitmap_Create3(width, height, channels, rowBytes);
		if(instance == IntPtr.Zero)
			throw new RawBitmapException("Failed to create RawBitmap", -1);
	}

	/// <summary>
	/// Used only by the internal four-argument constructor; unlike the public constructors, it
	/// checks neither rowBytes nor the format.
	/// </summary>
	private void InternalConstructor(long width, long height, long rowBytes, BitmapFormats bitmapFormat)
	{
		if (width <= 0 || height <= 0)
			throw new RawBitmapException("width and height parameters must be larger than zero", -1);
		instance = RawBitmap_Create4(width, height, rowBytes, (long)bitmapFormat);
		if(instance == IntPtr.Zero)
			throw new RawBitmapException("Failed to create RawBitmap", -1);
	}

	internal RawBitmap(long width, long height, long rowBytes, BitmapFormats bitmapFormat)
	{
		InternalConstructor(width, height, rowBytes, bitmapFormat);
	}

	~RawBitmap()
	{
		// Runs only when Dispose was not called, since Dispose suppresses finalization.
		Release();
	}

	public void Dispose()
	{
		Release();
		GC.SuppressFinalize(this);
	}

	private void Release()
	{
		// Zeroing the field after the call makes a second Release, from Dispose followed by the
		// finalizer or from a repeated Dispose, do nothing.
		if(instance != IntPtr.Zero)
		{
			RawBitmapUtilities.RawBitmap_UnRefObject(instance);
			instance = IntPtr.Zero;
		}
	}

	/*
	 * Property getters
	 */

	[ObjoIgnore]
	public IntPtr DataPtr
	{
		// Returns the handle itself; ownership stays with this wrapper, which still releases it on
		// Dispose.
		get { return instance; }
	}

	[ObjoIgnore]
	public IntPtr ImageBytes
	{
		// Returns the native pixel buffer pointer directly; no pixels are copied into managed
		// memory.
		get { return RawBitmap_ImageBytes(instance); }
	}

	public long Width
	{
		get { return RawBitmap_Width(instance); }
	}

	public long Height
	{
		get { return RawBitmap_Height(instance); }
	}

	public long HorizontalResolution
	{
		get { return RawBitmap_HorizontalResolution(instance); }
	}

	public long VerticalResolution
	{
		get { return RawBitmap_VerticalResolution(instance); }
	}

	public long Channels
	{
		get { return RawBitmap_Channels(instance); }
	}

	public ColorSpaces ColorSpace
	{
		get { return RawBitmap_ColorSpace(instance); }
	}

	public long RowBytes
	{
		get { return RawBitmap_RowBytes(instance); }
	}

	public bool HasAlphaChannel
	{
		// The native byte flag becomes true for any nonzero value, as do the other boolean getters
		// below.
		get { return RawBitmap_HasAlphaChannel(instance) != 0; }
	}

	public long Depth
	{
		get { return RawBitmap_Depth(instance); }
	}

	public long PixelBytes
	{
		get { return RawBitmap_PixelBytes(instance); }
	}

	public BitmapFormats BitmapFormat
	{
		get { return RawBitmap_ImageFormat(instance); }
	}

	public bool HasICCProfile
	{
		get { return RawBitmap_HasICCProfile(instance) != 0; }
	}

	public string ICCProfileName
	{
		// The native string pointer is decoded as UTF-8 by the shared utility.
		get { return RawBitmapUtilities.IntPtrToStringUTF8(RawBitmap_ICCProfileName(instance)); }
	}

	public bool Premultiplied
	{
		get { return RawBitmap_Premultiplied(instance) != 0; }
	}

	public byte[] ICCProfileData
	{
		get {
			int size = 0;
			// size starts at 0 and is filled in by the native call alongside the returned pointer.
			IntPtr ptr = RawBitmap_ICCProfileData(instance, ref size);
			if(ptr == IntPtr.Zero)
				return Array.Empty<byte>();
			byte[] data = new byte[size];
			// The managed array is a separate copy of size bytes taken from the native buffer.
			Marshal.Copy(ptr, data, 0, size);
			return data;
		}
	}

	public bool IsFloatPixelMap
	{
		get { return RawBitmap_IsFloatPixelMap(instance) != 0; }
	}

	public void ClearICCProfile()
	{
		RawBitmap_ClearICCProfile(instance);
	}

	public void Unpremultiply()
	{
		RawBitmap_Unpremultiply(instance);
	}

	public RawBitmap Convert(BitmapFormats bitmapFormat)
	{
		// Returns null when the library yields no handle; otherwise the new wrapper owns the
		// converted bitmap independently of this one.
		IntPtr ptr = RawBitmap_Convert(instance, (long)bitmapFormat);
		if(ptr == IntPtr.Zero)
			return null;
		return new RawBitmap(ptr);
	}

	public void DrawBitmap(RawBitmap source, long x, long y)
	{
		// A null source is sent as IntPtr.Zero rather than rejected here.
		RawBitmap_DrawBitmap(instance, source != null ? source.instance : IntPtr.Zero, x, y);
	}

	public void CopyICCColorProfileFrom(RawBitmap source)
	{
		RawBitmap_CopyICCColorProfileFrom(instance, source != null ? source.instance : IntPtr.Zero);
	}

	public RawBitmap Crop(long x, long y, long width, long height)
	{
		// Same null-or-owned-wrapper rule as Convert.
		IntPtr ptr = RawBitmap_Crop(instance, x, y, width, height);
		if(ptr == IntPtr.Zero)
			return null;
		return new RawBitmap(ptr);
	}

	public RawBitmap Clone(bool addAlphaChannel)
	{
		// The flag crosses as 1 or 0; the result follows the same null-or-owned-wrapper rule as
		// Convert.
		IntPtr ptr = RawBitmap_Clone(instance, (byte)(addAlphaChannel ? 1 : 0));
		if(ptr == IntPtr.Zero)
			return null;
		return new RawBitmap(ptr);
	}

	public void DrawLine(long x1, long y1, long x2, long y2, ObjoColour lineColor)
	{
		// Each byte component is scaled to 0..1; for example, a red value of 128 becomes 128 /
		// 255.0 ≈ 0.502.
		RawBitmap_DrawLine(instance, x1, y1, x2, y2, lineColor.Red / 255.0, lineColor.Green / 255.0, lineColor.Blue / 255.0, lineColor.Alpha / 255.0);
	}

	public void DrawLineAntialiased(long x1, long y1, long x2, long y2, ObjoColour lineColor)
	{
		RawBitmap_DrawLineAntialiased(instance, x1, y1, x2, y2, lineColor.Red / 255.0, lineColor.Green / 255.0, lineColor.Blue / 255.0, lineColor.Alpha / 255.0);
	}

	public void DrawEllipse(long x, long y, long width, long height, ObjoColour drawColor, bool antialias)
	{
		RawBitmap_DrawEllipse(instance, x, y, width, height, drawColor.Red / 255.0, drawColor.Green / 255.0, drawColor.Blue / 255.0, drawColor.Alpha / 255.0, (byte)(antialias ? 1 : 0));
	}
	
	public void DrawRect(long x, long y, long width, long height, ObjoColour drawColor)
	{
		RawBitMap_DrawRect(instance, x, y, width, height, drawColor.Red / 255.0, drawColor.Green / 255.0, drawColor.Blue / 255.0, drawColor.Alpha / 255.0);
	}

	public void FillRect(long x, long y, long width, long height, ObjoColour fillColor)
	{
		RawBitMap_FillRect(instance, x, y, width, height, fillColor.Red / 255.0, fillColor.Green / 255.0, fillColor.Blue / 255.0, fillColor.Alpha / 255.0);
	}

	public void FillRectAlpha(long x, long y, long width, long height, long alpha)
	{
		// The alpha is narrowed to a byte, so in the default unchecked context 256 becomes 0 and
		// 300 becomes 44.
		RawBitMap_FillRectAlpha(instance, x, y, width, height, (byte)alpha);
	}

	public void DrawPixel(long x, long y, ObjoColour value)
	{
		RawBitmap_DrawPixel(instance, x, y, value.Red / 255.0, value.Green / 255.0, value.Blue / 255.0, value.Alpha / 255.0);
	}

	[ObjoAssigns]
	public void Pixel(long x, long y, ObjoColour value)
	{
		// This is the setter half of the Pixel pair; the two-argument overload reads the same
		// pixel back.
		RawBitmap_SetPixel(instance, x, y, value.Red / 255.0, value.Green / 255.0, value.Blue / 255.0, value.Alpha / 255.0);
	}

	public ObjoColour Pixel(long x, long y)
	{
		// Rounding recovers the original byte; for example, 0.502 × 255 ≈ 128.01 becomes 128.
		double r = 0, g = 0, b = 0, a = 0;
		RawBitmap_GetPixel(instance, x, y, ref r, ref g, ref b, ref a);
		// Converting back rounds to the nearest byte; ObjoColour takes alpha first, then red, green, blue.
		return new ObjoColour((byte)Math.Round(a * 255), (byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));
	}

	[ObjoAssigns]
	public void PixelAlpha(long x, long y, long value)
	{
		// The value is narrowed to a byte in the same way as in FillRectAlpha.
		RawBitmap_SetPixelAlpha(instance, x, y, (byte)value);
	}

	public long PixelAlpha(long x, long y)
	{
		// The native byte widens to a long, so the result is always 0..255.
		return RawBitmap_GetPixelAlpha(instance, x, y);
	}

	[ObjoIgnore]
	public static IntPtr GetModuleHandshake()
	{
		// Passes the library's handshake pointer through unchanged.
		return RawBitmap_GetHandshake();
	}
}
}
