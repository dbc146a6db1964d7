/*
 * Checks the Radiance HDR exporter and importer. Float RGBf data must round-trip within RGBE
 * precision, and 8-bit RGB must come back as RGB or as 16-bit RRGGBB, depending on the import
 * format asked for. DefaultImportFormat chooses the result of the one-argument open, and foreign,
 * empty or cut-short data and existing files give fixed messages. Bitmaps are made through the
 * registry, but their pixels are written and read straight through RawBitmap's ImageBytes memory
 * with Marshal.Copy. The tests therefore need the registry's instances to be RawBitmap objects.
 */
using System.Runtime.InteropServices;

namespace Valsatia.Tests;

public class HdrTests
{
    private const string Importer = "Valsatia.GraphicsFormats.RawHdrImporter";
    private const string Exporter = "Valsatia.GraphicsFormats.RawHdrExporter";
    /// <summary>
    /// These are the values passed for the HdrImportFormats argument and for DefaultImportFormat; 7
    /// is used below as a value outside them.
    /// </summary>
    private const long RGB = 0, RRGGBB = 1, RGBf = 2;

    // Red ramps across, green down, blue is fixed: 4 x 2 pixels.
    private static readonly byte[] RgbPixels =
        [255, 0, 40, 200, 30, 40, 128, 60, 40, 64, 90, 40, 255, 120, 40, 200, 150, 40, 128, 180, 40, 64, 210, 40];

    private static object RgbBitmap(long width, long height, byte[] pixels)
    {
        var bitmap = Host.New("Valsatia.RawBitmap", "Constructor(Integer,Integer,Integer)", width, height, 3L);
        // The bytes are copied as one block from the start of the image memory, so they line up
        // with rows only if RawBitmap packs rows without padding.
        Marshal.Copy(pixels, 0, ((RawBitmap)bitmap).ImageBytes, pixels.Length);
        return bitmap;
    }

    private static byte[] Bytes(object bitmap)
    {
        var raw = (RawBitmap)bitmap;
        // RowBytes * Height copies the whole image memory, including any bytes at the end of each
        // row.
        var bytes = new byte[raw.RowBytes * raw.Height];
        Marshal.Copy(raw.ImageBytes, bytes, 0, bytes.Length);
        return bytes;
    }

    private static float[] Floats(object bitmap)
    {
        var bytes = Bytes(bitmap);
        var floats = new float[bytes.Length / 4];
        // Each group of 4 bytes is reinterpreted as a float in the machine's byte order, the
        // reverse of the Marshal.Copy that wrote them.
        Buffer.BlockCopy(bytes, 0, floats, 0, bytes.Length);
        return floats;
    }

    [Fact]
    public void FloatPixelsAboveOneRoundTripAsRgbf()
    {
        // 2 x 2 pixels at 3 floats each; 4.5 and 100 check that values above 1 are not clamped,
        // and the 0, 0, 0 pixel checks black.
        float[] values = [4.5f, 1.25f, 0.2f, 0, 0, 0, 0.5f, 0.25f, 0.125f, 100, 3, 0.75f];
        // The zeroed RGB bitmap is converted to RGBf first, so the floats below are written into
        // float-sized samples.
        var bitmap = Host.Call(RgbBitmap(2, 2, new byte[12]), "Convert(Valsatia.BitmapFormats)", (long)BitmapFormats.RGBf)!;
        Marshal.Copy(values, 0, ((RawBitmap)bitmap).ImageBytes, values.Length);

        var data = (byte[])Host.Call(Host.New(Exporter), "SaveToMemoryBlock(Valsatia.RawBitmap)", bitmap)!;
        Assert.StartsWith("#?RADIANCE", System.Text.Encoding.ASCII.GetString(data));
        var back = Host.Call(Host.New(Importer), "OpenFromMemoryBlock(MemoryBlock,Valsatia.GraphicsFormats.HdrImportFormats)", data, RGBf)!;

        Assert.Equal((long)BitmapFormats.RGBf, Host.Get(back, "BitmapFormat"));
        Assert.Equal(2L, Host.Get(back, "Width"));
        var read = Floats(back);
        for (int pixel = 0; pixel < 4; pixel++)
        {
            // RGBE keeps 8 bits of mantissa below the pixel's largest component.
            float largest = values.Skip(pixel * 3).Take(3).Max();
            // The allowed error grows with the pixel's largest component. For pixel 3 (100, 3,
            // 0.75) it is 100 / 128 ≈ 0.78, so 0.75 may read back as about 0; the black pixel must
            // come back exactly 0.
            for (int i = pixel * 3; i < pixel * 3 + 3; i++)
                Assert.InRange(read[i], values[i] - largest / 128, values[i] + largest / 128);
        }
    }

