/*
 * Publishes the HDR exporter, the import-format enum and the HDR importer to the Objo runtime by
 * handing each constructor, method and property to an IPackageRegistrar with a delegate. Each
 * delegate reads its arguments from an IPluginInvocation by position. For instance members, slot 0
 * holds the target object and the parameters follow from slot 1. The delegate then calls the
 * managed class and reports the outcome through one of the invocation's Set…Result calls. Enum
 * values cross the boundary as integers and are cast back to HdrImportFormats on the way in.
 */
using global::Valsatia.GraphicsFormats;
using global::Objo.Runtime.Abstractions;

namespace Valsatia.GraphicsFormats;

public static class ObjoRegistration
{
    public static void Register(global::Objo.Runtime.Abstractions.IPackageRegistrar registrar)
    {
        // Declares the exporter type to the runtime with its description; the members registered
        // next attach to it by this exact type name.
        registrar.ExportType("Valsatia.GraphicsFormats.RawHdrExporter", "A class to Export RawBitmap to a Hdr format. The picture can be exported to a File or MemoryBlock.", null);
        // The constructor delegate builds the managed wrapper, so a native creation failure
        // surfaces here as the exception thrown by RawHdrExporter's constructor.
        registrar.RegisterConstructor("Valsatia.GraphicsFormats.RawHdrExporter", "Constructor", delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            invocation.SetInstanceResult(new RawHdrExporter());
        });
        // Dispose is routed through the invocation rather than called on a cast instance, so the
        // runtime handles the instance it owns.
        registrar.RegisterMethod("Valsatia.GraphicsFormats.RawHdrExporter", "Dispose", "Dispose", delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            invocation.DisposeInstance();
        });
        // The third argument is a signature string, and it is what tells overloads apart; here
        // slot 0 is the exporter, slot 1 the bitmap and slot 2 the target path.
        registrar.RegisterMethod("Valsatia.GraphicsFormats.RawHdrExporter", "SaveToFile", "SaveToFile(Valsatia.RawBitmap,String)", delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            ((RawHdrExporter)invocation.GetInstance(0)).SaveToFile((RawBitmap)invocation.GetInstance(1), invocation.GetString(2));
            // SaveToFile returns nothing, so an empty result is reported explicitly.
            invocation.SetNothingResult();
        });
        registrar.RegisterMethod("Valsatia.GraphicsFormats.RawHdrExporter", "SaveToMemoryBlock", "SaveToMemoryBlock(Valsatia.RawBitmap)", delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            // The byte array from SaveToMemoryBlock is handed back as a buffer result, which the
            // signature presents as a MemoryBlock.
            invocation.SetBufferResult(((RawHdrExporter)invocation.GetInstance(0)).SaveToMemoryBlock((RawBitmap)invocation.GetInstance(1)));
        });
        // Registered as static, so the delegate reads no instance from slot 0 and just returns a
        // fresh information object.
        registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawHdrExporter", "Information", "Information", isStatic: true, delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            invocation.SetInstanceResult(RawHdrExporter.Information);
        });
        // Gamma is forwarded as a double in both directions.
        registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawHdrExporter", "Gamma", "Gamma", isStatic: false, delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            invocation.SetDoubleResult(((RawHdrExporter)invocation.GetInstance(0)).Gamma);
        });
        // A setter takes its new value from slot 1, after the instance in slot 0.
        registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawHdrExporter", "Gamma", "Gamma", isStatic: false, delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            ((RawHdrExporter)invocation.GetInstance(0)).Gamma = invocation.GetDouble(1);
            invocation.SetNothingResult();
        });
        // The entries list their numbers explicitly and are not in declaration order (RGB 0, RGBf
        // 2, RRGGBB 1). Each number must match the C# enum value, because the integer cast further
        // down relies on it.
        registrar.ExportEnum("Valsatia.GraphicsFormats.HdrImportFormats", "Enum representing choices for how to import HDR images.", new global::Objo.Runtime.Abstractions.ObjoEnumValue[3]
        {
            new global::Objo.Runtime.Abstractions.ObjoEnumValue("RGB", 0L, "The HDR image is returned as 8 bits per channel RGB format."),
            new global::Objo.Runtime.Abstractions.ObjoEnumValue("RGBf", 2L, "The HDR image is returned as RGB float format."),
            new global::Objo.Runtime.Abstractions.ObjoEnumValue("RRGGBB", 1L, "The HDR image is returned as 16 bits per channel RGB format.")
        });
        // Registers the importer type; its overloads, properties and enum-typed arguments follow
        // the same slot layout as the exporter.
        registrar.ExportType("Valsatia.GraphicsFormats.RawHdrImporter", "A class to Import RawBitmap from a Hdr format. The picture can be imported from a File or MemoryBlock.", null);
        registrar.RegisterConstructor("Valsatia.GraphicsFormats.RawHdrImporter", "Constructor", delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            invocation.SetInstanceResult(new RawHdrImporter());
        });
        registrar.RegisterMethod("Valsatia.GraphicsFormats.RawHdrImporter", "Dispose", "Dispose", delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            invocation.DisposeInstance();
        });
        // This signature registers the one-argument OpenFromFile overload; the next registration
        // adds the overload with a format argument.
        registrar.RegisterMethod("Valsatia.GraphicsFormats.RawHdrImporter", "OpenFromFile", "OpenFromFile(String)", delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            invocation.SetInstanceResult(((RawHdrImporter)invocation.GetInstance(0)).OpenFromFile(invocation.GetString(1)));
        });
        registrar.RegisterMethod("Valsatia.GraphicsFormats.RawHdrImporter", "OpenFromFile", "OpenFromFile(String,Valsatia.GraphicsFormats.HdrImportFormats)", delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            // The format arrives as an integer in slot 2 and is cast straight to HdrImportFormats;
            // for example, 2 becomes RGBf.
            invocation.SetInstanceResult(((RawHdrImporter)invocation.GetInstance(0)).OpenFromFile(invocation.GetString(1), (HdrImportFormats)invocation.GetInteger(2)));
        });
        registrar.RegisterMethod("Valsatia.GraphicsFormats.RawHdrImporter", "OpenFromMemoryBlock", "OpenFromMemoryBlock(MemoryBlock)", delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            // GetBuffer supplies the byte array that the managed OpenFromMemoryBlock expects.
            invocation.SetInstanceResult(((RawHdrImporter)invocation.GetInstance(0)).OpenFromMemoryBlock(invocation.GetBuffer(1)));
        });
        registrar.RegisterMethod("Valsatia.GraphicsFormats.RawHdrImporter", "OpenFromMemoryBlock", "OpenFromMemoryBlock(MemoryBlock,Valsatia.GraphicsFormats.HdrImportFormats)", delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            invocation.SetInstanceResult(((RawHdrImporter)invocation.GetInstance(0)).OpenFromMemoryBlock(invocation.GetBuffer(1), (HdrImportFormats)invocation.GetInteger(2)));
        });
        registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawHdrImporter", "Information", "Information", isStatic: true, delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            // Static like the exporter's Information, so no instance slot is read.
            invocation.SetInstanceResult(RawHdrImporter.Information);
        });
        registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawHdrImporter", "Gamma", "Gamma", isStatic: false, delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            invocation.SetDoubleResult(((RawHdrImporter)invocation.GetInstance(0)).Gamma);
        });
        registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawHdrImporter", "Gamma", "Gamma", isStatic: false, delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            ((RawHdrImporter)invocation.GetInstance(0)).Gamma = invocation.GetDouble(1);
            invocation.SetNothingResult();
        });
        // The enum is widened to long for the integer result, which matches its declared long
        // underlying type.
        registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawHdrImporter", "DefaultImportFormat", "DefaultImportFormat", isStatic: false, delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            invocation.SetIntegerResult((long)((RawHdrImporter)invocation.GetInstance(0)).DefaultImportFormat);
        });
        registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawHdrImporter", "DefaultImportFormat", "DefaultImportFormat", isStatic: false, delegate(global::Objo.Runtime.Abstractions.IPluginInvocation invocation)
        {
            ((RawHdrImporter)invocation.GetInstance(0)).DefaultImportFormat = (HdrImportFormats)invocation.GetInteger(1);
            invocation.SetNothingResult();
        });
    }
}
