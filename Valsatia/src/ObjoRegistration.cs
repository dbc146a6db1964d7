/*
 * Publishes the plugin's .NET types and enums to the Objo runtime by making one registrar call per
 * exported type, enum, constructor, method and property getter. Each call is keyed by a type-name
 * string and a signature string. It pairs them with a lambda that, when invoked, reads arguments
 * from the invocation by position, calls the matching .NET member and writes the outcome back
 * through a typed Set...Result call. Instance members read their target object at position 0 and
 * their arguments from position 1 on, while constructors and shared methods start their arguments
 * at position 0. Register keeps no state of its own and only makes these registrar calls in
 * sequence.
 */
using System;
using Objo.Runtime.Abstractions;
namespace Valsatia
{
    /// <summary>Registration entrypoint for plugin package RawBitmap.</summary>
    public static class ObjoRegistration
    {
        /// <summary>Registers all exported Objo symbols.</summary>
        public static void Register(IPackageRegistrar registrar)
        {
            // CMYKColour is exposed read-only: two constructors and five integer getters are
            // registered for it, with no setters or methods. Every entry for it repeats the same
            // "Valsatia.CMYKColour" string, so that string has to stay identical across all of
            // them.
            registrar.ExportType("Valsatia.CMYKColour", "Represents a color in the CMYK color space with an optional alpha channel.");
            // Four-integer overload. Its signature string is what keeps it apart from the
            // five-integer entry below, so the two strings must stay distinct.
            registrar.RegisterConstructor("Valsatia.CMYKColour", "Constructor(Integer,Integer,Integer,Integer)", invocation =>
            {
                // Constructor arguments start at index 0 because there is no instance yet. Indexes
                // 0 to 3 pass straight into the .NET constructor in that order, and
                // SetInstanceResult hands the new object back.
                invocation.SetInstanceResult(new CMYKColour(invocation.GetInteger(0), invocation.GetInteger(1), invocation.GetInteger(2), invocation.GetInteger(3)));
            });
            // Five-integer overload. Index 4 is passed as the constructor's last parameter; the
            // first four match the entry above.
            registrar.RegisterConstructor("Valsatia.CMYKColour", "Constructor(Integer,Integer,Integer,Integer,Integer)", invocation =>
            {
                invocation.SetInstanceResult(new CMYKColour(invocation.GetInteger(0), invocation.GetInteger(1), invocation.GetInteger(2), invocation.GetInteger(3), invocation.GetInteger(4)));
            });
            // For a getter the instance is argument 0. The cast throws InvalidCastException if
            // that object is not a CMYKColour. The null-forgiving operator only quiets the
            // compiler, so a null instance would still fail at the member access.
            registrar.RegisterPropertyGetter("Valsatia.CMYKColour", "Cyan", "Cyan", false, invocation =>
            {
                // Each integer getter reads the property once and returns it unchanged through
                // SetIntegerResult; the remaining four getters follow this same shape.
                invocation.SetIntegerResult(((CMYKColour)invocation.GetInstance(0)!).Cyan);
            });
            registrar.RegisterPropertyGetter("Valsatia.CMYKColour", "Magenta", "Magenta", false, invocation =>
            {
                invocation.SetIntegerResult(((CMYKColour)invocation.GetInstance(0)!).Magenta);
            });
            registrar.RegisterPropertyGetter("Valsatia.CMYKColour", "Yellow", "Yellow", false, invocation =>
            {
                invocation.SetIntegerResult(((CMYKColour)invocation.GetInstance(0)!).Yellow);
            });
            registrar.RegisterPropertyGetter("Valsatia.CMYKColour", "Black", "Black", false, invocation =>
            {
                invocation.SetIntegerResult(((CMYKColour)invocation.GetInstance(0)!).Black);
            });
            registrar.RegisterPropertyGetter("Valsatia.CMYKColour", "Alpha", "Alpha", false, invocation =>
            {
                invocation.SetIntegerResult(((CMYKColour)invocation.GetInstance(0)!).Alpha);
            });
            // The description string carries the newlines and indentation spaces written inside
            // it, and it is passed to ExportType exactly as written.
            registrar.ExportType("Valsatia.GraphicsFormatInformation", "Format information capsule object for graphics formats.\n            \n            You obtain instance of this class from the graphics formats classes in the GraphicsFormats plugin.");
            // In the signature, String() marks a string-array parameter. That is why arguments 3
            // and 4 are read with GetStringArray while 0 to 2 use GetString.
            registrar.RegisterConstructor("Valsatia.GraphicsFormatInformation", "Constructor(String,String,String,String(),String())", invocation =>
            {
                // The five arguments go to the constructor in index order, so reordering either
                // the signature string or these reads would shift values into the wrong
                // parameters.
                invocation.SetInstanceResult(new GraphicsFormatInformation(invocation.GetString(0), invocation.GetString(1), invocation.GetString(2), invocation.GetStringArray(3), invocation.GetStringArray(4)));
            });
            // The three string getters return their property through SetStringResult. The two
            // array properties below use SetStringArrayResult instead, matching their String()
            // types.
            registrar.RegisterPropertyGetter("Valsatia.GraphicsFormatInformation", "UTIDescription", "UTIDescription", false, invocation =>
            {
                invocation.SetStringResult(((GraphicsFormatInformation)invocation.GetInstance(0)!).UTIDescription);
            });
            registrar.RegisterPropertyGetter("Valsatia.GraphicsFormatInformation", "UTIConformsTo", "UTIConformsTo", false, invocation =>
            {
                invocation.SetStringResult(((GraphicsFormatInformation)invocation.GetInstance(0)!).UTIConformsTo);
            });
            registrar.RegisterPropertyGetter("Valsatia.GraphicsFormatInformation", "UTI", "UTI", false, invocation =>
            {
                invocation.SetStringResult(((GraphicsFormatInformation)invocation.GetInstance(0)!).UTI);
            });
            // InternetMediaType is returned as an array, in the same form the constructor received
            // its array arguments.
            registrar.RegisterPropertyGetter("Valsatia.GraphicsFormatInformation", "InternetMediaType", "InternetMediaType", false, invocation =>
            {
                invocation.SetStringArrayResult(((GraphicsFormatInformation)invocation.GetInstance(0)!).InternetMediaType);
            });
            registrar.RegisterPropertyGetter("Valsatia.GraphicsFormatInformation", "FileExtensions", "FileExtensions", false, invocation =>
            {
                invocation.SetStringArrayResult(((GraphicsFormatInformation)invocation.GetInstance(0)!).FileExtensions);
            });
            // Entries appear sorted by name, not by value. The long given to each ObjoEnumValue is
            // the number exchanged with the runtime. Convert casts an incoming integer back to
            // BitmapFormats, and the BitmapFormat getter casts the enum to long. So a number here
            // that differs from the .NET enum's would map a name such as RGBf (30) or g (0) to a
            // different .NET member.
            registrar.ExportEnum("Valsatia.BitmapFormats", "Enum that represents the format of the color components.\n            \n            The constants are named as follows:\n            g - Stands for grayscale channel.\n            A - Stands for alpha channel.\n            R - Stands for red channel.\n            G - Stands for green channel.\n            B - Stands for blue channel.\n            X - Stands for unused channel.\n            C - Stands for cyan channel.\n            M - Stands for magenta channel.\n            Y - Stands for yellow channel.\n            K - Stands for key channel. (used in CMYK color spaces)", new ObjoEnumValue[]
            {
                new ObjoEnumValue("ABGR", 8L, "Alpha with blue, green and red channels. (Each channel is 8 bits)"),
                new ObjoEnumValue("ARGB", 6L, "Alpha, red, green and blue channels. (Each channel is 8 bits)"),
                new ObjoEnumValue("Ag", 2L, "AAlpha and grayscale channel. (Each channel is 8 bits)"),
                new ObjoEnumValue("BGR", 4L, "Blue, green and red channels. (Each channel is 8 bits)"),
                new ObjoEnumValue("BGRA", 7L, "Blue, green, red and alpha channels. (Each channel is 8 bits)"),
                new ObjoEnumValue("BGRX", 11L, "Blue, green, red and unused channel. (Each channel is 8 bits)"),
                new ObjoEnumValue("CCMMYYKK", 15L, "Cyan, magenta, yellow, black channels. (Each channel is 16 bits)"),
                new ObjoEnumValue("CCMMYYKKAA", 16L, "Cyan, magenta, yellow, black with alpha channels. (Each channel is 16 bits)"),
                new ObjoEnumValue("CMYK", 13L, "Cyan, magenta, yellow, black channels. (Each channel is 8 bits)"),
                new ObjoEnumValue("CMYKA", 14L, "Cyan, magenta, yellow, black with alpha channels. (Each channel is 16 bits)"),
                new ObjoEnumValue("RGB", 3L, "Red, green and blue channels. (Each channel is 8 bits)"),
                new ObjoEnumValue("RGBA", 5L, "Red, green, blue and alpha channel. (Each channel is 8 bits)"),
                new ObjoEnumValue("RGBX", 9L, "Red, green, blue and unused channel. (Each channel is 8 bits)"),
                new ObjoEnumValue("RGBf", 30L, "Red, green, blue channels with floating point format. (Each channel is 8 bits)"),
                new ObjoEnumValue("RRGGBB", 20L, "Red, green, blue channels. (Each channel is 16 bits)"),
                new ObjoEnumValue("RRGGBBAA", 21L, "Red, green, blue with alpha channel. (Each channel is 16 bits)"),
                new ObjoEnumValue("XBGR", 12L, "Unused channel with blue, green and red channels. (Each channel is 8 bits)"),
                new ObjoEnumValue("XRGB", 10L, "Unused channel with red, green and blue channels. (Each channel is 8 bits)"),
                new ObjoEnumValue("g", 0L, "Grayscale channel only. (The channel is 8 bits),"),
                new ObjoEnumValue("gA", 1L, "Grayscale and alpha channel. (Each channel is 8 bits)"),
                new ObjoEnumValue("gg", 22L, "Grayscale channel. (The channel is 16 bits)"),
                new ObjoEnumValue("ggAA", 23L, "Grayscale channel and alpha channel. (Each channel is 16 bits)"),
            });
            // ColorSpaces is exported the same way as BitmapFormats. The ColorSpace getter sends
            // the .NET value out as a long, so each number here, for example 2 for CMYK, has to
            // equal the .NET member of the same name.
            registrar.ExportEnum("Valsatia.ColorSpaces", "A enum that has definitions of color spaces.", new ObjoEnumValue[]
            {
                new ObjoEnumValue("CMYK", 2L, "Cyan, Magenta, Yellow and Key."),
                new ObjoEnumValue("GRAY", 0L, "Grayscale color space."),
                new ObjoEnumValue("RGB", 1L, "RGB color space."),
                new ObjoEnumValue("UNKNOWN", 30L, "The Color space is unknown and not supported."),
            });
            // RawBitmap gets the largest set of entries: three constructors, the drawing and
            // conversion methods, and read-only getters.
            registrar.ExportType("Valsatia.RawBitmap", "A class to handle bitmaps on memory block level without dependency to Objo Graphics functions.");
            // The two-, three- and four-integer constructors are separate entries told apart by
            // their signature strings. Each passes its integers in order to the .NET overload with
            // the same number of parameters.
            registrar.RegisterConstructor("Valsatia.RawBitmap", "Constructor(Integer,Integer)", invocation =>
            {
                // Both integers come from indexes 0 and 1, since constructors have no instance
                // slot.
                invocation.SetInstanceResult(new RawBitmap(invocation.GetInteger(0), invocation.GetInteger(1)));
            });
            registrar.RegisterConstructor("Valsatia.RawBitmap", "Constructor(Integer,Integer,Integer)", invocation =>
            {
                invocation.SetInstanceResult(new RawBitmap(invocation.GetInteger(0), invocation.GetInteger(1), invocation.GetInteger(2)));
            });
            registrar.RegisterConstructor("Valsatia.RawBitmap", "Constructor(Integer,Integer,Integer,Integer)", invocation =>
            {
                invocation.SetInstanceResult(new RawBitmap(invocation.GetInteger(0), invocation.GetInteger(1), invocation.GetInteger(2), invocation.GetInteger(3)));
            });
            // Dispose is the one method entry that neither reads an instance nor sets a result;
            // the whole call is left to invocation.DisposeInstance.
            registrar.RegisterMethod("Valsatia.RawBitmap", "Dispose", "Dispose", invocation =>
            {
                invocation.DisposeInstance();
            });
            registrar.RegisterMethod("Valsatia.RawBitmap", "ClearICCProfile", "ClearICCProfile", invocation =>
            {
                ((RawBitmap)invocation.GetInstance(0)!).ClearICCProfile();
                // Void .NET methods still report back with SetNothingResult. Every void wrapper in
                // this block except Dispose ends with this call after the work is done.
                invocation.SetNothingResult();
            });
            registrar.RegisterMethod("Valsatia.RawBitmap", "Unpremultiply", "Unpremultiply", invocation =>
            {
                ((RawBitmap)invocation.GetInstance(0)!).Unpremultiply();
                // Unpremultiply takes no arguments beyond the instance at index 0.
                invocation.SetNothingResult();
            });
            registrar.RegisterMethod("Valsatia.RawBitmap", "Convert", "Convert(Valsatia.BitmapFormats)", invocation =>
            {
                // Argument 1 is cast straight to BitmapFormats, and C# does not check enum casts.
                // An integer absent from the exported list, such as 17, still arrives as a
                // BitmapFormats value, and only Convert decides what to do with it. Whatever
                // Convert returns goes back as an instance.
                invocation.SetInstanceResult(((RawBitmap)invocation.GetInstance(0)!).Convert((BitmapFormats)invocation.GetInteger(1)));
            });
            // DrawBitmap reads two RawBitmap instances: the receiver at index 0 and the bitmap
            // argument at index 1, both cast the same way. Two integers follow at indexes 2 and 3.
            registrar.RegisterMethod("Valsatia.RawBitmap", "DrawBitmap", "DrawBitmap(Valsatia.RawBitmap,Integer,Integer)", invocation =>
            {
                ((RawBitmap)invocation.GetInstance(0)!).DrawBitmap((RawBitmap)invocation.GetInstance(1)!, invocation.GetInteger(2), invocation.GetInteger(3));
                // The receiver is the one whose method runs; the bitmap at index 1 is only passed
                // along as an argument.
                invocation.SetNothingResult();
            });
            // CopyICCColorProfileFrom runs on the bitmap at index 0 and receives the bitmap at
            // index 1 as its argument. Swapping these indexes would reverse the direction of the
            // copy.
            registrar.RegisterMethod("Valsatia.RawBitmap", "CopyICCColorProfileFrom", "CopyICCColorProfileFrom(Valsatia.RawBitmap)", invocation =>
            {
                ((RawBitmap)invocation.GetInstance(0)!).CopyICCColorProfileFrom((RawBitmap)invocation.GetInstance(1)!);
                // The method returns nothing, so the wrapper reports no value.
                invocation.SetNothingResult();
            });
            registrar.RegisterMethod("Valsatia.RawBitmap", "Crop", "Crop(Integer,Integer,Integer,Integer)", invocation =>
            {
                // Crop passes four integers from indexes 1 to 4, in order, and returns whatever
                // Crop produces as an instance result.
                invocation.SetInstanceResult(((RawBitmap)invocation.GetInstance(0)!).Crop(invocation.GetInteger(1), invocation.GetInteger(2), invocation.GetInteger(3), invocation.GetInteger(4)));
            });
            registrar.RegisterMethod("Valsatia.RawBitmap", "Clone", "Clone(Boolean)", invocation =>
            {
                // Clone's single Boolean is read at index 1, after the instance.
                invocation.SetInstanceResult(((RawBitmap)invocation.GetInstance(0)!).Clone(invocation.GetBoolean(1)));
            });
            // Line drawing takes four integers at indexes 1 to 4, then a Colour read with
            // GetColour at index 5.
            registrar.RegisterMethod("Valsatia.RawBitmap", "DrawLine", "DrawLine(Integer,Integer,Integer,Integer,Colour)", invocation =>
            {
                ((RawBitmap)invocation.GetInstance(0)!).DrawLine(invocation.GetInteger(1), invocation.GetInteger(2), invocation.GetInteger(3), invocation.GetInteger(4), invocation.GetColour(5));
                invocation.SetNothingResult();
            });
            // Same argument layout as DrawLine. Only the .NET method called differs.
            registrar.RegisterMethod("Valsatia.RawBitmap", "DrawLineAntialiased", "DrawLineAntialiased(Integer,Integer,Integer,Integer,Colour)", invocation =>
            {
                ((RawBitmap)invocation.GetInstance(0)!).DrawLineAntialiased(invocation.GetInteger(1), invocation.GetInteger(2), invocation.GetInteger(3), invocation.GetInteger(4), invocation.GetColour(5));
                invocation.SetNothingResult();
            });
            // DrawEllipse adds a Boolean at index 6 after the Colour. How it is used is up to
            // RawBitmap.DrawEllipse.
            registrar.RegisterMethod("Valsatia.RawBitmap", "DrawEllipse", "DrawEllipse(Integer,Integer,Integer,Integer,Colour,Boolean)", invocation =>
            {
                ((RawBitmap)invocation.GetInstance(0)!).DrawEllipse(invocation.GetInteger(1), invocation.GetInteger(2), invocation.GetInteger(3), invocation.GetInteger(4), invocation.GetColour(5), invocation.GetBoolean(6));
                invocation.SetNothingResult();
            });
            // DrawRect and FillRect share DrawLine's layout of four integers and a Colour; only
            // the .NET method called differs.
            registrar.RegisterMethod("Valsatia.RawBitmap", "DrawRect", "DrawRect(Integer,Integer,Integer,Integer,Colour)", invocation =>
            {
                ((RawBitmap)invocation.GetInstance(0)!).DrawRect(invocation.GetInteger(1), invocation.GetInteger(2), invocation.GetInteger(3), invocation.GetInteger(4), invocation.GetColour(5));
                invocation.SetNothingResult();
            });
            registrar.RegisterMethod("Valsatia.RawBitmap", "FillRect", "FillRect(Integer,Integer,Integer,Integer,Colour)", invocation =>
            {
                ((RawBitmap)invocation.GetInstance(0)!).FillRect(invocation.GetInteger(1), invocation.GetInteger(2), invocation.GetInteger(3), invocation.GetInteger(4), invocation.GetColour(5));
                invocation.SetNothingResult();
            });
            // FillRectAlpha keeps the four integers but reads an Integer at index 5 where the
            // other rectangle calls read a Colour.
            registrar.RegisterMethod("Valsatia.RawBitmap", "FillRectAlpha", "FillRectAlpha(Integer,Integer,Integer,Integer,Integer)", invocation =>
            {
                ((RawBitmap)invocation.GetInstance(0)!).FillRectAlpha(invocation.GetInteger(1), invocation.GetInteger(2), invocation.GetInteger(3), invocation.GetInteger(4), invocation.GetInteger(5));
                invocation.SetNothingResult();
            });
            // DrawPixel reads two integers and a Colour, at indexes 1 to 3.
            registrar.RegisterMethod("Valsatia.RawBitmap", "DrawPixel", "DrawPixel(Integer,Integer,Colour)", invocation =>
            {
                ((RawBitmap)invocation.GetInstance(0)!).DrawPixel(invocation.GetInteger(1), invocation.GetInteger(2), invocation.GetColour(3));
                invocation.SetNothingResult();
            });
            // Pixel is registered twice under one name. The signature strings
            // Pixel(Integer,Integer,Colour) and Pixel(Integer,Integer) separate the write form,
            // which returns nothing, from the read form below, which returns a Colour.
            registrar.RegisterMethod("Valsatia.RawBitmap", "Pixel", "Pixel(Integer,Integer,Colour)", invocation =>
            {
                ((RawBitmap)invocation.GetInstance(0)!).Pixel(invocation.GetInteger(1), invocation.GetInteger(2), invocation.GetColour(3));
                invocation.SetNothingResult();
            });
            registrar.RegisterMethod("Valsatia.RawBitmap", "Pixel", "Pixel(Integer,Integer)", invocation =>
            {
                // The read form calls the two-argument .NET overload and returns its value with
                // SetColourResult.
                invocation.SetColourResult(((RawBitmap)invocation.GetInstance(0)!).Pixel(invocation.GetInteger(1), invocation.GetInteger(2)));
            });
            // PixelAlpha follows the same two-entry pattern as Pixel. The write form takes an
            // Integer at index 3 and returns nothing, and the read form returns an Integer.
            registrar.RegisterMethod("Valsatia.RawBitmap", "PixelAlpha", "PixelAlpha(Integer,Integer,Integer)", invocation =>
            {
                ((RawBitmap)invocation.GetInstance(0)!).PixelAlpha(invocation.GetInteger(1), invocation.GetInteger(2), invocation.GetInteger(3));
                invocation.SetNothingResult();
            });
            registrar.RegisterMethod("Valsatia.RawBitmap", "PixelAlpha", "PixelAlpha(Integer,Integer)", invocation =>
            {
                invocation.SetIntegerResult(((RawBitmap)invocation.GetInstance(0)!).PixelAlpha(invocation.GetInteger(1), invocation.GetInteger(2)));
            });
            // Only getters are registered for the RawBitmap properties below. Each reads its
            // property from the instance at index 0 and returns it unchanged.
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "Width", "Width", false, invocation =>
            {
                invocation.SetIntegerResult(((RawBitmap)invocation.GetInstance(0)!).Width);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "Height", "Height", false, invocation =>
            {
                invocation.SetIntegerResult(((RawBitmap)invocation.GetInstance(0)!).Height);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "HorizontalResolution", "HorizontalResolution", false, invocation =>
            {
                // The resolution getters use SetIntegerResult like the size getters.
                invocation.SetIntegerResult(((RawBitmap)invocation.GetInstance(0)!).HorizontalResolution);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "VerticalResolution", "VerticalResolution", false, invocation =>
            {
                invocation.SetIntegerResult(((RawBitmap)invocation.GetInstance(0)!).VerticalResolution);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "Channels", "Channels", false, invocation =>
            {
                invocation.SetIntegerResult(((RawBitmap)invocation.GetInstance(0)!).Channels);
            });
            // ColorSpace is sent as a long cast of the .NET enum, so scripts receive the numbers
            // exported in the ColorSpaces list above.
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "ColorSpace", "ColorSpace", false, invocation =>
            {
                invocation.SetIntegerResult((long)((RawBitmap)invocation.GetInstance(0)!).ColorSpace);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "RowBytes", "RowBytes", false, invocation =>
            {
                // RowBytes, Depth and PixelBytes are read as integers just as RawBitmap reports
                // them; nothing is computed here.
                invocation.SetIntegerResult(((RawBitmap)invocation.GetInstance(0)!).RowBytes);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "HasAlphaChannel", "HasAlphaChannel", false, invocation =>
            {
                invocation.SetBooleanResult(((RawBitmap)invocation.GetInstance(0)!).HasAlphaChannel);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "Depth", "Depth", false, invocation =>
            {
                invocation.SetIntegerResult(((RawBitmap)invocation.GetInstance(0)!).Depth);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "PixelBytes", "PixelBytes", false, invocation =>
            {
                invocation.SetIntegerResult(((RawBitmap)invocation.GetInstance(0)!).PixelBytes);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "BitmapFormat", "BitmapFormat", false, invocation =>
            {
                // BitmapFormat is cast to long the same way as ColorSpace and lines up with the
                // BitmapFormats values above.
                invocation.SetIntegerResult((long)((RawBitmap)invocation.GetInstance(0)!).BitmapFormat);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "HasICCProfile", "HasICCProfile", false, invocation =>
            {
                invocation.SetBooleanResult(((RawBitmap)invocation.GetInstance(0)!).HasICCProfile);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "ICCProfileName", "ICCProfileName", false, invocation =>
            {
                // The profile name is returned as a string. HasICCProfile just above is a separate
                // Boolean getter.
                invocation.SetStringResult(((RawBitmap)invocation.GetInstance(0)!).ICCProfileName);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "Premultiplied", "Premultiplied", false, invocation =>
            {
                invocation.SetBooleanResult(((RawBitmap)invocation.GetInstance(0)!).Premultiplied);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "ICCProfileData", "ICCProfileData", false, invocation =>
            {
                // ICCProfileData is the one getter returned through SetBufferResult, which hands
                // back the property's raw data.
                invocation.SetBufferResult(((RawBitmap)invocation.GetInstance(0)!).ICCProfileData);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmap", "IsFloatPixelMap", "IsFloatPixelMap", false, invocation =>
            {
                // IsFloatPixelMap is a read-only Boolean like HasAlphaChannel and Premultiplied.
                invocation.SetBooleanResult(((RawBitmap)invocation.GetInstance(0)!).IsFloatPixelMap);
            });
            // RawBitmapConverter is exposed only through shared entries. A shared call has no
            // receiver, so argument 0 is its first parameter.
            registrar.ExportType("Valsatia.RawBitmapConverter", "A class to convert classes of type RawBitmap to and from Picture.");
            registrar.RegisterSharedMethod("Valsatia.RawBitmapConverter", "ToPicture", "ToPicture(Valsatia.RawBitmap)", invocation =>
            {
                // Index 0 here is the RawBitmap being converted, not a receiver. The converted
                // result goes back through SetPictureResult.
                invocation.SetPictureResult(RawBitmapConverter.ToPicture((RawBitmap)invocation.GetInstance(0)!));
            });
            registrar.RegisterSharedMethod("Valsatia.RawBitmapConverter", "FromPicture", "FromPicture(Picture)", invocation =>
            {
                // FromPicture reads a Picture at index 0, and its result is handed back as an
                // instance.
                invocation.SetInstanceResult(RawBitmapConverter.FromPicture(invocation.GetPicture(0)));
            });
            // RawBitmapDescription has one constructor and five read-only getters.
            registrar.ExportType("Valsatia.RawBitmapDescription", "A class to describe basics off a image before it is opened.");
            registrar.RegisterConstructor("Valsatia.RawBitmapDescription", "Constructor(Integer,Integer,Integer,Boolean,Boolean)", invocation =>
            {
                // Indexes 0 to 2 are read as integers and 3 to 4 as Booleans, matching the order
                // in the signature string Constructor(Integer,Integer,Integer,Boolean,Boolean).
                invocation.SetInstanceResult(new RawBitmapDescription(invocation.GetInteger(0), invocation.GetInteger(1), invocation.GetInteger(2), invocation.GetBoolean(3), invocation.GetBoolean(4)));
            });
            // These getters read from the instance at index 0, like the other getters in this
            // file.
            registrar.RegisterPropertyGetter("Valsatia.RawBitmapDescription", "Width", "Width", false, invocation =>
            {
                invocation.SetIntegerResult(((RawBitmapDescription)invocation.GetInstance(0)!).Width);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmapDescription", "Height", "Height", false, invocation =>
            {
                invocation.SetIntegerResult(((RawBitmapDescription)invocation.GetInstance(0)!).Height);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmapDescription", "Depth", "Depth", false, invocation =>
            {
                invocation.SetIntegerResult(((RawBitmapDescription)invocation.GetInstance(0)!).Depth);
            });
            registrar.RegisterPropertyGetter("Valsatia.RawBitmapDescription", "HasAlphaChannel", "HasAlphaChannel", false, invocation =>
            {
                invocation.SetBooleanResult(((RawBitmapDescription)invocation.GetInstance(0)!).HasAlphaChannel);
            });
            // LossyFormat is the last entry. Register then returns without a value, once every
            // call in the sequence has been made.
            registrar.RegisterPropertyGetter("Valsatia.RawBitmapDescription", "LossyFormat", "LossyFormat", false, invocation =>
            {
                invocation.SetBooleanResult(((RawBitmapDescription)invocation.GetInstance(0)!).LossyFormat);
            });
        }
    }
}
