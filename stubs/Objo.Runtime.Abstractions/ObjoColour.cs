// Stands in for the Objo host's SDK: the host's colour, each channel 0-255, alpha 255 opaque.
namespace Objo.Runtime.Abstractions;

public readonly record struct ObjoColour(byte Alpha, byte Red, byte Green, byte Blue);
