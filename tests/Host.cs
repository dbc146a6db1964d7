/*
 * Loads the six packages once into one shared ObjoRegistry when Host is first used. It wraps
 * registry calls so tests pass a receiver instead of a type name. Call, Get and Set find the type
 * by the receiver's runtime full name, so they only work when that CLR name equals the registered
 * type name. Pattern and Colour give every test the same fixed pixels. TempPath makes a new random
 * name in the temp folder without creating anything.
 */
using Objo.Runtime.Abstractions;

namespace Valsatia.Tests;

/// <summary>The six packages loaded into the stand-in registry, and calls through it as a script makes them.</summary>
public static class Host
{
    public static readonly string[] Packages =
    [
        "Valsatia", "Valsatia.GraphicsFormats.WebP", "Valsatia.GraphicsFormats.Bmp",
        "Valsatia.GraphicsFormats.Jpeg", "Valsatia.GraphicsFormats.Png", "Valsatia.GraphicsFormats.Hdr",
    ];

    /// <summary>
    /// The static initializer runs Load once, so every test shares this registry and its loaded
    /// packages.
    /// </summary>
    public static readonly ObjoRegistry Registry = Load();

    private static ObjoRegistry Load()
    {
        var registry = new ObjoRegistry();
        foreach (var package in Packages)
            registry.LoadPackage(package);
        return registry;
    }

    public static object New(string typeName, string signature = "Constructor", params object?[] args) =>
        Registry.Construct(typeName, signature, args)!;

    /// <summary>Calls an instance method of the receiver's registered type.</summary>
    public static object? Call(object receiver, string signature, params object?[] args) =>
        Registry.Call(receiver.GetType().FullName!, signature, [receiver, .. args]);

    public static object? Get(object receiver, string name) => Registry.Get(receiver.GetType().FullName!, name, receiver);

    public static void Set(object receiver, string name, object? value) => Registry.Set(receiver.GetType().FullName!, name, receiver, value);

    /// <summary>A bitmap of the given format whose pixel (x, y) is Colour(x, y), made through the registry.</summary>
    public static object Pattern(long width, long height, BitmapFormats format)
    {
        // The two-argument constructor's bitmap is returned unchanged when RGBA is asked for; any
        // other format comes from Convert.
        var rgba = New("Valsatia.RawBitmap", "Constructor(Integer,Integer)", width, height);
        for (long y = 0; y < height; y++)
            for (long x = 0; x < width; x++)
                Call(rgba, "Pixel(Integer,Integer,Colour)", x, y, Colour(x, y));
        if (format == BitmapFormats.RGBA)
            return rgba;
        return Call(rgba, "Convert(Valsatia.BitmapFormats)", (long)format)!;
    }

    /// <summary>
    /// For (2, 1) this gives alpha 235, red 60, green 40, blue 30; the byte casts wrap for larger
    /// coordinates, for example 30 * 9 = 270 becomes 14.
    /// </summary>
    public static ObjoColour Colour(long x, long y) => new((byte)(255 - 20 * y), (byte)(30 * x), (byte)(40 * y), (byte)(10 * (x + y)));

    public static ObjoColour Pixel(object bitmap, long x, long y) => (ObjoColour)Call(bitmap, "Pixel(Integer,Integer)", x, y)!;

    public static string TempPath(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
}
