/*
 * Exercises the JPEG exporter and importer through the registry. It covers RGB, grayscale and CMYK
 * round trips, compared within 4 per byte, and density read from patched JFIF header bytes. It
 * also covers the effect of Progressive and Quality on the output, and the errors for damaged
 * data, oversized images and missing or unwritable files. Pixels are written and sampled directly
 * in RawBitmap's memory, with pixel (x, y) at y * RowBytes + x * PixelBytes. Most pictures are two
 * flat halves, and samples are taken well inside each half so that lossy compression keeps them
 * near their colour.
 */
using System.Runtime.InteropServices;

namespace Valsatia.Tests;

public class JpegTests
{
    private const string Exporter = "Valsatia.GraphicsFormats.RawJpegExporter";
    private const string Importer = "Valsatia.GraphicsFormats.RawJpegImporter";

    // Pixels are written and read as the stored bytes, so that CMYK ink amounts are checked as they are.
    private static object Bitmap(long width, long height, BitmapFormats format, Func<long, long, byte[]> pixel)
    {
        // The bitmap is made as RGB and converted before filling, so each callback's bytes land in
        // the target format's layout and should be PixelBytes long.
        var bitmap = Host.New("Valsatia.RawBitmap", "Constructor(Integer,Integer,Integer)", width, height, 3L);
        if (format != BitmapFormats.RGB)
            bitmap = Host.Call(bitmap, "Convert(Valsatia.BitmapFormats)", (long)format)!;
        var raw = (RawBitmap)bitmap;
        for (long y = 0; y < height; y++)
            for (long x = 0; x < width; x++)
            {
                byte[] bytes = pixel(x, y);
                Marshal.Copy(bytes, 0, raw.ImageBytes + (nint)(y * raw.RowBytes + x * raw.PixelBytes), bytes.Length);
            }
        return bitmap;
    }

    private static byte[] Sample(object bitmap, long x, long y)
    {
        var raw = (RawBitmap)bitmap;
        var bytes = new byte[raw.PixelBytes];
        Marshal.Copy(raw.ImageBytes + (nint)(y * raw.RowBytes + x * raw.PixelBytes), bytes, 0, bytes.Length);
        return bytes;
    }

    private static void Near(byte[] expected, byte[] actual)
    {
        // The range is worked out in int, so expected values near 0 or 255 do not wrap; for 200 it
        // is 196 to 204.
        Assert.Equal(expected.Length, actual.Length);
        for (int i = 0; i < expected.Length; i++)
            Assert.InRange(actual[i], expected[i] - 4, expected[i] + 4);
    }

    private static object TwoAreas(BitmapFormats format, byte[] left, byte[] right) =>
        Bitmap(32, 16, format, (x, y) => x < 16 ? left : right);

    private static object Open(byte[] jpeg, bool grayscale = false)
    {
        var importer = Host.New(Importer);
        Host.Set(importer, "Grayscale", grayscale);
        return Host.Call(importer, "OpenFromMemoryBlock(MemoryBlock)", jpeg)!;
    }

    private static byte[] Save(object bitmap, Action<object>? setUp = null)
    {
        var exporter = Host.New(Exporter);
        setUp?.Invoke(exporter);
        return (byte[])Host.Call(exporter, "SaveToMemoryBlock(Valsatia.RawBitmap)", bitmap)!;
    }

    [Fact]
    public void RgbFileRoundTripKeepsFlatColoursAndReadsDensity()
    {
        byte[] red = [200, 30, 40], blue = [20, 60, 220];
        string path = Host.TempPath(".jpg");
        Host.Call(Host.New(Exporter), "SaveToFile(Valsatia.RawBitmap,String)", TwoAreas(BitmapFormats.RGB, red, blue), path);
        var bitmap = Host.Call(Host.New(Importer), "OpenFromFile(String)", path)!;
        File.Delete(path);
        Assert.Equal((long)BitmapFormats.RGB, Host.Get(bitmap, "BitmapFormat"));
        Assert.Equal(32L, Host.Get(bitmap, "Width"));
        Near(red, Sample(bitmap, 4, 8));
        Near(blue, Sample(bitmap, 28, 8));
        // A bitmap exported without a density set reads back 72.
        Assert.Equal(72L, Host.Get(bitmap, "HorizontalResolution"));

        // JFIF density in dots per centimetre: 118 x 59 is 300 x 150 dpi.
        byte[] jpeg = Save(bitmap);
        // Offset 13 is the JFIF units byte, after SOI, the APP0 marker, its length, "JFIF\0" and
        // the version; the densities follow as big-endian pairs. 118 × 2.54 = 299.72, which the
        // expected value shows rounded to 300.
        jpeg[13] = 2;
        jpeg[14] = 0; jpeg[15] = 118;
        jpeg[16] = 0; jpeg[17] = 59;
        var dense = Open(jpeg);
        Assert.Equal(300L, Host.Get(dense, "HorizontalResolution"));
        Assert.Equal(150L, Host.Get(dense, "VerticalResolution"));
    }

