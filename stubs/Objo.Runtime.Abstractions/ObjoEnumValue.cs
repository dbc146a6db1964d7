// Stands in for the Objo host's SDK: one named value of an exported enum.
namespace Objo.Runtime.Abstractions;

public sealed record ObjoEnumValue(string Name, long Value, string Description);
