// Stands in for the Objo host's registry: it loads a package, runs its ObjoRegistration.Register,
// keeps each registration under its type name and signature string, and calls them as a script would.
using System.Reflection;

namespace Objo.Runtime.Abstractions;

public sealed class ObjoRegistry : IPackageRegistrar
{
    private sealed class ExportedType
    {
        public readonly Dictionary<string, Action<IPluginInvocation>> Constructors = new();
        public readonly Dictionary<string, Action<IPluginInvocation>> Methods = new();
        public readonly Dictionary<string, Action<IPluginInvocation>> SharedMethods = new();
        public readonly Dictionary<string, Action<IPluginInvocation>> Getters = new();
        public readonly Dictionary<string, Action<IPluginInvocation>> Setters = new();
    }

    private readonly Dictionary<string, ExportedType> types = new();
    private readonly Dictionary<string, IReadOnlyList<ObjoEnumValue>> enums = new();

    /// <summary>Loads a package by its assembly name and calls its ObjoRegistration.Register with this registry.</summary>
    public void LoadPackage(string assemblyName)
    {
        var assembly = Assembly.Load(assemblyName);
        var registration = assembly.GetTypes().Single(t => t.Name == "ObjoRegistration");
        registration.GetMethod("Register")!.Invoke(null, [this]);
    }

    public IEnumerable<string> TypeNames => types.Keys;

    public IReadOnlyList<ObjoEnumValue> EnumValues(string enumName) => enums[enumName];

    public bool HasMethod(string typeName, string signature) =>
        types.TryGetValue(typeName, out var type) && type.Methods.ContainsKey(signature);

    public object? Construct(string typeName, string signature, params object?[] args) =>
        Invoke(Lookup(typeName, t => t.Constructors, signature), args);

    /// <summary>Calls an instance method; args[0] is the receiver.</summary>
    public object? Call(string typeName, string signature, params object?[] args) =>
        Invoke(Lookup(typeName, t => t.Methods, signature), args);

    public object? CallShared(string typeName, string signature, params object?[] args) =>
        Invoke(Lookup(typeName, t => t.SharedMethods, signature), args);

    /// <summary>Reads a property; the receiver is null for a shared one.</summary>
    public object? Get(string typeName, string name, object? receiver = null) =>
        Invoke(Lookup(typeName, t => t.Getters, name), receiver == null ? [] : [receiver]);

    public void Set(string typeName, string name, object? receiver, object? value) =>
        Invoke(Lookup(typeName, t => t.Setters, name), receiver == null ? [value] : [receiver, value]);

    private Action<IPluginInvocation> Lookup(string typeName, Func<ExportedType, Dictionary<string, Action<IPluginInvocation>>> table, string signature)
    {
        if (!types.TryGetValue(typeName, out var type))
            throw new KeyNotFoundException("Unknown type " + typeName);
        if (!table(type).TryGetValue(signature, out var handler))
            throw new KeyNotFoundException(typeName + " has no " + signature);
        return handler;
    }

    private static object? Invoke(Action<IPluginInvocation> handler, object?[] args)
    {
        var invocation = new Invocation(args);
        handler(invocation);
        return invocation.Result;
    }

    private ExportedType Type(string typeName) =>
        types.TryGetValue(typeName, out var type) ? type : throw new InvalidOperationException(typeName + " is not exported");

    public void ExportType(string typeName, string description, string? superTypeName = null) =>
        types[typeName] = new ExportedType();

    public void ExportEnum(string enumName, string description, IReadOnlyList<ObjoEnumValue> values) => enums[enumName] = values;

    public void RegisterConstructor(string typeName, string signature, Action<IPluginInvocation> handler) =>
        Type(typeName).Constructors[signature] = handler;

    public void RegisterMethod(string typeName, string name, string signature, Action<IPluginInvocation> handler) =>
        Type(typeName).Methods[signature] = handler;

    public void RegisterSharedMethod(string typeName, string name, string signature, Action<IPluginInvocation> handler) =>
        Type(typeName).SharedMethods[signature] = handler;

    public void RegisterPropertyGetter(string typeName, string name, string signature, bool isStatic, Action<IPluginInvocation> handler) =>
        Type(typeName).Getters[signature] = handler;

    public void RegisterPropertySetter(string typeName, string name, string signature, bool isStatic, Action<IPluginInvocation> handler) =>
        Type(typeName).Setters[signature] = handler;

    private sealed class Invocation(object?[] args) : IPluginInvocation
    {
        public object? Result { get; private set; }

        public object GetInstance(int index) => args[index]!;
        public long GetInteger(int index) => System.Convert.ToInt64(args[index]);
        public double GetDouble(int index) => System.Convert.ToDouble(args[index]);
        public bool GetBoolean(int index) => (bool)args[index]!;
        public string GetString(int index) => (string)args[index]!;
        public string[] GetStringArray(int index) => (string[])args[index]!;
        public byte[] GetBuffer(int index) => (byte[])args[index]!;
        public ObjoColour GetColour(int index) => (ObjoColour)args[index]!;
        public ObjoPictureFrame? GetPicture(int index) => (ObjoPictureFrame?)args[index];

        public void SetInstanceResult(object? value) => Result = value;
        public void SetIntegerResult(long value) => Result = value;
        public void SetDoubleResult(double value) => Result = value;
        public void SetBooleanResult(bool value) => Result = value;
        public void SetStringResult(string? value) => Result = value;
        public void SetStringArrayResult(string[] value) => Result = value;
        public void SetBufferResult(byte[] value) => Result = value;
        public void SetColourResult(ObjoColour value) => Result = value;
        public void SetPictureResult(ObjoPictureFrame value) => Result = value;
        public void SetNothingResult() => Result = null;

        public void DisposeInstance()
        {
            (args[0] as IDisposable)?.Dispose();
            Result = null;
        }
    }
}
