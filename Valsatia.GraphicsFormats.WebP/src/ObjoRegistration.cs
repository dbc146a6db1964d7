/*
 * Publishes the WebP exporter and importer classes to a scripting runtime through an
 * IPackageRegistrar. Each type is first exported with a description, and later calls name that
 * type by the same string to register its constructor, methods and property accessors as static
 * callbacks. Every callback reads its arguments from the invocation by position, with slot 0
 * holding the target object for instance members. It then calls the .NET member and hands the
 * outcome back through a typed Set...Result call, or SetNothingResult for void members and
 * setters.
 */
using Objo.Runtime.Abstractions;

namespace Valsatia.GraphicsFormats
{
  public static class ObjoRegistration
  {
    public static void Register(Objo.Runtime.Abstractions.IPackageRegistrar registrar)
    {
      registrar.ExportType("Valsatia.GraphicsFormats.RawWebPExporter", "A class to Export RawBitmap to a WebP format. The picture can be exported to a File or MemoryBlock", null);
      // The constructor callback takes no arguments, and an exception from the class constructor,
      // such as a failed native creation, propagates out of the callback.
      registrar.RegisterConstructor("Valsatia.GraphicsFormats.RawWebPExporter", "Constructor", static invocation =>
      {
        invocation.SetInstanceResult(new global::Valsatia.GraphicsFormats.RawWebPExporter());
      });
      // Dispose is not cast to either class here; the callback delegates to the invocation's
      // DisposeInstance.
      registrar.RegisterMethod("Valsatia.GraphicsFormats.RawWebPExporter", "Dispose", "Dispose", static invocation =>
      {
        invocation.DisposeInstance();
      });
      // The third string is the signature key that tells overloads apart; argument 1 is cast to
      // RawBitmap, so a value of another type fails with InvalidCastException before any encoding.
      registrar.RegisterMethod("Valsatia.GraphicsFormats.RawWebPExporter", "SaveToFile", "SaveToFile(Valsatia.RawBitmap,String)", static invocation =>
      {
        ((global::Valsatia.GraphicsFormats.RawWebPExporter)invocation.GetInstance(0)).SaveToFile((global::Valsatia.RawBitmap)invocation.GetInstance(1), invocation.GetString(2));
        invocation.SetNothingResult();
      });
      registrar.RegisterMethod("Valsatia.GraphicsFormats.RawWebPExporter", "SaveToMemoryBlock", "SaveToMemoryBlock(Valsatia.RawBitmap)", static invocation =>
      {
        // The byte array returned by SaveToMemoryBlock goes back as a buffer result, which the
        // signature string exposes as a MemoryBlock.
        invocation.SetBufferResult(((global::Valsatia.GraphicsFormats.RawWebPExporter)invocation.GetInstance(0)).SaveToMemoryBlock((global::Valsatia.RawBitmap)invocation.GetInstance(1)));
      });
      // The true flag goes with the static Information getter, which reads no instance; every
      // instance accessor in this method passes false.
      registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawWebPExporter", "Information", "Information", true, static invocation =>
      {
        invocation.SetInstanceResult(global::Valsatia.GraphicsFormats.RawWebPExporter.Information);
      });
      registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawWebPExporter", "Quality", "Quality", false, static invocation =>
      {
        // Quality crosses the boundary as a double in both directions, read here and written by
        // the setter below.
        invocation.SetDoubleResult(((global::Valsatia.GraphicsFormats.RawWebPExporter)invocation.GetInstance(0)).Quality);
      });
      registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawWebPExporter", "Quality", "Quality", false, static invocation =>
      {
        ((global::Valsatia.GraphicsFormats.RawWebPExporter)invocation.GetInstance(0)).Quality = invocation.GetDouble(1);
        invocation.SetNothingResult();
      });
      registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawWebPExporter", "EncodeLossless", "EncodeLossless", false, static invocation =>
      {
        // EncodeLossless is exchanged as a boolean, and the class converts it to the native byte
        // flag.
        invocation.SetBooleanResult(((global::Valsatia.GraphicsFormats.RawWebPExporter)invocation.GetInstance(0)).EncodeLossless);
      });
      registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawWebPExporter", "EncodeLossless", "EncodeLossless", false, static invocation =>
      {
        ((global::Valsatia.GraphicsFormats.RawWebPExporter)invocation.GetInstance(0)).EncodeLossless = invocation.GetBoolean(1);
        invocation.SetNothingResult();
      });
      registrar.ExportType("Valsatia.GraphicsFormats.RawWebPImporter", "A class to Import RawBitmap from a WebP format. The picture can be imported from a File or Bytes buffer", null);
      registrar.RegisterConstructor("Valsatia.GraphicsFormats.RawWebPImporter", "Constructor", static invocation =>
      {
        invocation.SetInstanceResult(new global::Valsatia.GraphicsFormats.RawWebPImporter());
      });
      registrar.RegisterMethod("Valsatia.GraphicsFormats.RawWebPImporter", "Dispose", "Dispose", static invocation =>
      {
        invocation.DisposeInstance();
      });
      registrar.RegisterMethod("Valsatia.GraphicsFormats.RawWebPImporter", "OpenFromFile", "OpenFromFile(String)", static invocation =>
      {
        invocation.SetInstanceResult(((global::Valsatia.GraphicsFormats.RawWebPImporter)invocation.GetInstance(0)).OpenFromFile(invocation.GetString(1)));
      });
      // ReadHeader is registered twice under one member name; only the signature strings
      // "ReadHeader(String)" and "ReadHeader(MemoryBlock)" separate the path overload from the
      // byte-array overload below.
      registrar.RegisterMethod("Valsatia.GraphicsFormats.RawWebPImporter", "ReadHeader", "ReadHeader(String)", static invocation =>
      {
        invocation.SetInstanceResult(((global::Valsatia.GraphicsFormats.RawWebPImporter)invocation.GetInstance(0)).ReadHeader(invocation.GetString(1)));
      });
      registrar.RegisterMethod("Valsatia.GraphicsFormats.RawWebPImporter", "OpenFromMemoryBlock", "OpenFromMemoryBlock(MemoryBlock)", static invocation =>
      {
        // GetBuffer supplies the byte[] that the MemoryBlock overloads take.
        invocation.SetInstanceResult(((global::Valsatia.GraphicsFormats.RawWebPImporter)invocation.GetInstance(0)).OpenFromMemoryBlock(invocation.GetBuffer(1)));
      });
      registrar.RegisterMethod("Valsatia.GraphicsFormats.RawWebPImporter", "ReadHeader", "ReadHeader(MemoryBlock)", static invocation =>
      {
        invocation.SetInstanceResult(((global::Valsatia.GraphicsFormats.RawWebPImporter)invocation.GetInstance(0)).ReadHeader(invocation.GetBuffer(1)));
      });
      registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawWebPImporter", "Information", "Information", true, static invocation =>
      {
        // The importer has its own static Information, which builds the same format description as
        // the exporter's.
        invocation.SetInstanceResult(global::Valsatia.GraphicsFormats.RawWebPImporter.Information);
      });
    }

  }
}
