/*
 * Exercises RawBitmap and RawBitmapConverter through Host: constructor checks, pixel access per
 * format, blending, clipped shape drawing, crop, clone and conversion. It also covers the exchange
 * with ObjoPictureFrame, including ICC profiles. Small helpers wrap the by-name calls: Bitmap
 * builds a bitmap and optionally fills it, Draw builds a shape signature, and Alpha and Alphas
 * read alpha values. Colours are written alpha first, then red, green and blue, as Red and
 * HalfBlack show.
 */
using System.Buffers.Binary;
using System.Text;
using Objo.Runtime.Abstractions;

namespace Valsatia.Tests;

public class RawBitmapTests
{
    private static readonly ObjoColour Red = new(255, 255, 0, 0), White = new(255, 255, 255, 255), HalfBlack = new(128, 0, 0, 0);

    private static object Bitmap(long width, long height, long channels, ObjoColour? fill = null)
    {
        var bitmap = Host.New("Valsatia.RawBitmap", "Constructor(Integer,Integer,Integer)", width, height, channels);
        if (fill != null)
            Draw(bitmap, "FillRect", 0L, 0L, width, height, fill.Value);
        return bitmap;
    }

    /// <summary>
    /// Every shape takes four integers and a colour. A sixth argument appends Boolean to the
    /// signature string, so args must follow that order.
    /// </summary>
    private static void Draw(object bitmap, string shape, params object[] args) =>
        Host.Call(bitmap, shape + "(Integer,Integer,Integer,Integer,Colour" + (args.Length > 5 ? ",Boolean)" : ")"), args);

    private static void Set(object bitmap, long x, long y, ObjoColour colour) => Host.Call(bitmap, "Pixel(Integer,Integer,Colour)", x, y, colour);

    private static long Alpha(object bitmap, long x, long y) => (long)Host.Call(bitmap, "PixelAlpha(Integer,Integer)", x, y)!;

    /// <summary>
    /// Takes x,y pairs, so Alphas(b, 0, 0, 2, 1) reads pixels (0,0) and (2,1).
    /// </summary>
    private static long[] Alphas(object bitmap, params long[] xy) => xy.Chunk(2).Select(p => Alpha(bitmap, p[0], p[1])).ToArray();

    private static object? Convert(object bitmap, BitmapFormats format) => Host.Call(bitmap, "Convert(Valsatia.BitmapFormats)", (long)format);

    private static object? Converter(string member, object? argument) => Host.Registry.CallShared("Valsatia.RawBitmapConverter", member, argument);

    private static byte[] ToPicture(object? bitmap) => ((ObjoPictureFrame)Converter("ToPicture(Valsatia.RawBitmap)", bitmap)!).Image.Snapshot();

    /// <summary>
    /// ThrowsAny accepts Exception or any subclass, and only the message is compared.
    /// </summary>
    private static string Error(Action action) => Assert.ThrowsAny<Exception>(action).Message;

    /// <summary>
    /// Each message names the bad argument: a zero width, five channels, and a row of 11 bytes
    /// where 4 pixels of 3 channels need 12.
    /// </summary>
    [Theory]
    [InlineData("Constructor(Integer,Integer)", new long[] { 0, 5 }, "width and height")]
    [InlineData("Constructor(Integer,Integer,Integer)", new long[] { 2, 2, 5 }, "channels parameter")]
    [InlineData("Constructor(Integer,Integer,Integer,Integer)", new long[] { 4, 2, 3, 11 }, "rowBytes parameter")]
    public void ConstructorsRefuseBadArguments(string signature, long[] args, string message) =>
        Assert.StartsWith(message, Error(() => Host.New("Valsatia.RawBitmap", signature, args.Cast<object?>().ToArray())));

