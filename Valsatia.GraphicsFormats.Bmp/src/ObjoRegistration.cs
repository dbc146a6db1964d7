/*
 * Exposes the BMP exporter and importer to the Objo runtime by registering each type, its
 * constructor, its methods and its static Information getter with the registrar under string names
 * and signature strings. Each handler gets an invocation, reads arguments by position, calls the
 * matching managed member and writes the outcome back through a typed result setter. For instance
 * methods, slot 0 holds the target object and the parameters follow from slot 1, so SaveToFile
 * reads the bitmap from slot 1 and the path from slot 2.
 */
using Objo.Runtime.Abstractions;

namespace Valsatia.GraphicsFormats;

/// <summary>
/// Module registration entry point for Objo.
/// </summary>
public static class ObjoRegistration
{
  public static void Register(IPackageRegistrar registrar)
  {
    registrar.ExportType("Valsatia.GraphicsFormats.RawBmpExporter", "A class to Export RawBitmap to a BMP format. The result can be written to a File or Bytes buffer.", null);
    registrar.RegisterConstructor("Valsatia.GraphicsFormats.RawBmpExporter", "Constructor", static (invocation) =>
    {
      invocation.SetInstanceResult(new global::Valsatia.GraphicsFormats.RawBmpExporter());
    });
    // Disposal goes through the invocation instead of calling the exporter's Dispose directly.
    registrar.RegisterMethod("Valsatia.GraphicsFormats.RawBmpExporter", "Dispose", "Dispose", static (invocation) =>
    {
      invocation.DisposeInstance();
    });
    registrar.RegisterMethod("Valsatia.GraphicsFormats.RawBmpExporter", "SaveToFile", "SaveToFile(Valsatia.RawBitmap,String)", static (invocation) =>
    {
      ((global::Valsatia.GraphicsFormats.RawBmpExporter)invocation.GetInstance(0)).SaveToFile((global::Valsatia.RawBitmap)invocation.GetInstance(1), invocation.GetString(2));
      // SaveToFile returns nothing, so an empty result is still reported to close the call.
      invocation.SetNothingResult();
    });
    registrar.RegisterMethod("Valsatia.GraphicsFormats.RawBmpExporter", "SaveToMemoryBlock", "SaveToMemoryBlock(Valsatia.RawBitmap)", static (invocation) =>
    {
      // The managed byte array from SaveToMemoryBlock is returned to the caller as a buffer
      // result.
      invocation.SetBufferResult(((global::Valsatia.GraphicsFormats.RawBmpExporter)invocation.GetInstance(0)).SaveToMemoryBlock((global::Valsatia.RawBitmap)invocation.GetInstance(1)));
    });
    registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawBmpExporter", "Information", "Information", true, static (invocation) =>
    {
      // Information is static, so this getter reads no instance slot and returns a freshly built
      // description on each call.
      invocation.SetInstanceResult(global::Valsatia.GraphicsFormats.RawBmpExporter.Information);
    });
    registrar.ExportType("Valsatia.GraphicsFormats.RawBmpImporter", "A class to Import RawBitmap from a Bmp format. The picture can be imported from a File or Bytes buffer", null);
    registrar.RegisterConstructor("Valsatia.GraphicsFormats.RawBmpImporter", "Constructor", static (invocation) =>
    {
      invocation.SetInstanceResult(new global::Valsatia.GraphicsFormats.RawBmpImporter());
    });
    // Disposal goes through the invocation, as with the exporter.
    registrar.RegisterMethod("Valsatia.GraphicsFormats.RawBmpImporter", "Dispose", "Dispose", static (invocation) =>
    {
      invocation.DisposeInstance();
    });
    registrar.RegisterMethod("Valsatia.GraphicsFormats.RawBmpImporter", "OpenFromFile", "OpenFromFile(String)", static (invocation) =>
    {
      invocation.SetInstanceResult(((global::Valsatia.GraphicsFormats.RawBmpImporter)invocation.GetInstance(0)).OpenFromFile(invocation.GetString(1)));
    });
    registrar.RegisterMethod("Valsatia.GraphicsFormats.RawBmpImporter", "OpenFromMemoryBlock", "OpenFromMemoryBlock(MemoryBlock)", static (invocation) =>
    {
      // The buffer argument is passed straight in as the byte array that OpenFromMemoryBlock
      // expects.
      invocation.SetInstanceResult(((global::Valsatia.GraphicsFormats.RawBmpImporter)invocation.GetInstance(0)).OpenFromMemoryBlock(invocation.GetBuffer(1)));
    });
    registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawBmpImporter", "Information", "Information", true, static (invocation) =>
    {
      invocation.SetInstanceResult(global::Valsatia.GraphicsFormats.RawBmpImporter.Information);
    });
  }
}
