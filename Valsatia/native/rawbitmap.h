/* libRawBitmap: the bitmaps behind Valsatia.RawBitmap, and the object header that every
 * object handed to C# begins with. The codec libraries include this header and link to it. */
#ifndef RAWBITMAP_H
#define RAWBITMAP_H

#include <stddef.h>
#include <stdint.h>

/* BitmapFormats, numbered as in BitmapFormats.cs. */
enum {
    RB_g = 0, RB_gA = 1, RB_Ag = 2, RB_RGB = 3, RB_BGR = 4, RB_RGBA = 5, RB_ARGB = 6, RB_BGRA = 7,
    RB_ABGR = 8, RB_RGBX = 9, RB_XRGB = 10, RB_BGRX = 11, RB_XBGR = 12, RB_CMYK = 13, RB_CMYKA = 14,
    RB_CCMMYYKK = 15, RB_CCMMYYKKAA = 16, RB_RRGGBB = 20, RB_RRGGBBAA = 21, RB_gg = 22, RB_ggAA = 23,
    RB_RGBf = 30
};

/* ColorSpaces, numbered as in ColorSpaces.cs. */
enum { RB_SPACE_GRAY = 0, RB_SPACE_RGB = 1, RB_SPACE_CMYK = 2, RB_SPACE_UNKNOWN = 30 };

/* Every object handed to C# begins with this: RawBitmap_UnRefObject drops one reference and
 * calls destroy at zero. */
typedef struct RawObject {
    int32_t refCount;
    void (*destroy)(void *self);
} RawObject;

typedef struct RawBitmap {
    RawObject object;
    int64_t width, height, rowBytes;
    int32_t format;
    int64_t horizontalResolution, verticalResolution;
    uint8_t premultiplied;
    char *iccName;
    uint8_t *iccData;
    int32_t iccSize;
    uint8_t *pixels;
} RawBitmap;

/* A format's layout: channels in memory order as letters of "RGBAXgCMYK", bits per channel. */
typedef struct RawFormatInfo {
    int32_t format, channels, bits, space;
    const char *layout;
} RawFormatInfo;

/* One pixel in its colour space, every value 0..1 (floats may pass 1): c[0] grey, c[0..2] RGB
 * or c[0..3] CMYK; a the alpha. */
typedef struct RawColour {
    int space;
    double c[4];
    double a;
} RawColour;

void RawBitmap_UnRefObject(void *instance);
void RawBitmap_FreeBuffer(void *buffer);
void *RawBitmap_GetHandshake(void);

RawBitmap *RawBitmap_Create4(int64_t width, int64_t height, int64_t rowBytes, int64_t bitmapFormat);
RawBitmap *RawBitmap_Convert(RawBitmap *bitmap, int64_t format);
uint8_t *RawBitmap_ImageBytes(RawBitmap *bitmap);
uint8_t RawBitmap_HasAlphaChannel(RawBitmap *bitmap);

/* Internal to the libraries, not called from C#. */
const RawFormatInfo *RawBitmap_FormatInfo(int64_t format);
void RawBitmap_ReadColour(const RawBitmap *bitmap, int64_t x, int64_t y, RawColour *colour);
void RawBitmap_WriteColour(RawBitmap *bitmap, int64_t x, int64_t y, const RawColour *colour);
void RawBitmap_ToSpace(RawColour *colour, int space);

/* A growing malloc'ed buffer; RawBitmap_AppendToBuffer is stb_image_write's write callback. */
typedef struct RawBuffer {
    uint8_t *data;
    size_t size, capacity;
    int failed;
} RawBuffer;

void RawBitmap_AppendToBuffer(void *buffer, void *data, int size);
/* Writes all of data to a new file at path; 0, and no file left behind, when that fails. */
int RawBitmap_WriteFile(const char *path, const uint8_t *data, size_t size);

#endif