    [Fact]
    public void PixelsReadAndWriteInAnyFormat()
    {
        // This is a one-channel 4x2 bitmap with 8 bytes per row. Red written to it reads back as
        // grey 76. The alpha of 9 is not kept because the format has no alpha, so alpha stays 255.
        var grey = Host.New("Valsatia.RawBitmap", "Constructor(Integer,Integer,Integer,Integer)", 4L, 2L, 1L, 8L);
        Set(grey, 3, 1, Red);
        Host.Call(grey, "PixelAlpha(Integer,Integer,Integer)", 3L, 1L, 9L);
        Assert.Equal(new ObjoColour(255, 76, 76, 76), Host.Pixel(grey, 3, 1));
        Assert.Equal(255L, Alpha(grey, 3, 1));
        var cmyk = Convert(Bitmap(2, 2, 4), BitmapFormats.CMYK)!;
        Set(cmyk, 1, 1, Red);
        Assert.Equal(Red, Host.Pixel(cmyk, 1, 1));
        // CMYK has no alpha either: the colour written with alpha 77 reads back with 255, while
        // its red, green and blue survive exactly.
        Set(cmyk, 0, 1, new(77, 200, 120, 40));
        Assert.Equal(new ObjoColour(255, 200, 120, 40), Host.Pixel(cmyk, 0, 1));

        var rgba = Bitmap(2, 2, 4);
        Set(rgba, 1, 0, new(40, 10, 20, 30));
        Host.Call(rgba, "PixelAlpha(Integer,Integer,Integer)", 1L, 0L, 77L);
        Assert.Equal(new ObjoColour(77, 10, 20, 30), Host.Pixel(rgba, 1, 0));
        // Writing outside the bitmap is ignored, and reading outside returns default(ObjoColour)
        // instead of failing.
        Set(rgba, 2, -1, Red);
        Assert.Equal(default(ObjoColour), Host.Pixel(rgba, 2, 0));
    }

    [Fact]
    public void HalfTransparentColourBlendsSourceOver()
    {
        // Red at alpha 128 over white gives 255·127/255 = 127 in green and blue. On a clear RGBA
        // bitmap the colour is stored unchanged with its alpha.
        object rgb = Bitmap(1, 1, 3, White), clear = Bitmap(1, 1, 4);
        foreach (var b in new[] { rgb, clear })
            Host.Call(b, "DrawPixel(Integer,Integer,Colour)", 0L, 0L, Red with { Alpha = 128 });
        Assert.Equal(new ObjoColour(255, 255, 127, 127), Host.Pixel(rgb, 0, 0));
        Assert.Equal(Red with { Alpha = 128 }, Host.Pixel(clear, 0, 0));
    }

    [Fact]
    public void ShapesDrawClippedToTheBitmap()
    {
        var b = Bitmap(7, 5, 4);
        // The line includes both end points: (0,0), (2,1) and (4,2) are set, while (0,2), off the
        // line, is not.
        Draw(b, "DrawLine", 0L, 0L, 4L, 2L, Red);
        Assert.Equal([255, 255, 255, 0], Alphas(b, 0, 0, 2, 1, 4, 2, 0, 2));
        // The antialiased line from (0,3) to (4,4) crosses x=2 halfway between rows 3 and 4. Each
        // of those two pixels gets alpha 128, while the end points are full.
        Draw(b, "DrawLineAntialiased", 0L, 3L, 4L, 4L, Red);
        Assert.Equal([255, 128, 128, 255], Alphas(b, 0, 3, 2, 3, 2, 4, 4, 4));

        b = Bitmap(7, 10, 4);
        // In the 7x5 box the outline reaches the sides (0,2) and (6,2) and the bottom (3,4). It
        // leaves the centre (3,2) and the corner (0,0) clear. The second ellipse, drawn with true,
        // covers its top (3,5) and leaves the edge pixel (1,6) partly covered.
        Draw(b, "DrawEllipse", 0L, 0L, 7L, 5L, Red, false);
        Draw(b, "DrawEllipse", 0L, 5L, 7L, 5L, Red, true);
        Assert.Equal([255, 255, 255, 0, 0, 255], Alphas(b, 0, 2, 6, 2, 3, 4, 3, 2, 0, 0, 3, 5));
        Assert.InRange(Alpha(b, 1, 6), 1L, 254L);

        b = Bitmap(5, 5, 4);
        // DrawRect and FillRect take x, y, width and height. The 3x3 outline at (1,1) therefore
        // spans columns and rows 1..3 with an empty centre (2,2), and HalfBlack keeps alpha 128 on
        // a clear bitmap.
        Draw(b, "DrawRect", 1L, 1L, 3L, 3L, HalfBlack);
        Assert.Equal([128, 128, 128, 0], Alphas(b, 1, 1, 3, 1, 3, 3, 2, 2));
        // This fill spans x -3..0, so it is clipped to column 0 and (1,4) stays clear.
        Draw(b, "FillRect", -3L, 3L, 4L, 9L, Red);
        Assert.Equal(0L, Alpha(b, 1, 4));
        // FillRectAlpha changes only alpha: pixel (0,4), red from the clipped fill, keeps its
        // colour with alpha 9.
        Host.Call(b, "FillRectAlpha(Integer,Integer,Integer,Integer,Integer)", 0L, 4L, 9L, 9L, 9L);
        Assert.Equal(Red with { Alpha = 9 }, Host.Pixel(b, 0, 4));
    }

