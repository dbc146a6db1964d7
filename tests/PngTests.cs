/*
 * Round-trips bitmaps through the PNG and ICO exporters and importers, which Host creates and
 * drives only by name. The tests check formats, header fields, text metadata, entry selection and
 * error messages. Each test saves with an exporter, reads the result back with a fresh importer
 * and compares pixels with AssertSamePixels. Tests that use files write to a temporary path and
 * delete it in a finally block, so a failed assertion leaves no file behind.
 */
using Objo.Runtime.Abstractions;

namespace Valsatia.Tests;

public class PngTests
{
    const string PngIn = "Valsatia.GraphicsFormats.RawPngImporter", PngOut = "Valsatia.GraphicsFormats.RawPngExporter";
    const string IcoIn = "Valsatia.GraphicsFormats.RawIcoImporter", IcoOut = "Valsatia.GraphicsFormats.RawIcoExporter";
    /// <summary>
    /// These eight names are set on the PNG exporter and read back from the importer, each carrying
    /// non-ASCII text to check that the encoding survives the round trip.
    /// </summary>
    static readonly string[] TextFields = ["Title", "Author", "Description", "Software", "Copyright", "Disclaimer", "Warning", "Source"];

    /// <summary>
    /// With Force8bitDepth, a 16-bit RRGGBB image reads back as 8-bit RGB. AssertSamePixels
    /// therefore allows a tolerance of 1 for rounding in that row. The other rows must match
    /// exactly and keep their format.
    /// </summary>
    [Theory]
    [InlineData(BitmapFormats.RGBA, false, BitmapFormats.RGBA)]
    [InlineData(BitmapFormats.RRGGBB, false, BitmapFormats.RRGGBB)]
    [InlineData(BitmapFormats.RRGGBB, true, BitmapFormats.RGB)]
    public void PngRoundTripKeepsFormatAndPixels(BitmapFormats format, bool force8bit, BitmapFormats expected)
    {
        var bitmap = Host.Pattern(5, 4, format);
        var bytes = (byte[])Host.Call(Host.New(PngOut), "SaveToMemoryBlock(Valsatia.RawBitmap)", bitmap)!;
        var importer = Host.New(PngIn);
        Host.Set(importer, "Force8bitDepth", force8bit);
        var read = Host.Call(importer, "OpenFromMemoryBlock(MemoryBlock)", bytes)!;
        Assert.Equal((long)expected, Host.Get(read, "BitmapFormat"));
        AssertSamePixels(bitmap, read, force8bit ? 1 : 0);
    }

