/*
 * Round-trips small pattern bitmaps through the BMP exporter and importer, in memory and through
 * temporary files, by calling registered signatures through Host the way a script would. Save and
 * Open build a new exporter or importer for each call. Pixels are compared over a fixed 3 x 2
 * area, which matches the Pattern size every test uses. The error cases check messages, and check
 * that a failed save neither overwrites an existing file nor leaves a new one.
 */
namespace Valsatia.Tests;

public class BmpTests
{
    private const string Importer = "Valsatia.GraphicsFormats.RawBmpImporter";
    private const string Exporter = "Valsatia.GraphicsFormats.RawBmpExporter";

    private static byte[] Save(object bitmap) =>
        (byte[])Host.Call(Host.New(Exporter), "SaveToMemoryBlock(Valsatia.RawBitmap)", bitmap)!;

    private static object Open(byte[] bytes) =>
        Host.Call(Host.New(Importer), "OpenFromMemoryBlock(MemoryBlock)", bytes)!;

    /// <summary>
    /// Only x &lt; 3 and y &lt; 2 are compared, so both bitmaps must be at least 3 x 2.
    /// </summary>
    private static void AssertSamePixels(object expected, object actual)
    {
        for (long y = 0; y < 2; y++)
            for (long x = 0; x < 3; x++)
                Assert.Equal(Host.Pixel(expected, x, y), Host.Pixel(actual, x, y));
    }

    [Theory]
    [InlineData(BitmapFormats.RGB, 24)]
    [InlineData(BitmapFormats.RGBA, 32)]
    public void RgbAndRgbaRoundTripThroughMemoryAndFile(BitmapFormats format, int bitsPerPixel)
    {
        var bitmap = Host.Pattern(3, 2, format);

        byte[] bytes = Save(bitmap);
        // Offset 28 is the bits-per-pixel field: the 14-byte file header plus 14 bytes into the
        // info header (size, width and height at 4 bytes each, then planes at 2).
        Assert.Equal(bitsPerPixel, BitConverter.ToUInt16(bytes, 28));
        var fromMemory = Open(bytes);
        Assert.Equal((long)format, Host.Get(fromMemory, "BitmapFormat"));
        AssertSamePixels(bitmap, fromMemory);

        string path = Host.TempPath(".bmp");
        try
        {
            Host.Call(Host.New(Exporter), "SaveToFile(Valsatia.RawBitmap,String)", bitmap, path);
            var fromFile = Host.Call(Host.New(Importer), "OpenFromFile(String)", path)!;
            Assert.Equal((long)format, Host.Get(fromFile, "BitmapFormat"));
            AssertSamePixels(bitmap, fromFile);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void GreyIsWrittenAsRgbWithTheGreyRepeated()
    {
        // The grey bitmap comes from converting the RGBA pattern, so its expected pixels are
        // already grey.
        var grey = Host.Pattern(3, 2, BitmapFormats.g);

        var read = Open(Save(grey));

        // Grey is not kept as a format; it reads back as RGB, and the pixel check below shows all
        // three channels are equal.
        Assert.Equal((long)BitmapFormats.RGB, Host.Get(read, "BitmapFormat"));
        AssertSamePixels(grey, read);
        var pixel = Host.Pixel(read, 1, 1);
        Assert.True(pixel.Red == pixel.Green && pixel.Green == pixel.Blue);
    }

    [Fact]
    public void ImporterRefusesPngBytesAndTruncatedBmp()
    {
        // These bytes start with the PNG signature, so the importer has to reject them with a
        // message containing "not a BMP".
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13];
        Assert.Contains("not a BMP", Assert.ThrowsAny<Exception>(() => Open(png)).Message);

        // Keeping 30 bytes keeps the whole file header and the start of the info header, so the
        // expected failure is the read error with detail after the colon, not the not-a-BMP one.
        byte[] truncated = Save(Host.Pattern(3, 2, BitmapFormats.RGB))[..30];
        Assert.Matches("^The BMP could not be read: .+", Assert.ThrowsAny<Exception>(() => Open(truncated)).Message);

        string missing = Host.TempPath(".bmp");
        Assert.ThrowsAny<Exception>(() => Host.Call(Host.New(Importer), "OpenFromFile(String)", missing));
    }

    [Fact]
    public void SaveToFileRefusesAnExistingFileAndLeavesNoFileOnFailure()
    {
        var bitmap = Host.Pattern(3, 2, BitmapFormats.RGB);
        string existing = Host.TempPath(".bmp");
        File.WriteAllText(existing, "keep");
        try
        {
            Assert.ThrowsAny<Exception>(() => Host.Call(Host.New(Exporter), "SaveToFile(Valsatia.RawBitmap,String)", bitmap, existing));
            Assert.Equal("keep", File.ReadAllText(existing));
        }
        finally
        {
            File.Delete(existing);
        }

        // TempPath("") names a folder that is never created, so out.bmp inside it cannot be
        // written.
        string unwritable = Path.Combine(Host.TempPath(""), "out.bmp");
        var error = Assert.ThrowsAny<Exception>(() => Host.Call(Host.New(Exporter), "SaveToFile(Valsatia.RawBitmap,String)", bitmap, unwritable));
        Assert.Equal("The file could not be written", error.Message);
        Assert.False(File.Exists(unwritable));
    }
}