    [Fact]
    public void GrayscaleOnExportAndOnImportGivesGrey()
    {
        byte[] red = [200, 30, 40], blue = [20, 60, 220];
        var colour = TwoAreas(BitmapFormats.RGBA, [.. red, 255], [.. blue, 255]);
        // Weights of 0.299, 0.587 and 0.114 give 81.97, which rounds to 82, for the red area and
        // 66.28, which rounds to 66, for the blue one.
        byte[] greyRed = [(byte)Math.Round(0.299 * 200 + 0.587 * 30 + 0.114 * 40)];
        byte[] greyBlue = [(byte)Math.Round(0.299 * 20 + 0.587 * 60 + 0.114 * 220)];

        // One bitmap is grey because the exporter's Grayscale is set, the other because the
        // importer's is; both must read back as g.
        var exported = Open(Save(colour, e => Host.Set(e, "Grayscale", true)));
        var imported = Open(Save(colour), grayscale: true);
        foreach (var bitmap in new[] { exported, imported })
        {
            Assert.Equal((long)BitmapFormats.g, Host.Get(bitmap, "BitmapFormat"));
            Near(greyRed, Sample(bitmap, 4, 8));
            Near(greyBlue, Sample(bitmap, 28, 8));
        }
    }

    [Fact]
    public void CmykRoundTripKeepsInkAmounts()
    {
        byte[] left = [200, 10, 0, 50], right = [0, 120, 230, 0];
        var bitmap = Open(Save(TwoAreas(BitmapFormats.CMYK, left, right)));
        Assert.Equal((long)BitmapFormats.CMYK, Host.Get(bitmap, "BitmapFormat"));
        Near(left, Sample(bitmap, 4, 8));
        Near(right, Sample(bitmap, 28, 8));
    }

    [Fact]
    public void ProgressiveAndQualityShapeTheOutput()
    {
        // The busy pattern gives the compressor real detail, so quality visibly changes the size;
        // the byte casts wrap.
        var detailed = Bitmap(64, 64, BitmapFormats.RGB, (x, y) => [(byte)(x * 37 ^ y * 11), (byte)(x * y), (byte)(y * 29)]);
        // 0xC2 is the progressive start-of-frame marker. Because a 0xFF inside entropy-coded data
        // is followed by 0x00, the pair 0xFF 0xC2 only appears as that marker.
        static bool HasMarker(byte[] jpeg, byte marker) => jpeg.Zip(jpeg.Skip(1)).Any(p => p.First == 0xFF && p.Second == marker);

        byte[] progressive = Save(detailed, e => Host.Set(e, "Progressive", true));
        byte[] plain = Save(detailed);
        Assert.True(HasMarker(progressive, 0xC2));
        Assert.False(HasMarker(plain, 0xC2));
        // Quality 20 must give a smaller file than the exporter's default.
        Assert.True(Save(detailed, e => Host.Set(e, "Quality", 20L)).Length < plain.Length);
    }

    [Theory]
    [InlineData(true, "Premature end of JPEG file")]
    [InlineData(false, "Not a JPEG file")]
    public void DamagedBytesThrowLibjpegsMessage(bool truncated, string message)
    {
        byte[] jpeg = Save(TwoAreas(BitmapFormats.RGB, [1, 2, 3], [250, 250, 250]), e => Host.Set(e, "Progressive", true));
        // The cut keeps the first two thirds of the progressive file; the other input has no JPEG
        // header at all.
        byte[] bad = truncated ? jpeg[..(jpeg.Length * 2 / 3)] : "hello, not a picture"u8.ToArray();
        var importer = Host.New(Importer);
        var error = Assert.Throws<Exception>(() => Host.Call(importer, "OpenFromMemoryBlock(MemoryBlock)", bad));
        Assert.Contains(message, error.Message);
        // The importer still works after the error.
        Assert.NotNull(Host.Call(importer, "OpenFromMemoryBlock(MemoryBlock)", jpeg));

        // A width of 70000 is above the 65500 limit in the expected message, so the save fails on
        // size before any pixels matter.
        var tooWide = Host.New("Valsatia.RawBitmap", "Constructor(Integer,Integer,Integer)", 70000L, 1L, 3L);
        error = Assert.Throws<Exception>(() => Save(tooWide));
        Assert.Equal("Special error: Maximum supported image dimension is 65500 pixels", error.Message);
    }

    [Fact]
    public void MissingFilesFail()
    {
        string missing = Host.TempPath(".jpg");
        Assert.Throws<Exception>(() => Host.Call(Host.New(Importer), "OpenFromFile(String)", missing));

        // missing was never created, so a path inside it cannot be written, and the save must fail
        // without leaving a file.
        string unwritable = Path.Combine(missing, "out.jpg");
        var error = Assert.Throws<Exception>(() => Host.Call(Host.New(Exporter), "SaveToFile(Valsatia.RawBitmap,String)",
            TwoAreas(BitmapFormats.RGB, [1, 2, 3], [4, 5, 6]), unwritable));
        Assert.Equal("The file could not be written", error.Message);
        Assert.False(File.Exists(unwritable));
    }
}
