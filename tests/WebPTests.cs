/*
 * Tests the WebP exporter and importer through Host: lossless round trips through files, lossy
 * error against quality, and file size against quality. It also covers the error messages for
 * wrong, truncated and tiny input. Save creates a fresh exporter on each call, sets Quality and
 * EncodeLossless, and returns the encoded bytes.
 */
using Objo.Runtime.Abstractions;

namespace Valsatia.Tests;

public class WebPTests
{
    private const string Importer = "Valsatia.GraphicsFormats.RawWebPImporter";
    private const string Exporter = "Valsatia.GraphicsFormats.RawWebPExporter";

    private static byte[] Save(object bitmap, double quality = 75, bool lossless = false)
    {
        var exporter = Host.New(Exporter);
        Host.Set(exporter, "Quality", quality);
        Host.Set(exporter, "EncodeLossless", lossless);
        return (byte[])Host.Call(exporter, "SaveToMemoryBlock(Valsatia.RawBitmap)", bitmap)!;
    }

    /// <summary>
    /// BGRA input must read back as RGBA with identical pixels. The header must report 8-bit depth
    /// with alpha and a format that is not lossy.
    /// </summary>
    [Theory]
    [InlineData(BitmapFormats.RGBA)]
    [InlineData(BitmapFormats.BGRA)]
    public void LosslessFileRoundTripGivesSameRgbaPixels(BitmapFormats format)
    {
        var bitmap = Host.Pattern(6, 5, format);
        var exporter = Host.New(Exporter);
        Host.Set(exporter, "EncodeLossless", true);
        string path = Host.TempPath(".webp");
        try
        {
            Host.Call(exporter, "SaveToFile(Valsatia.RawBitmap,String)", bitmap, path);
            var importer = Host.New(Importer);
            var header = Host.Call(importer, "ReadHeader(String)", path)!;
            Assert.Equal((6L, 5L, 8L, true, false), ((long)Host.Get(header, "Width")!, (long)Host.Get(header, "Height")!,
                (long)Host.Get(header, "Depth")!, (bool)Host.Get(header, "HasAlphaChannel")!, (bool)Host.Get(header, "LossyFormat")!));
            var read = Host.Call(importer, "OpenFromFile(String)", path)!;
            Assert.Equal((long)BitmapFormats.RGBA, Host.Get(read, "BitmapFormat"));
            for (long y = 0; y < 5; y++)
                for (long x = 0; x < 6; x++)
                    Assert.Equal(Host.Colour(x, y), Host.Pixel(read, x, y));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void LossySaveReadsAsLossyRgbWithClosePixels()
    {
        // Lossy encoding of an opaque RGB pattern reads back as RGB with alpha 255. Pixels only
        // need to be close: the summed absolute error over 8·6·3 = 144 samples must average at
        // most 8.
        var data = Save(Host.Pattern(8, 6, BitmapFormats.RGB), quality: 90);
        var importer = Host.New(Importer);
        var header = Host.Call(importer, "ReadHeader(MemoryBlock)", data)!;
        Assert.True((bool)Host.Get(header, "LossyFormat")!);
        Assert.False((bool)Host.Get(header, "HasAlphaChannel")!);
        var read = Host.Call(importer, "OpenFromMemoryBlock(MemoryBlock)", data)!;
        Assert.Equal((long)BitmapFormats.RGB, Host.Get(read, "BitmapFormat"));
        long error = 0;
        for (long y = 0; y < 6; y++)
            for (long x = 0; x < 8; x++)
            {
                ObjoColour want = Host.Colour(x, y), got = Host.Pixel(read, x, y);
                Assert.Equal(255, got.Alpha);
                error += Math.Abs(got.Red - want.Red) + Math.Abs(got.Green - want.Green) + Math.Abs(got.Blue - want.Blue);
            }
        Assert.InRange(error / (8.0 * 6 * 3), 0, 8);
    }

    [Fact]
    public void LowerQualityGivesFewerBytes()
    {
        var bitmap = Host.Pattern(8, 6, BitmapFormats.RGBA);
        // Only sizes of the same image are compared, so the test needs quality 10 to encode
        // smaller than quality 95.
        Assert.True(Save(bitmap, quality: 10).Length < Save(bitmap, quality: 95).Length);
    }

    [Fact]
    public void BadInputGivesItsOwnError()
    {
        // A short PNG prefix is refused with "not a WebP" by both ReadHeader and
        // OpenFromMemoryBlock.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 1, 0, 0, 0, 1, 8, 6, 0, 0, 0];
        var importer = Host.New(Importer);
        Assert.Contains("not a WebP", Assert.ThrowsAny<Exception>(() => Host.Call(importer, "ReadHeader(MemoryBlock)", png)).Message);
        Assert.Contains("not a WebP", Assert.ThrowsAny<Exception>(() => Host.Call(importer, "OpenFromMemoryBlock(MemoryBlock)", png)).Message);

        var data = Save(Host.Pattern(8, 8, BitmapFormats.RGB));
        // Half of a valid WebP passes the format check and fails as "damaged".
        Assert.Contains("damaged", Assert.ThrowsAny<Exception>(() => Host.Call(importer, "OpenFromMemoryBlock(MemoryBlock)", data[..(data.Length / 2)])).Message);

        string path = Host.TempPath(".webp");
        try
        {
            // A file holding the first 11 bytes gives "too small", a different message from the
            // half-length block above.
            File.WriteAllBytes(path, data[..11]);
            Assert.Contains("too small", Assert.ThrowsAny<Exception>(() => Host.Call(importer, "OpenFromFile(String)", path)).Message);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