    [Fact]
    public void PngFileCarriesTextsAndHeaderWithAlphaIgnored()
    {
        var exporter = Host.New(PngOut);
        foreach (var field in TextFields)
            Host.Set(exporter, field, field + " \u00e9t\u00e9");
        // IgnoreAlphaChannel drops alpha from the RGBA source, so the header reports 8-bit depth
        // with no alpha and the image reads back as RGB.
        Host.Set(exporter, "IgnoreAlphaChannel", true);
        string path = Host.TempPath(".png");
        Host.Call(exporter, "SaveToFile(Valsatia.RawBitmap,String)", Host.Pattern(3, 2, BitmapFormats.RGBA), path);
        try
        {
            var importer = Host.New(PngIn);
            var header = Host.Call(importer, "ReadHeader(String)", path)!;
            Assert.Equal((3L, 2L, 8L, false), (Host.Get(header, "Width"), Host.Get(header, "Height"), Host.Get(header, "Depth"), Host.Get(header, "HasAlphaChannel")));
            var read = Host.Call(importer, "OpenFromFile(String)", path)!;
            Assert.Equal((long)BitmapFormats.RGB, Host.Get(read, "BitmapFormat"));
            // The texts are read from the importer itself after OpenFromFile, not from the header
            // object.
            foreach (var field in TextFields)
                Assert.Equal(field + " \u00e9t\u00e9", Host.Get(importer, field));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void IcoOfPngAndDibEntriesReadsBackByIndex()
    {
        // The two AddBitmap calls differ only in their Boolean flag. Pixel (1,1) of the larger
        // image is made fully transparent, so its entry must carry alpha too.
        var small = Host.Pattern(3, 3, BitmapFormats.RGBA);
        var large = Host.Pattern(7, 5, BitmapFormats.RGBA);
        Host.Call(large, "Pixel(Integer,Integer,Colour)", 1L, 1L, new ObjoColour(0, 0, 0, 0));
        var exporter = Host.New(IcoOut);
        Host.Call(exporter, "AddBitmap(Valsatia.RawBitmap,Boolean)", small, true);
        Host.Call(exporter, "AddBitmap(Valsatia.RawBitmap,Boolean)", large, false);
        string path = Host.TempPath(".ico");
        Host.Call(exporter, "SaveBitmapsToFile(String)", path);
        try
        {
            var importer = Host.New(IcoIn);
            // A fresh importer reports -1 for both indexes. After entry n is opened it reports n
            // as current and 1 as last, the highest index of the two entries.
            Assert.Equal((-1L, -1L), (Host.Get(importer, "CurrentDirectoryIndex"), Host.Get(importer, "LastDirectoryIndex")));
            foreach (var (index, expected) in new[] { (0L, small), (1L, large) })
            {
                var read = Host.Call(importer, "OpenFromFile(String,Integer)", path, index)!;
                Assert.Equal((index, 1L), (Host.Get(importer, "CurrentDirectoryIndex"), Host.Get(importer, "LastDirectoryIndex")));
                AssertSamePixels(expected, read, 0);
            }
            // Reading from memory without an index returns the 7-wide entry and moves
            // CurrentDirectoryIndex to 1, even though entry 0 was opened just before.
            Host.Call(importer, "OpenFromFile(String,Integer)", path, 0L);
            Assert.Equal(7L, Host.Get(Host.Call(importer, "OpenFromMemoryBlock(MemoryBlock)", File.ReadAllBytes(path))!, "Width"));
            Assert.Equal(1L, Host.Get(importer, "CurrentDirectoryIndex"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void BadInputsAndSavesReportErrors()
    {
        var png = Host.New(PngIn);
        // Nine bytes without the PNG signature give "Not a PNG". A real PNG cut short by 20 bytes
        // passes that check and fails later as "Damaged".
        Assert.Contains("Not a PNG", Throws(() => Host.Call(png, "OpenFromMemoryBlock(MemoryBlock)", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 })));
        var bytes = (byte[])Host.Call(Host.New(PngOut), "SaveToMemoryBlock(Valsatia.RawBitmap)", Host.Pattern(4, 4, BitmapFormats.RGB))!;
        Assert.Contains("Damaged", Throws(() => Host.Call(png, "OpenFromMemoryBlock(MemoryBlock)", bytes[..^20])));

        var exporter = Host.New(IcoOut);
        var bitmap = Host.Pattern(2, 2, BitmapFormats.RGBA);
        // The path sits in a random directory that is never created, so both save methods must
        // fail with "cannot be written" and leave no file.
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "x.ico");
        // Saving before any AddBitmap gives "No bitmaps". A 257-pixel-wide bitmap is refused as it
        // is added, so the exporter stays empty until the 2x2 bitmap goes in.
        Assert.Contains("No bitmaps", Throws(() => Host.Call(exporter, "SaveBitmapsToFile(String)", Host.TempPath(".ico"))));
        Assert.Contains("too large", Throws(() => Host.Call(exporter, "AddBitmap(Valsatia.RawBitmap,Boolean)", Host.Pattern(257, 1, BitmapFormats.RGBA), false)));
        Host.Call(exporter, "AddBitmap(Valsatia.RawBitmap,Boolean)", bitmap, false);
        Assert.Contains("cannot be written", Throws(() => Host.Call(exporter, "SaveBitmapsToFile(String)", missing)));
        Assert.Contains("cannot be written", Throws(() => Host.Call(exporter, "SaveToFile(Valsatia.RawBitmap,String)", bitmap, missing)));
        Assert.False(File.Exists(missing));

        // The saved block holds one entry, index 0, so asking for index 1 is out of range.
        var ico = (byte[])Host.Call(exporter, "SaveBitmapsToMemoryBlock")!;
        Assert.Contains("out of range", Throws(() => Host.Call(Host.New(IcoIn), "OpenFromMemoryBlock(MemoryBlock,Integer)", ico, 1L)));
    }

    /// <summary>
    /// Assert.Throws matches the exact type, so an error raised as a subclass of Exception would
    /// fail these checks.
    /// </summary>
    private static string Throws(Action action) => Assert.Throws<Exception>(action).Message;

    /// <summary>
    /// The size is taken from expected only. Colour channels may differ by up to tolerance, while
    /// alpha must match exactly.
    /// </summary>
    private static void AssertSamePixels(object expected, object actual, int tolerance)
    {
        for (long y = 0; y < (long)Host.Get(expected, "Height")!; y++)
            for (long x = 0; x < (long)Host.Get(expected, "Width")!; x++)
            {
                ObjoColour a = Host.Pixel(expected, x, y), b = Host.Pixel(actual, x, y);
                Assert.True(Math.Abs(a.Red - b.Red) <= tolerance && Math.Abs(a.Green - b.Green) <= tolerance
                            && Math.Abs(a.Blue - b.Blue) <= tolerance && a.Alpha == b.Alpha, $"{a} vs {b} at {x},{y}");
            }
    }
}
