/*
 * Publishes the JPEG exporter and importer to the Objo plugin runtime by handing the registrar one
 * static delegate per constructor, method and property accessor. Each instance-member delegate
 * reads its target object from index 0 of the invocation and its arguments from the later indices.
 * It then forwards them to the managed class and stores the outcome on the invocation. The managed
 * classes in turn call the native RawJpeg library.
 */
using System;

namespace Valsatia.GraphicsFormats;

public static class ObjoRegistration
{
    /// <summary>
    /// Every member registration repeats the full type name passed to ExportType, so renaming a
    /// type means changing each string in its block.
    /// </summary>
    public static void Register(global::Objo.Runtime.Abstractions.IPackageRegistrar registrar)
    {
        registrar.ExportType("Valsatia.GraphicsFormats.RawJpegExporter", "A class to Export Pictures to a Jpeg format. The result can be written to a File or Bytes.", null);
        // The constructor delegate reads no arguments. The exporter's constructor throws when the
        // native library returns a zero handle, and in that case no instance result is set.
        registrar.RegisterConstructor("Valsatia.GraphicsFormats.RawJpegExporter", "Constructor", static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            invocation.SetInstanceResult(new global::Valsatia.GraphicsFormats.RawJpegExporter());
        });
        registrar.RegisterMethod("Valsatia.GraphicsFormats.RawJpegExporter", "Dispose", "Dispose", static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            // Disposal goes through the invocation rather than through a cast to the class, so
            // this delegate reads no argument index.
            invocation.DisposeInstance();
        });
        // The signature text lists parameter types in the same order as the indices read below:
        // RawBitmap at index 1 and String at index 2.
        registrar.RegisterMethod("Valsatia.GraphicsFormats.RawJpegExporter", "SaveToFile", "SaveToFile(Valsatia.RawBitmap,String)", static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            ((global::Valsatia.GraphicsFormats.RawJpegExporter)invocation.GetInstance(0)).SaveToFile((global::Valsatia.RawBitmap)invocation.GetInstance(1), invocation.GetString(2));
            // This is reached only if SaveToFile returns. A nonzero native error code makes
            // SaveToFile throw, and nothing here catches it, so the exception leaves the delegate.
            invocation.SetNothingResult();
        });
        registrar.RegisterMethod("Valsatia.GraphicsFormats.RawJpegExporter", "SaveToMemoryBlock", "SaveToMemoryBlock(Valsatia.RawBitmap)", static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            // SaveToMemoryBlock copies the native buffer into a managed array and frees the native
            // one before returning, so the buffer result holds no native memory.
            invocation.SetBufferResult(((global::Valsatia.GraphicsFormats.RawJpegExporter)invocation.GetInstance(0)).SaveToMemoryBlock((global::Valsatia.RawBitmap)invocation.GetInstance(1)));
        });
        // The true flag appears only on the two Information getters, which read a static property
        // and so call no GetInstance.
        registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawJpegExporter", "Information", "Information", true, static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            // Information builds a new GraphicsFormatInformation on every read, so each call gets
            // a separate object.
            invocation.SetInstanceResult(global::Valsatia.GraphicsFormats.RawJpegExporter.Information);
        });
        registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawJpegExporter", "Quality", "Quality", false, static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            // Quality is a long read directly from the native exporter. The setter below passes
            // its value on with no range check in managed code.
            invocation.SetIntegerResult(((global::Valsatia.GraphicsFormats.RawJpegExporter)invocation.GetInstance(0)).Quality);
        });
        registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawJpegExporter", "Quality", "Quality", false, static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            ((global::Valsatia.GraphicsFormats.RawJpegExporter)invocation.GetInstance(0)).Quality = invocation.GetInteger(1);
            // In every setter here, the nothing result follows the assignment, so a setter that
            // throws leaves no result set.
            invocation.SetNothingResult();
        });
        registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawJpegExporter", "SmoothingFactor", "SmoothingFactor", false, static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            // Like Quality, SmoothingFactor is a native long that is passed both ways with no
            // conversion in managed code.
            invocation.SetIntegerResult(((global::Valsatia.GraphicsFormats.RawJpegExporter)invocation.GetInstance(0)).SmoothingFactor);
        });
        registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawJpegExporter", "SmoothingFactor", "SmoothingFactor", false, static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            ((global::Valsatia.GraphicsFormats.RawJpegExporter)invocation.GetInstance(0)).SmoothingFactor = invocation.GetInteger(1);
            invocation.SetNothingResult();
        });
        registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawJpegExporter", "Baseline", "Baseline", false, static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            // Baseline goes to the native library as a byte, 1 for true and 0 for false, and any
            // nonzero byte reads back as true.
            invocation.SetBooleanResult(((global::Valsatia.GraphicsFormats.RawJpegExporter)invocation.GetInstance(0)).Baseline);
        });
        registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawJpegExporter", "Baseline", "Baseline", false, static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            ((global::Valsatia.GraphicsFormats.RawJpegExporter)invocation.GetInstance(0)).Baseline = invocation.GetBoolean(1);
            invocation.SetNothingResult();
        });
        registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawJpegExporter", "Progressive", "Progressive", false, static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            // Progressive uses the same byte encoding as Baseline: 1 or 0 on the way in, nonzero
            // meaning true on the way out.
            invocation.SetBooleanResult(((global::Valsatia.GraphicsFormats.RawJpegExporter)invocation.GetInstance(0)).Progressive);
        });
        registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawJpegExporter", "Progressive", "Progressive", false, static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            ((global::Valsatia.GraphicsFormats.RawJpegExporter)invocation.GetInstance(0)).Progressive = invocation.GetBoolean(1);
            invocation.SetNothingResult();
        });
        registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawJpegExporter", "Grayscale", "Grayscale", false, static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            // The exporter's Grayscale is its own native setting, distinct from the importer's
            // Grayscale registered further down.
            invocation.SetBooleanResult(((global::Valsatia.GraphicsFormats.RawJpegExporter)invocation.GetInstance(0)).Grayscale);
        });
        registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawJpegExporter", "Grayscale", "Grayscale", false, static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            ((global::Valsatia.GraphicsFormats.RawJpegExporter)invocation.GetInstance(0)).Grayscale = invocation.GetBoolean(1);
            invocation.SetNothingResult();
        });
        // The importer block follows the same pattern under its own type name, with Grayscale as
        // its only settable property.
        registrar.ExportType("Valsatia.GraphicsFormats.RawJpegImporter", "A class to Import Pictures from a Jpeg format. The picture can be imported from a File or Bytes.", null);
        registrar.RegisterConstructor("Valsatia.GraphicsFormats.RawJpegImporter", "Constructor", static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            // As with the exporter, a zero native handle makes the constructor throw before any
            // instance result is set.
            invocation.SetInstanceResult(new global::Valsatia.GraphicsFormats.RawJpegImporter());
        });
        registrar.RegisterMethod("Valsatia.GraphicsFormats.RawJpegImporter", "Dispose", "Dispose", static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            invocation.DisposeInstance();
        });
        registrar.RegisterMethod("Valsatia.GraphicsFormats.RawJpegImporter", "OpenFromFile", "OpenFromFile(String)", static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            // OpenFromFile throws in four cases: the path is missing, it is a directory, the
            // native call reports an error code, or it returns a zero image pointer. Otherwise the
            // wrapped RawBitmap becomes the instance result.
            invocation.SetInstanceResult(((global::Valsatia.GraphicsFormats.RawJpegImporter)invocation.GetInstance(0)).OpenFromFile(invocation.GetString(1)));
        });
        registrar.RegisterMethod("Valsatia.GraphicsFormats.RawJpegImporter", "OpenFromMemoryBlock", "OpenFromMemoryBlock(MemoryBlock)", static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            // OpenFromMemoryBlock pins the byte array from GetBuffer(1) only for the duration of
            // the native decode call. The signature text names this parameter MemoryBlock.
            invocation.SetInstanceResult(((global::Valsatia.GraphicsFormats.RawJpegImporter)invocation.GetInstance(0)).OpenFromMemoryBlock(invocation.GetBuffer(1)));
        });
        registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawJpegImporter", "Information", "Information", true, static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            // The importer's static Information lists the same MIME type and six extensions as the
            // exporter's.
            invocation.SetInstanceResult(global::Valsatia.GraphicsFormats.RawJpegImporter.Information);
        });
        registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawJpegImporter", "Grayscale", "Grayscale", false, static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            // Reads the importer's native grayscale byte, where any nonzero value is reported as
            // true.
            invocation.SetBooleanResult(((global::Valsatia.GraphicsFormats.RawJpegImporter)invocation.GetInstance(0)).Grayscale);
        });
        registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawJpegImporter", "Grayscale", "Grayscale", false, static (global::Objo.Runtime.Abstractions.IPluginInvocation invocation) =>
        {
            ((global::Valsatia.GraphicsFormats.RawJpegImporter)invocation.GetInstance(0)).Grayscale = invocation.GetBoolean(1);
            // The importer stores the boolean natively as 1 or 0. The setting applies to later
            // open calls on that same importer instance.
            invocation.SetNothingResult();
        });
    }
}