    [Fact]
    public void DrawBitmapBlendsTheSourceInTheTargetsFormat()
    {
        var source = Bitmap(2, 2, 4);
        Set(source, 0, 0, Red);
        Set(source, 1, 0, HalfBlack);
        var grey = Bitmap(3, 3, 1, White);
        // The 2x2 source lands at (1,2) in a 3x3 target, so only its top row fits. Red becomes
        // grey 76 at (1,2), and half-black over white becomes 127 at (2,2), while (1,1) and (2,1)
        // stay 255. A nil source is accepted and changes nothing.
        foreach (var (s, x, y) in new[] { (source, 1L, 2L), (null, 0L, 0L) })
            Host.Call(grey, "DrawBitmap(Valsatia.RawBitmap,Integer,Integer)", s, x, y);
        Assert.Equal([255, 255, 76, 127], new[] { (2, 1), (1, 1), (1, 2), (2, 2) }.Select(p => Host.Pixel(grey, p.Item1, p.Item2).Red));
    }

    [Fact]
    public void CropCloneAndConvertKeepThePixels()
    {
        var pattern = Host.Pattern(4, 3, BitmapFormats.RGBA);
        // Crop takes x, y, width and height, so the crop at (1,1) maps its (2,1) to source (3,2).
        // Starting at x=2, a width of 3 runs past the 4-pixel width and gives nil, as does an
        // unknown format value.
        Assert.Equal(Host.Colour(3, 2), Host.Pixel(Host.Call(pattern, "Crop(Integer,Integer,Integer,Integer)", 1L, 1L, 3L, 2L)!, 2, 1));
        Assert.Null(Host.Call(pattern, "Crop(Integer,Integer,Integer,Integer)", 2L, 1L, 3L, 2L));
        Assert.Null(Convert(pattern, (BitmapFormats)99));

        var back = Convert(Convert(pattern, BitmapFormats.RRGGBBAA)!, BitmapFormats.RGBA)!;
        // Cloning a BGR bitmap with true returns RGBA whose pixels keep their colour with alpha
        // 255.
        var clone = Host.Call(Host.Pattern(4, 3, BitmapFormats.BGR), "Clone(Boolean)", true)!;
        Assert.Equal((long)BitmapFormats.RGBA, Host.Get(clone, "BitmapFormat"));
        for (long y = 0; y < 3; y++)
            for (long x = 0; x < 4; x++)
            {
                Assert.Equal(Host.Colour(x, y), Host.Pixel(back, x, y));
                Assert.Equal(Host.Colour(x, y) with { Alpha = 255 }, Host.Pixel(clone, x, y));
            }

        var rgb = Bitmap(4, 1, 3);
        // Black, white, pure red and a mixed colour must all survive RGB to CMYK and back without
        // loss.
        ObjoColour[] colours = [new(255, 51, 102, 204), Red, new(255, 0, 0, 0), White];
        for (int i = 0; i < 4; i++)
            Set(rgb, i, 0, colours[i]);
        var again = Convert(Convert(rgb, BitmapFormats.CMYK)!, BitmapFormats.RGB)!;
        Assert.Equal(colours, Enumerable.Range(0, 4).Select(i => Host.Pixel(again, i, 0)));
    }

    [Fact]
    public void ToPictureCopiesPixelsAndRefusesCmykAndNil()
    {
        Assert.Equal(new byte[] { 0, 10 }, ToPicture(Host.Pattern(2, 1, BitmapFormats.g)));
        // 16-bit RRGGBB comes out as three bytes per pixel.
        Assert.Equal(new byte[] { 0, 0, 0, 30, 0, 10 }, ToPicture(Host.Pattern(2, 1, BitmapFormats.RRGGBB)));
        var padded = Host.New("Valsatia.RawBitmap", "Constructor(Integer,Integer,Integer,Integer)", 3L, 2L, 3L, 10L);
        Set(padded, 0, 0, new(255, 11, 12, 13));
        Set(padded, 0, 1, new(255, 1, 2, 3));
        Set(padded, 2, 1, new(255, 4, 5, 6));
        // ToPicture drops row padding: the 3x2 RGB bitmap with 10-byte rows gives 9 bytes per row,
        // 18 in all. The grey one with 3-byte rows gives 2 bytes per row.
        Assert.Equal(new byte[] { 11, 12, 13, 0, 0, 0, 0, 0, 0, 1, 2, 3, 0, 0, 0, 4, 5, 6 }, ToPicture(padded));
        var paddedGrey = Host.New("Valsatia.RawBitmap", "Constructor(Integer,Integer,Integer,Integer)", 2L, 2L, 1L, 3L);
        Set(paddedGrey, 0, 1, new(255, 9, 9, 9));
        Assert.Equal(new byte[] { 0, 0, 9, 0 }, ToPicture(paddedGrey));
        var rgba = Bitmap(2, 1, 4);
        Set(rgba, 0, 0, new(51, 255, 0, 255));
        // RGBA output is premultiplied with alpha last: alpha 51 with red 255, green 0 and blue
        // 255 becomes 51·255/255 = 51, 0, 51, 51.
        Assert.Equal(new byte[] { 51, 0, 51, 51, 0, 0, 0, 0 }, ToPicture(rgba));

        Assert.Equal("CMYK format is not supported", Error(() => ToPicture(Host.Pattern(2, 1, BitmapFormats.CMYK))));
        Assert.Equal("Parameter may not be nil", Error(() => ToPicture(null)));
    }

