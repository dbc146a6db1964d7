// Plays the Objo host: loads the six packages into the stand-in registry, then converts IN to OUT
// through the importer and the exporter whose registered Information lists each file's extension.
using Objo.Runtime.Abstractions;

// Wrong usage returns 2, apart from the 1 returned when a conversion fails, so a caller can tell
// the two cases apart.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: example IN OUT");
    return 2;
}

var registry = new ObjoRegistry();
// Every package must be loaded before TypeFor runs, because TypeFor searches only the types these
// loads registered.
foreach (var package in new[] { "Valsatia", "Valsatia.GraphicsFormats.WebP", "Valsatia.GraphicsFormats.Bmp",
             "Valsatia.GraphicsFormats.Jpeg", "Valsatia.GraphicsFormats.Png", "Valsatia.GraphicsFormats.Hdr" })
    registry.LoadPackage(package);

try
{
    // The importer is found by IN's extension among types that have OpenFromFile(String); the
    // exporter is found by OUT's extension among types that have the SaveToFile signature.
    string importer = TypeFor(args[0], "OpenFromFile(String)");
    string exporter = TypeFor(args[1], "SaveToFile(Valsatia.RawBitmap,String)");
    var reader = registry.Construct(importer, "Constructor");
    var bitmap = registry.Call(importer, "OpenFromFile(String)", reader, Path.GetFullPath(args[0]));
    var writer = registry.Construct(exporter, "Constructor");
    registry.Call(exporter, "SaveToFile(Valsatia.RawBitmap,String)", writer, bitmap, Path.GetFullPath(args[1]));

    // Single throws unless exactly one enum value matches the format; the catch below prints that
    // and returns 1.
    long format = (long)registry.Get("Valsatia.RawBitmap", "BitmapFormat", bitmap)!;
    Console.WriteLine($"{registry.Get("Valsatia.RawBitmap", "Width", bitmap)} x {registry.Get("Valsatia.RawBitmap", "Height", bitmap)}, " +
                      registry.EnumValues("Valsatia.BitmapFormats").Single(v => v.Value == format).Name);
    foreach (var (type, instance) in new[] { (importer, reader), (exporter, writer), ("Valsatia.RawBitmap", bitmap) })
        registry.Call(type, "Dispose", instance);
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

string TypeFor(string path, string signature)
{
    // For example, "Photo.JPG" gives "jpg", because the dot is dropped and the case is lowered
    // before comparing.
    string extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
    // The first matching type in the registry's TypeNames order wins.
    foreach (var type in registry.TypeNames.Where(t => registry.HasMethod(t, signature)))
    {
        // Information is read without a receiver, so it is a shared property of the type.
        var information = registry.Get(type, "Information");
        var extensions = (string[])registry.Get("Valsatia.GraphicsFormatInformation", "FileExtensions", information)!;
        if (extensions.Contains(extension))
            return type;
    }
    throw new Exception("No package reads or writes ." + extension + " files");
}
