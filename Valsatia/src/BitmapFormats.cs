/*
 * Lists the pixel layouts a bitmap can carry as long values exported through ObjoExport; every
 * value is set explicitly, so adding or reordering members leaves existing numbers unchanged.
 */
using Objo.Runtime.Abstractions;

namespace Valsatia {
    [ObjoExport]
    public enum BitmapFormats : long {
        g = 0L, 
        gA = 1L, 
        Ag = 2L, 
        RGB = 3L, 
        BGR = 4L, 
        RGBA = 5L, 
        ARGB = 6L, 
        BGRA = 7L, 
        ABGR = 8L, 
        RGBX = 9L, 
        XRGB = 10L, 
        BGRX = 11L, 
        XBGR = 12L, 
        CMYK = 13L, 
        CMYKA = 14L, 
        CCMMYYKK = 15L, 
        CCMMYYKKAA = 16L, 
        RRGGBB = 20L, 
        RRGGBBAA = 21L, 
        gg = 22L, 
        ggAA = 23L, 
        RGBf = 30L, 
    }
}
