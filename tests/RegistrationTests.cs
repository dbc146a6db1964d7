/*
 * Checks that each format importer and exporter exposes registered Information with its file
 * extension and "public.image" as the UTI it conforms to. It also checks that the registered
 * constructors of CMYKColour and RawBitmap build working objects.
 */
namespace Valsatia.Tests;

public class RegistrationTests
{
    /// <summary>
    /// Assert.Contains checks one extension per type, not the whole list, so the BMP exporter row
    /// names dib and the JPEG rows name jpg and jpeg.
    /// </summary>
    [Theory]
    [InlineData("Valsatia.GraphicsFormats.RawWebPImporter", "webp")]
    [InlineData("Valsatia.GraphicsFormats.RawWebPExporter", "webp")]
    [InlineData("Valsatia.GraphicsFormats.RawBmpImporter", "bmp")]
    [InlineData("Valsatia.GraphicsFormats.RawBmpExporter", "dib")]
    [InlineData("Valsatia.GraphicsFormats.RawJpegImporter", "jpg")]
    [InlineData("Valsatia.GraphicsFormats.RawJpegExporter", "jpeg")]
    [InlineData("Valsatia.GraphicsFormats.RawPngImporter", "png")]
    [InlineData("Valsatia.GraphicsFormats.RawPngExporter", "png")]
    [InlineData("Valsatia.GraphicsFormats.RawIcoImporter", "ico")]
    [InlineData("Valsatia.GraphicsFormats.RawIcoExporter", "ico")]
    [InlineData("Valsatia.GraphicsFormats.RawHdrImporter", "hdr")]
    [InlineData("Valsatia.GraphicsFormats.RawHdrExporter", "hdr")]
    public void EachFormatPackageRegistersItsInformation(string typeName, string extension)
    {
        var information = Host.Registry.Get(typeName, "Information")!;
        Assert.Contains(extension, (string[])Host.Get(information, "FileExtensions")!);
        Assert.Equal("public.image", Host.Get(information, "UTIConformsTo"));
    }

    [Fact]
    public void RegisteredConstructorsBuildTheirTypes()
    {
        // A black value of 300 comes back as 44, which is 300 − 256, so only its low eight bits
        // are kept. Alpha 128 is kept as given.
        var colour = Host.New("Valsatia.CMYKColour", "Constructor(Integer,Integer,Integer,Integer,Integer)", 10L, 20L, 30L, 300L, 128L);
        Assert.Equal(44L, Host.Get(colour, "Black"));
        Assert.Equal(128L, Host.Get(colour, "Alpha"));

        // The three integers are width, height and channels, and one channel gives format g.
        // Dispose can then be called on the bitmap.
        var bitmap = Host.New("Valsatia.RawBitmap", "Constructor(Integer,Integer,Integer)", 3L, 2L, 1L);
        Assert.Equal((long)BitmapFormats.g, Host.Get(bitmap, "BitmapFormat"));
        Host.Call(bitmap, "Dispose");
    }
}
