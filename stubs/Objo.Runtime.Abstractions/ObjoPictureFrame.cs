// Stands in for the Objo host's SDK: the host's Picture, holding real pixels in memory.
namespace Objo.Runtime.Abstractions;

public enum ObjoPixelChannels { Gray, Rgb, Rgba }

public enum ObjoAlphaMode { Opaque, Premultiplied }

public sealed class ObjoImageDescriptor
{
    public int Width { get; init; }
    public int Height { get; init; }
    public int Stride { get; init; }
    public int ByteLength => Stride * Height;
    public ObjoPixelChannels Channels { get; init; }
    public ObjoAlphaMode AlphaMode { get; init; }
    public byte[]? IccProfile { get; set; }
}

public sealed class ObjoImage
{
    private readonly byte[] pixels;

    internal ObjoImage(ObjoImageDescriptor descriptor, byte[] pixels)
    {
        if (pixels.Length != descriptor.ByteLength)
            throw new ArgumentException("Pixel data does not match the picture's size");
        Descriptor = descriptor;
        this.pixels = (byte[])pixels.Clone();
    }

    public ObjoImageDescriptor Descriptor { get; }

    /// <summary>A copy of the pixels, rows top to bottom, Stride bytes apart.</summary>
    public byte[] Snapshot() => (byte[])pixels.Clone();
}

public sealed class ObjoPictureFrame
{
    private ObjoPictureFrame(int width, int height, ObjoPixelChannels channels, int bytesPerPixel, ObjoAlphaMode alphaMode, byte[] pixels)
    {
        Image = new ObjoImage(new ObjoImageDescriptor
        {
            Width = width, Height = height, Stride = width * bytesPerPixel, Channels = channels, AlphaMode = alphaMode,
        }, pixels);
    }

    public ObjoImage Image { get; }

    public static ObjoPictureFrame FromGrey(int width, int height, byte[] pixels) =>
        new(width, height, ObjoPixelChannels.Gray, 1, ObjoAlphaMode.Opaque, pixels);

    public static ObjoPictureFrame FromRgb(int width, int height, byte[] pixels) =>
        new(width, height, ObjoPixelChannels.Rgb, 3, ObjoAlphaMode.Opaque, pixels);

    /// <summary>Takes premultiplied RGBA bytes.</summary>
    public static ObjoPictureFrame FromRgba(int width, int height, byte[] premultipliedPixels) =>
        new(width, height, ObjoPixelChannels.Rgba, 4, ObjoAlphaMode.Premultiplied, premultipliedPixels);
}