    [Fact]
    public void RgbPixelsSavedToFileComeBackAsRgbAndRrggbb()
    {
        var path = Host.TempPath(".hdr");
        try
        {
            Host.Call(Host.New(Exporter), "SaveToFile(Valsatia.RawBitmap,String)", RgbBitmap(4, 2, RgbPixels), path);
            var importer = Host.New(Importer);
            var rgb = Bytes(Host.Call(importer, "OpenFromFile(String,Valsatia.GraphicsFormats.HdrImportFormats)", path, RGB)!);
            var deep = Bytes(Host.Call(importer, "OpenFromFile(String,Valsatia.GraphicsFormats.HdrImportFormats)", path, RRGGBB)!);

            for (int i = 0; i < RgbPixels.Length; i++)
            {
                // RGB may be off by 3. For RRGGBB, the 16-bit sample at i * 2 should be about the
                // byte times 257; for 128 the range is 32125 to 33667.
                Assert.InRange(rgb[i], RgbPixels[i] - 3, RgbPixels[i] + 3);
                int sample = BitConverter.ToUInt16(deep, i * 2);
                Assert.InRange(sample, (RgbPixels[i] - 3) * 257, (RgbPixels[i] + 3) * 257);
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void DefaultImportFormatPicksWhatTheOneArgumentOpenReturns()
    {
        var data = (byte[])Host.Call(Host.New(Exporter), "SaveToMemoryBlock(Valsatia.RawBitmap)", RgbBitmap(4, 2, RgbPixels))!;
        var importer = Host.New(Importer);
        // Before any set, the default is RGB.
        Assert.Equal(RGB, Host.Get(importer, "DefaultImportFormat"));
        Assert.Equal((long)BitmapFormats.RGB, Host.Get(Host.Call(importer, "OpenFromMemoryBlock(MemoryBlock)", data)!, "BitmapFormat"));

        Host.Set(importer, "DefaultImportFormat", RRGGBB);
        Assert.Equal((long)BitmapFormats.RRGGBB, Host.Get(Host.Call(importer, "OpenFromMemoryBlock(MemoryBlock)", data)!, "BitmapFormat"));
        // The setter accepts 7; the error only appears when opening.
        Host.Set(importer, "DefaultImportFormat", 7L);
        var error = Assert.Throws<Exception>(() => Host.Call(importer, "OpenFromMemoryBlock(MemoryBlock)", data));
        Assert.Equal("Unknown HDR import format", error.Message);
    }

    [Theory]
    [InlineData("\u0089PNG\r\n\u001a\n\0\0\0\rIHDR", "The data is not a Radiance HDR image")]
    [InlineData("", "Data may not be empty")]
    [InlineData("#?RADIANCE\nFORMAT=32-bit_rle_rgbe\n\n-Y 1 +X 8\n\u0002\u0002\0\u0008", "The Radiance HDR image is damaged and cannot be decoded")]
    public void ForeignEmptyOrCutShortDataIsRefused(string data, string message)
    {
        var bytes = System.Text.Encoding.Latin1.GetBytes(data);
        var error = Assert.Throws<Exception>(() => Host.Call(Host.New(Importer), "OpenFromMemoryBlock(MemoryBlock)", bytes));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void SaveToFileLeavesAnExistingFileAlone()
    {
        var path = Host.TempPath(".hdr");
        File.WriteAllText(path, "keep");
        try
        {
            var error = Assert.Throws<Exception>(() =>
                Host.Call(Host.New(Exporter), "SaveToFile(Valsatia.RawBitmap,String)", RgbBitmap(4, 2, RgbPixels), path));
            // The test checks both the exact message and that the file's content is unchanged.
            Assert.Equal("File already exists", error.Message);
            Assert.Equal("keep", File.ReadAllText(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
