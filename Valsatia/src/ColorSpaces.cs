/*
 * Lists the colour spaces a bitmap can report, each with a fixed long value.
 */
using System.Numerics;
using Objo.Runtime.Abstractions;

namespace Valsatia {
    [ObjoExport]
    public enum ColorSpaces : long {
        GRAY = 0L, 
        RGB = 1L, 
        CMYK = 2L, 
        UNKNOWN = 30L, 
    }
}
