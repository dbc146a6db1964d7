/*
 * Exposes four image-format classes, two for ICO and two for PNG, to the Objo plugin runtime by
 * describing each one to an IPackageRegistrar and supplying one delegate per constructor, method
 * and property accessor. Every delegate follows one calling convention: the target object arrives
 * as argument 0 of the IPluginInvocation, call parameters follow at index 1 and up, and the
 * delegate reports one outcome through a Set…Result call or DisposeInstance. For each class,
 * ExportType is called first and its members are registered right after it, all keyed by the same
 * fully qualified name string. Register keeps no state of its own; it only wires delegates, which
 * run later when the runtime invokes them.
 */
using System;
using Objo.Runtime.Abstractions;

namespace Valsatia.GraphicsFormats;

public static class ObjoRegistration
{
	/// <summary>
	/// The name strings passed here are the only link between a registration and its exported type.
	/// A typo in one of them breaks that link without any compile error, so each type name must
	/// stay identical across its ExportType call and all of its member registrations.
	/// </summary>
	public static void Register(IPackageRegistrar registrar)
	{
		// The third argument is null in all four ExportType calls, and the description text is
		// passed through exactly as written.
		registrar.ExportType("Valsatia.GraphicsFormats.RawIcoExporter", "A class to Export RawBitmap to a ICO format. The result can be written to a File or Bytes buffer.", null);
		// Constructor delegates read nothing from the invocation and return the new object through
		// SetInstanceResult. That object is what later delegates for this type expect to read back
		// with GetInstance(0).
		registrar.RegisterConstructor("Valsatia.GraphicsFormats.RawIcoExporter", "Constructor", delegate (IPluginInvocation invocation)
		{
			invocation.SetInstanceResult(new RawIcoExporter());
		});
		// Dispose calls no method on RawIcoExporter directly. Instead it asks the invocation to
		// dispose its instance, and it sets no other result.
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawIcoExporter", "Dispose", "Dispose", delegate (IPluginInvocation invocation)
		{
			invocation.DisposeInstance();
		});
		// The cast of GetInstance(0) to RawIcoExporter throws InvalidCastException if the runtime
		// passes an object of another type. The RawBitmap cast at index 1 behaves the same way.
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawIcoExporter", "AddBitmap", "AddBitmap(Valsatia.RawBitmap,Boolean)", delegate (IPluginInvocation invocation)
		{
			((RawIcoExporter)invocation.GetInstance(0)).AddBitmap((RawBitmap)invocation.GetInstance(1), invocation.GetBoolean(2));
			// Each delegate that wraps a void method or a setter still calls SetNothingResult, so
			// every delegate except Dispose reports exactly one result.
			invocation.SetNothingResult();
		});
		// SaveBitmapsToFile receives only a path at index 1. Whatever it writes therefore depends
		// on the exporter instance, not on any bitmap passed in this call.
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawIcoExporter", "SaveBitmapsToFile", "SaveBitmapsToFile(String)", delegate (IPluginInvocation invocation)
		{
			((RawIcoExporter)invocation.GetInstance(0)).SaveBitmapsToFile(invocation.GetString(1));
			invocation.SetNothingResult();
		});
		// Unlike SaveBitmapsToFile, this entry takes the bitmap directly at index 1 and the path
		// at index 2.
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawIcoExporter", "SaveToFile", "SaveToFile(Valsatia.RawBitmap,String)", delegate (IPluginInvocation invocation)
		{
			((RawIcoExporter)invocation.GetInstance(0)).SaveToFile((RawBitmap)invocation.GetInstance(1), invocation.GetString(2));
			invocation.SetNothingResult();
		});
		// The signature string lists no parameters because the only input is the instance at index
		// 0. The byte buffer the method returns is handed back through SetBufferResult.
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawIcoExporter", "SaveBitmapsToMemoryBlock", "SaveBitmapsToMemoryBlock", delegate (IPluginInvocation invocation)
		{
			invocation.SetBufferResult(((RawIcoExporter)invocation.GetInstance(0)).SaveBitmapsToMemoryBlock());
		});
		// This entry matches SaveToFile except that the encoded result comes back as a buffer
		// instead of going to a path.
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawIcoExporter", "SaveToMemoryBlock", "SaveToMemoryBlock(Valsatia.RawBitmap)", delegate (IPluginInvocation invocation)
		{
			invocation.SetBufferResult(((RawIcoExporter)invocation.GetInstance(0)).SaveToMemoryBlock((RawBitmap)invocation.GetInstance(1)));
		});
		// The fourth argument is true only for the four Information getters, which read a static
		// member of the class and never call GetInstance. Every other property is registered with
		// false and reads from the instance at index 0.
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawIcoExporter", "Information", "Information", true, delegate (IPluginInvocation invocation)
		{
			// Because Information is read from the class itself, this delegate works without any
			// constructed RawIcoExporter.
			invocation.SetInstanceResult(RawIcoExporter.Information);
		});
		// Gamma is registered twice under the same name, once through RegisterPropertyGetter and
		// once through RegisterPropertySetter. The getter returns the value through
		// SetDoubleResult.
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawIcoExporter", "Gamma", "Gamma", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetDoubleResult(((RawIcoExporter)invocation.GetInstance(0)).Gamma);
		});
		// Setters read the new value at index 1, assign it to the instance, and then report
		// SetNothingResult. No range check is made here.
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawIcoExporter", "Gamma", "Gamma", false, delegate (IPluginInvocation invocation)
		{
			((RawIcoExporter)invocation.GetInstance(0)).Gamma = invocation.GetDouble(1);
			invocation.SetNothingResult();
		});
		// The importer is exported and registered with the same pattern as the exporter above.
		registrar.ExportType("Valsatia.GraphicsFormats.RawIcoImporter", "A class to import picture in ICO format to RawBitmap. The class can either import from file or Bytes buffer.", null);
		registrar.RegisterConstructor("Valsatia.GraphicsFormats.RawIcoImporter", "Constructor", delegate (IPluginInvocation invocation)
		{
			invocation.SetInstanceResult(new RawIcoImporter());
		});
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawIcoImporter", "Dispose", "Dispose", delegate (IPluginInvocation invocation)
		{
			invocation.DisposeInstance();
		});
		// OpenFromFile is registered twice under the same member name. Only the signature strings,
		// OpenFromFile(String,Integer) and OpenFromFile(String), tell the two overloads apart, so
		// those strings must stay distinct.
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawIcoImporter", "OpenFromFile", "OpenFromFile(String,Integer)", delegate (IPluginInvocation invocation)
		{
			// If GetInteger yields a value that does not fit in int, the checked conversion throws
			// OverflowException instead of wrapping. For example, 2147483648 fails here rather
			// than becoming -2147483648.
			invocation.SetInstanceResult(((RawIcoImporter)invocation.GetInstance(0)).OpenFromFile(invocation.GetString(1), checked((int)invocation.GetInteger(2))));
		});
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawIcoImporter", "OpenFromFile", "OpenFromFile(String)", delegate (IPluginInvocation invocation)
		{
			// This entry calls the one-argument C# overload, so whatever that overload does in
			// place of the integer is decided inside RawIcoImporter.
			invocation.SetInstanceResult(((RawIcoImporter)invocation.GetInstance(0)).OpenFromFile(invocation.GetString(1)));
		});
		// Here the one-argument overload is registered before the two-argument one, the reverse of
		// OpenFromFile above. The signature string, not the order of registration, is what
		// separates them.
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawIcoImporter", "OpenFromMemoryBlock", "OpenFromMemoryBlock(MemoryBlock)", delegate (IPluginInvocation invocation)
		{
			invocation.SetInstanceResult(((RawIcoImporter)invocation.GetInstance(0)).OpenFromMemoryBlock(invocation.GetBuffer(1)));
		});
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawIcoImporter", "OpenFromMemoryBlock", "OpenFromMemoryBlock(MemoryBlock,Integer)", delegate (IPluginInvocation invocation)
		{
			// The same checked int conversion as in OpenFromFile(String,Integer) applies to the
			// integer at index 2.
			invocation.SetInstanceResult(((RawIcoImporter)invocation.GetInstance(0)).OpenFromMemoryBlock(invocation.GetBuffer(1), checked((int)invocation.GetInteger(2))));
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawIcoImporter", "Information", "Information", true, delegate (IPluginInvocation invocation)
		{
			invocation.SetInstanceResult(RawIcoImporter.Information);
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawIcoImporter", "Gamma", "Gamma", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetDoubleResult(((RawIcoImporter)invocation.GetInstance(0)).Gamma);
		});
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawIcoImporter", "Gamma", "Gamma", false, delegate (IPluginInvocation invocation)
		{
			((RawIcoImporter)invocation.GetInstance(0)).Gamma = invocation.GetDouble(1);
			invocation.SetNothingResult();
		});
		// CurrentDirectoryIndex has only a getter, so plugin code can read it but has no
		// registered way to set it.
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawIcoImporter", "CurrentDirectoryIndex", "CurrentDirectoryIndex", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetIntegerResult(((RawIcoImporter)invocation.GetInstance(0)).CurrentDirectoryIndex);
		});
		// LastDirectoryIndex is likewise read-only from the plugin side. Its value comes straight
		// from the instance through SetIntegerResult.
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawIcoImporter", "LastDirectoryIndex", "LastDirectoryIndex", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetIntegerResult(((RawIcoImporter)invocation.GetInstance(0)).LastDirectoryIndex);
		});
		// The PNG exporter offers no AddBitmap or SaveBitmaps… entries. Each save call here takes
		// its bitmap as an argument.
		registrar.ExportType("Valsatia.GraphicsFormats.RawPngExporter", "A class to Export RawBitmap’s to a PNG format. The result can be written to a File or Bytes buffer.", null);
		registrar.RegisterConstructor("Valsatia.GraphicsFormats.RawPngExporter", "Constructor", delegate (IPluginInvocation invocation)
		{
			invocation.SetInstanceResult(new RawPngExporter());
		});
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawPngExporter", "Dispose", "Dispose", delegate (IPluginInvocation invocation)
		{
			invocation.DisposeInstance();
		});
		// Argument order matches the ICO SaveToFile entry: the bitmap at index 1, then the path at
		// index 2.
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawPngExporter", "SaveToFile", "SaveToFile(Valsatia.RawBitmap,String)", delegate (IPluginInvocation invocation)
		{
			((RawPngExporter)invocation.GetInstance(0)).SaveToFile((RawBitmap)invocation.GetInstance(1), invocation.GetString(2));
			invocation.SetNothingResult();
		});
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawPngExporter", "SaveToMemoryBlock", "SaveToMemoryBlock(Valsatia.RawBitmap)", delegate (IPluginInvocation invocation)
		{
			invocation.SetBufferResult(((RawPngExporter)invocation.GetInstance(0)).SaveToMemoryBlock((RawBitmap)invocation.GetInstance(1)));
		});
		// Like the other Information getters, this one is flagged true and reads a static member,
		// so it needs no instance.
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngExporter", "Information", "Information", true, delegate (IPluginInvocation invocation)
		{
			invocation.SetInstanceResult(RawPngExporter.Information);
		});
		// IgnoreAlphaChannel passes through GetBoolean and SetBooleanResult, the boolean
		// counterparts of the integer and double calls.
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngExporter", "IgnoreAlphaChannel", "IgnoreAlphaChannel", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetBooleanResult(((RawPngExporter)invocation.GetInstance(0)).IgnoreAlphaChannel);
		});
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawPngExporter", "IgnoreAlphaChannel", "IgnoreAlphaChannel", false, delegate (IPluginInvocation invocation)
		{
			((RawPngExporter)invocation.GetInstance(0)).IgnoreAlphaChannel = invocation.GetBoolean(1);
			invocation.SetNothingResult();
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngExporter", "Gamma", "Gamma", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetDoubleResult(((RawPngExporter)invocation.GetInstance(0)).Gamma);
		});
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawPngExporter", "Gamma", "Gamma", false, delegate (IPluginInvocation invocation)
		{
			((RawPngExporter)invocation.GetInstance(0)).Gamma = invocation.GetDouble(1);
			invocation.SetNothingResult();
		});
		// CompressionLevel is assigned straight from GetInteger(1) with no cast or range check in
		// this delegate. Any limit on the value is up to the property's own setter.
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngExporter", "CompressionLevel", "CompressionLevel", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetIntegerResult(((RawPngExporter)invocation.GetInstance(0)).CompressionLevel);
		});
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawPngExporter", "CompressionLevel", "CompressionLevel", false, delegate (IPluginInvocation invocation)
		{
			((RawPngExporter)invocation.GetInstance(0)).CompressionLevel = invocation.GetInteger(1);
			invocation.SetNothingResult();
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngExporter", "Title", "Title", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngExporter)invocation.GetInstance(0)).Title);
		});
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawPngExporter", "Title", "Title", false, delegate (IPluginInvocation invocation)
		{
			((RawPngExporter)invocation.GetInstance(0)).Title = invocation.GetString(1);
			invocation.SetNothingResult();
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngExporter", "Author", "Author", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngExporter)invocation.GetInstance(0)).Author);
		});
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawPngExporter", "Author", "Author", false, delegate (IPluginInvocation invocation)
		{
			((RawPngExporter)invocation.GetInstance(0)).Author = invocation.GetString(1);
			invocation.SetNothingResult();
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngExporter", "Description", "Description", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngExporter)invocation.GetInstance(0)).Description);
		});
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawPngExporter", "Description", "Description", false, delegate (IPluginInvocation invocation)
		{
			((RawPngExporter)invocation.GetInstance(0)).Description = invocation.GetString(1);
			invocation.SetNothingResult();
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngExporter", "Software", "Software", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngExporter)invocation.GetInstance(0)).Software);
		});
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawPngExporter", "Software", "Software", false, delegate (IPluginInvocation invocation)
		{
			((RawPngExporter)invocation.GetInstance(0)).Software = invocation.GetString(1);
			invocation.SetNothingResult();
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngExporter", "Copyright", "Copyright", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngExporter)invocation.GetInstance(0)).Copyright);
		});
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawPngExporter", "Copyright", "Copyright", false, delegate (IPluginInvocation invocation)
		{
			((RawPngExporter)invocation.GetInstance(0)).Copyright = invocation.GetString(1);
			invocation.SetNothingResult();
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngExporter", "Disclaimer", "Disclaimer", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngExporter)invocation.GetInstance(0)).Disclaimer);
		});
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawPngExporter", "Disclaimer", "Disclaimer", false, delegate (IPluginInvocation invocation)
		{
			((RawPngExporter)invocation.GetInstance(0)).Disclaimer = invocation.GetString(1);
			invocation.SetNothingResult();
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngExporter", "Warning", "Warning", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngExporter)invocation.GetInstance(0)).Warning);
		});
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawPngExporter", "Warning", "Warning", false, delegate (IPluginInvocation invocation)
		{
			((RawPngExporter)invocation.GetInstance(0)).Warning = invocation.GetString(1);
			invocation.SetNothingResult();
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngExporter", "Source", "Source", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngExporter)invocation.GetInstance(0)).Source);
		});
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawPngExporter", "Source", "Source", false, delegate (IPluginInvocation invocation)
		{
			((RawPngExporter)invocation.GetInstance(0)).Source = invocation.GetString(1);
			invocation.SetNothingResult();
		});
		// The PNG importer follows the same pattern. It registers one OpenFromFile and one
		// OpenFromMemoryBlock, with no integer overloads.
		registrar.ExportType("Valsatia.GraphicsFormats.RawPngImporter", "A class to Import RawBitmap from a PNG format. The picture can be imported from a File or Bytes buffer", null);
		registrar.RegisterConstructor("Valsatia.GraphicsFormats.RawPngImporter", "Constructor", delegate (IPluginInvocation invocation)
		{
			invocation.SetInstanceResult(new RawPngImporter());
		});
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawPngImporter", "Dispose", "Dispose", delegate (IPluginInvocation invocation)
		{
			invocation.DisposeInstance();
		});
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawPngImporter", "OpenFromFile", "OpenFromFile(String)", delegate (IPluginInvocation invocation)
		{
			invocation.SetInstanceResult(((RawPngImporter)invocation.GetInstance(0)).OpenFromFile(invocation.GetString(1)));
		});
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawPngImporter", "OpenFromMemoryBlock", "OpenFromMemoryBlock(MemoryBlock)", delegate (IPluginInvocation invocation)
		{
			invocation.SetInstanceResult(((RawPngImporter)invocation.GetInstance(0)).OpenFromMemoryBlock(invocation.GetBuffer(1)));
		});
		// ReadHeader takes a string at index 1, as OpenFromFile does, and its return value also
		// goes out through SetInstanceResult.
		registrar.RegisterMethod("Valsatia.GraphicsFormats.RawPngImporter", "ReadHeader", "ReadHeader(String)", delegate (IPluginInvocation invocation)
		{
			invocation.SetInstanceResult(((RawPngImporter)invocation.GetInstance(0)).ReadHeader(invocation.GetString(1)));
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngImporter", "Information", "Information", true, delegate (IPluginInvocation invocation)
		{
			invocation.SetInstanceResult(RawPngImporter.Information);
		});
		// Gamma and Force8bitDepth are the only importer properties registered with setters.
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngImporter", "Gamma", "Gamma", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetDoubleResult(((RawPngImporter)invocation.GetInstance(0)).Gamma);
		});
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawPngImporter", "Gamma", "Gamma", false, delegate (IPluginInvocation invocation)
		{
			((RawPngImporter)invocation.GetInstance(0)).Gamma = invocation.GetDouble(1);
			invocation.SetNothingResult();
		});
		// On the importer, Title through Source have getters but no setters, unlike the exporter.
		// Plugin code can read these eight text values but cannot assign them.
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngImporter", "Title", "Title", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngImporter)invocation.GetInstance(0)).Title);
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngImporter", "Author", "Author", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngImporter)invocation.GetInstance(0)).Author);
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngImporter", "Description", "Description", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngImporter)invocation.GetInstance(0)).Description);
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngImporter", "Software", "Software", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngImporter)invocation.GetInstance(0)).Software);
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngImporter", "Copyright", "Copyright", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngImporter)invocation.GetInstance(0)).Copyright);
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngImporter", "Disclaimer", "Disclaimer", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngImporter)invocation.GetInstance(0)).Disclaimer);
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngImporter", "Warning", "Warning", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngImporter)invocation.GetInstance(0)).Warning);
		});
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngImporter", "Source", "Source", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetStringResult(((RawPngImporter)invocation.GetInstance(0)).Source);
		});
		// Force8bitDepth is read through SetBooleanResult and written through GetBoolean(1), the
		// same way as IgnoreAlphaChannel on the exporter.
		registrar.RegisterPropertyGetter("Valsatia.GraphicsFormats.RawPngImporter", "Force8bitDepth", "Force8bitDepth", false, delegate (IPluginInvocation invocation)
		{
			invocation.SetBooleanResult(((RawPngImporter)invocation.GetInstance(0)).Force8bitDepth);
		});
		registrar.RegisterPropertySetter("Valsatia.GraphicsFormats.RawPngImporter", "Force8bitDepth", "Force8bitDepth", false, delegate (IPluginInvocation invocation)
		{
			((RawPngImporter)invocation.GetInstance(0)).Force8bitDepth = invocation.GetBoolean(1);
			invocation.SetNothingResult();
		});
	}
}
