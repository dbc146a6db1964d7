// Stands in for the Objo host's SDK: what a package's ObjoRegistration.Register is handed.
namespace Objo.Runtime.Abstractions;

public interface IPackageRegistrar
{
    void ExportType(string typeName, string description, string? superTypeName = null);
    void ExportEnum(string enumName, string description, IReadOnlyList<ObjoEnumValue> values);
    void RegisterConstructor(string typeName, string signature, Action<IPluginInvocation> handler);
    void RegisterMethod(string typeName, string name, string signature, Action<IPluginInvocation> handler);
    void RegisterSharedMethod(string typeName, string name, string signature, Action<IPluginInvocation> handler);
    void RegisterPropertyGetter(string typeName, string name, string signature, bool isStatic, Action<IPluginInvocation> handler);
    void RegisterPropertySetter(string typeName, string name, string signature, bool isStatic, Action<IPluginInvocation> handler);
}

/// <summary>One call from a script: its arguments (index 0 the receiver of an instance member) and its result.</summary>
public interface IPluginInvocation
{
    object GetInstance(int index);
    long GetInteger(int index);
    double GetDouble(int index);
    bool GetBoolean(int index);
    string GetString(int index);
    string[] GetStringArray(int index);
    byte[] GetBuffer(int index);
    ObjoColour GetColour(int index);
    ObjoPictureFrame? GetPicture(int index);

    void SetInstanceResult(object? value);
    void SetIntegerResult(long value);
    void SetDoubleResult(double value);
    void SetBooleanResult(bool value);
    void SetStringResult(string? value);
    void SetStringArrayResult(string[] value);
    void SetBufferResult(byte[] value);
    void SetColourResult(ObjoColour value);
    void SetPictureResult(ObjoPictureFrame value);
    void SetNothingResult();
    /// <summary>Releases the receiver at index 0.</summary>
    void DisposeInstance();
}
