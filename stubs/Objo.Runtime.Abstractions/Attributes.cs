// Stands in for the Objo host's SDK: the attributes the packages put on their exported members.
namespace Objo.Runtime.Abstractions;

/// <summary>Marks a type the host exports to scripts.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
public sealed class ObjoExportAttribute : Attribute { }

/// <summary>Keeps a member out of the script surface.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class ObjoIgnoreAttribute : Attribute { }

/// <summary>Marks a method a script calls in assignment form: obj.Pixel(x, y) = colour.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class ObjoAssignsAttribute : Attribute { }