    /// <summary>
    /// Builds a minimal ICC profile: a 128-byte zero header and a tag count of 1. Then comes one
    /// tag-table entry, "desc", pointing at offset 144 with size 4 plus the body, followed by the
    /// type signature and the body.
    /// </summary>
    private static byte[] Profile(string type, params byte[] body)
    {
        var icc = new byte[148 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(icc.AsSpan(128), 1);
        Encoding.ASCII.GetBytes("desc").CopyTo(icc, 132);
        BinaryPrimitives.WriteInt32BigEndian(icc.AsSpan(136), 144);
        BinaryPrimitives.WriteInt32BigEndian(icc.AsSpan(140), 4 + body.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(icc, 144);
        body.CopyTo(icc, 148);
        return icc;
    }

    /// <summary>
    /// The mluc record lists one enUS string of 8 bytes at offset 28 from the tag start, past type,
    /// reserved, count, record size and the 12-byte record. That string is "sRGB" in UTF-16
    /// big-endian. The desc body is 4 reserved bytes, a count of 5, then "Grey" and a NUL.
    /// </summary>
    public static TheoryData<byte[], string> Profiles() => new()
    {
        { Profile("mluc", [0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 12, .. "enUS"u8, 0, 0, 0, 8, 0, 0, 0, 28, .. Encoding.BigEndianUnicode.GetBytes("sRGB")]), "sRGB" },
        { Profile("desc", [0, 0, 0, 0, 0, 0, 0, 5, .. "Grey"u8, 0]), "Grey" },
    };

    [Theory]
    [MemberData(nameof(Profiles))]
    public void FromPictureReadsPixelsAndTheProfileName(byte[] icc, string name)
    {
        // The premultiplied bytes 51,0,51,51 read back as (51,255,0,255), and ToPicture yields the
        // same bytes again, so the two conversions undo each other for this pixel.
        var picture = ObjoPictureFrame.FromRgba(2, 1, [51, 0, 51, 51, 10, 20, 30, 255]);
        picture.Image.Descriptor.IccProfile = icc;
        var bitmap = Converter("FromPicture(Picture)", picture)!;
        Assert.Equal(new ObjoColour(51, 255, 0, 255), Host.Pixel(bitmap, 0, 0));
        Assert.Equal(picture.Image.Snapshot(), ToPicture(bitmap));
        Assert.Equal(name, Host.Get(bitmap, "ICCProfileName"));
        Assert.Equal(icc, (byte[])Host.Get(bitmap, "ICCProfileData")!);

        var grey = Bitmap(1, 1, 1);
        // The profile copies from a clone into a grey bitmap with its name intact, while
        // converting to CMYK gives a bitmap without a profile.
        Host.Call(grey, "CopyICCColorProfileFrom(Valsatia.RawBitmap)", Host.Call(bitmap, "Clone(Boolean)", false));
        Assert.Equal(name, Host.Get(grey, "ICCProfileName"));
        Assert.False((bool)Host.Get(Convert(bitmap, BitmapFormats.CMYK)!, "HasICCProfile")!);
        Host.Call(grey, "ClearICCProfile");
        Assert.False((bool)Host.Get(grey, "HasICCProfile")!);
    }

    [Fact]
    public void FromPictureRefusesNilAndADamagedProfile()
    {
        Assert.Equal("Parameter may not be nil", Error(() => Converter("FromPicture(Picture)", null)));
        var picture = ObjoPictureFrame.FromGrey(1, 1, [7]);
        // Cutting the profile at 131 bytes leaves its tag count incomplete, which is reported as
        // invalid data.
        picture.Image.Descriptor.IccProfile = Profile("desc")[..131];
        Assert.Equal("Invalid ICC profile data.", Error(() => Converter("FromPicture(Picture)", picture)));
    }
}
