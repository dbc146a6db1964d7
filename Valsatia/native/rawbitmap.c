/* libRawBitmap: bitmaps in memory, their formats, conversion, ICC profile and premultiplied alpha.
 * Drawing and single pixels are in draw.c. */
#include "rawbitmap.h"

#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static const RawFormatInfo formats[] = {
    {RB_g, 1, 8, RB_SPACE_GRAY, "g"},         {RB_gA, 2, 8, RB_SPACE_GRAY, "gA"},
    {RB_Ag, 2, 8, RB_SPACE_GRAY, "Ag"},       {RB_RGB, 3, 8, RB_SPACE_RGB, "RGB"},
    {RB_BGR, 3, 8, RB_SPACE_RGB, "BGR"},      {RB_RGBA, 4, 8, RB_SPACE_RGB, "RGBA"},
    {RB_ARGB, 4, 8, RB_SPACE_RGB, "ARGB"},    {RB_BGRA, 4, 8, RB_SPACE_RGB, "BGRA"},
    {RB_ABGR, 4, 8, RB_SPACE_RGB, "ABGR"},    {RB_RGBX, 4, 8, RB_SPACE_RGB, "RGBX"},
    {RB_XRGB, 4, 8, RB_SPACE_RGB, "XRGB"},    {RB_BGRX, 4, 8, RB_SPACE_RGB, "BGRX"},
    {RB_XBGR, 4, 8, RB_SPACE_RGB, "XBGR"},    {RB_CMYK, 4, 8, RB_SPACE_CMYK, "CMYK"},
    {RB_CMYKA, 5, 8, RB_SPACE_CMYK, "CMYKA"}, {RB_CCMMYYKK, 4, 16, RB_SPACE_CMYK, "CMYK"},
    {RB_CCMMYYKKAA, 5, 16, RB_SPACE_CMYK, "CMYKA"},
    {RB_RRGGBB, 3, 16, RB_SPACE_RGB, "RGB"},  {RB_RRGGBBAA, 4, 16, RB_SPACE_RGB, "RGBA"},
    {RB_gg, 1, 16, RB_SPACE_GRAY, "g"},       {RB_ggAA, 2, 16, RB_SPACE_GRAY, "gA"},
    {RB_RGBf, 3, 32, RB_SPACE_RGB, "RGB"},
};

static const int handshake = 0x52574254;

const RawFormatInfo *RawBitmap_FormatInfo(int64_t format)
{
    for (size_t i = 0; i < sizeof formats / sizeof formats[0]; i++)
        if (formats[i].format == format)
            return &formats[i];
    return NULL;
}

void *RawBitmap_GetHandshake(void) { return (void *)&handshake; }

void RawBitmap_FreeBuffer(void *buffer) { free(buffer); }

void RawBitmap_UnRefObject(void *instance)
{
    RawObject *object = instance;
    if (object && --object->refCount == 0)
        object->destroy(object);
}

static void destroyBitmap(void *self)
{
    RawBitmap *bitmap = self;
    free(bitmap->pixels);
    free(bitmap->iccName);
    free(bitmap->iccData);
    free(bitmap);
}

RawBitmap *RawBitmap_Create4(int64_t width, int64_t height, int64_t rowBytes, int64_t bitmapFormat)
{
    const RawFormatInfo *info = RawBitmap_FormatInfo(bitmapFormat);
    if (!info || width <= 0 || height <= 0 || rowBytes < width * info->channels * info->bits / 8)
        return NULL;
    RawBitmap *bitmap = calloc(1, sizeof *bitmap);
    if (!bitmap)
        return NULL;
    bitmap->pixels = calloc((size_t)height, (size_t)rowBytes);
    if (!bitmap->pixels) {
        free(bitmap);
        return NULL;
    }
    bitmap->object.refCount = 1;
    bitmap->object.destroy = destroyBitmap;
    bitmap->width = width;
    bitmap->height = height;
    bitmap->rowBytes = rowBytes;
    bitmap->format = (int32_t)bitmapFormat;
    bitmap->horizontalResolution = bitmap->verticalResolution = 72;
    return bitmap;
}

static int64_t formatByChannels(int64_t channels)
{
    static const int64_t byChannels[] = {RB_g, RB_gA, RB_RGB, RB_RGBA};
    return channels >= 1 && channels <= 4 ? byChannels[channels - 1] : -1;
}

RawBitmap *RawBitmap_Create3(int64_t width, int64_t height, int64_t channels, int64_t rowBytes)
{
    return RawBitmap_Create4(width, height, rowBytes, formatByChannels(channels));
}

RawBitmap *RawBitmap_Create2(int64_t width, int64_t height, int64_t channels)
{
    return RawBitmap_Create3(width, height, channels, width * channels);
}

RawBitmap *RawBitmap_Create(int64_t width, int64_t height) { return RawBitmap_Create2(width, height, 4); }

static const RawFormatInfo *infoOf(const RawBitmap *bitmap) { return RawBitmap_FormatInfo(bitmap->format); }

int64_t RawBitmap_Width(RawBitmap *bitmap) { return bitmap ? bitmap->width : 0; }
int64_t RawBitmap_Height(RawBitmap *bitmap) { return bitmap ? bitmap->height : 0; }
int64_t RawBitmap_RowBytes(RawBitmap *bitmap) { return bitmap ? bitmap->rowBytes : 0; }
int64_t RawBitmap_HorizontalResolution(RawBitmap *bitmap) { return bitmap ? bitmap->horizontalResolution : 0; }
int64_t RawBitmap_VerticalResolution(RawBitmap *bitmap) { return bitmap ? bitmap->verticalResolution : 0; }
int64_t RawBitmap_ImageFormat(RawBitmap *bitmap) { return bitmap ? bitmap->format : 0; }
uint8_t *RawBitmap_ImageBytes(RawBitmap *bitmap) { return bitmap ? bitmap->pixels : NULL; }
int64_t RawBitmap_Channels(RawBitmap *bitmap) { return bitmap ? infoOf(bitmap)->channels : 0; }
int64_t RawBitmap_Depth(RawBitmap *bitmap) { return bitmap ? infoOf(bitmap)->bits : 0; }
int64_t RawBitmap_PixelBytes(RawBitmap *bitmap) { return bitmap ? infoOf(bitmap)->channels * infoOf(bitmap)->bits / 8 : 0; }
int64_t RawBitmap_ColorSpace(RawBitmap *bitmap) { return bitmap ? infoOf(bitmap)->space : RB_SPACE_UNKNOWN; }
uint8_t RawBitmap_IsFloatPixelMap(RawBitmap *bitmap) { return bitmap && bitmap->format == RB_RGBf; }
uint8_t RawBitmap_HasAlphaChannel(RawBitmap *bitmap) { return bitmap && strchr(infoOf(bitmap)->layout, 'A') != NULL; }
uint8_t RawBitmap_Premultiplied(RawBitmap *bitmap) { return bitmap && bitmap->premultiplied; }

/* Pixels */

static double readSample(const uint8_t *p, int bits)
{
    if (bits == 8)
        return *p / 255.0;
    if (bits == 16)
        return *(const uint16_t *)p / 65535.0;
    return *(const float *)p;
}

static void writeSample(uint8_t *p, int bits, double value)
{
    if (bits == 32) {
        *(float *)p = (float)value;
        return;
    }
    value = value < 0 ? 0 : value > 1 ? 1 : value;
    if (bits == 8)
        *p = (uint8_t)lround(value * 255);
    else
        *(uint16_t *)p = (uint16_t)lround(value * 65535);
}

static int colourIndex(char role)
{
    switch (role) {
    case 'R': case 'C': case 'g': return 0;
    case 'G': case 'M': return 1;
    case 'B': case 'Y': return 2;
    case 'K': return 3;
    default: return -1;
    }
}

void RawBitmap_ReadColour(const RawBitmap *bitmap, int64_t x, int64_t y, RawColour *colour)
{
    const RawFormatInfo *info = infoOf(bitmap);
    const uint8_t *p = bitmap->pixels + y * bitmap->rowBytes + x * info->channels * info->bits / 8;
    memset(colour, 0, sizeof *colour);
    colour->space = info->space;
    colour->a = 1;
    for (int i = 0; info->layout[i]; i++, p += info->bits / 8) {
        char role = info->layout[i];
        if (role == 'A')
            colour->a = readSample(p, info->bits);
        else if (colourIndex(role) >= 0)
            colour->c[colourIndex(role)] = readSample(p, info->bits);
    }
}

void RawBitmap_WriteColour(RawBitmap *bitmap, int64_t x, int64_t y, const RawColour *colour)
{
    const RawFormatInfo *info = infoOf(bitmap);
    uint8_t *p = bitmap->pixels + y * bitmap->rowBytes + x * info->channels * info->bits / 8;
    RawColour converted = *colour;
    RawBitmap_ToSpace(&converted, info->space);
    for (int i = 0; info->layout[i]; i++, p += info->bits / 8) {
        char role = info->layout[i];
        double value = role == 'A' ? converted.a : role == 'X' ? 1 : converted.c[colourIndex(role)];
        writeSample(p, info->bits, value);
    }
}

void RawBitmap_ToSpace(RawColour *colour, int space)
{
    double *c = colour->c;
    if (colour->space == space)
        return;
    if (colour->space == RB_SPACE_GRAY) {
        c[1] = c[2] = c[0];
    } else if (colour->space == RB_SPACE_CMYK) {
        for (int i = 0; i < 3; i++)
            c[i] = (1 - c[i]) * (1 - c[3]);
    }
    c[3] = 0;
    /* c now holds RGB */
    if (space == RB_SPACE_GRAY) {
        c[0] = 0.299 * c[0] + 0.587 * c[1] + 0.114 * c[2];
        c[1] = c[2] = 0;
    } else if (space == RB_SPACE_CMYK) {
        double k = 1 - fmax(c[0], fmax(c[1], c[2]));
        for (int i = 0; i < 3; i++)
            c[i] = k >= 1 ? 0 : (1 - c[i] - k) / (1 - k);
        c[3] = k;
    }
    colour->space = space;
}

/* Whole bitmaps */

static void copyProfile(RawBitmap *target, const RawBitmap *source);

RawBitmap *RawBitmap_Convert(RawBitmap *bitmap, int64_t format)
{
    const RawFormatInfo *info = RawBitmap_FormatInfo(format);
    if (!bitmap || !info)
        return NULL;
    RawBitmap *result = RawBitmap_Create4(bitmap->width, bitmap->height, bitmap->width * info->channels * info->bits / 8, format);
    if (!result)
        return NULL;
    RawColour colour;
    for (int64_t y = 0; y < bitmap->height; y++)
        for (int64_t x = 0; x < bitmap->width; x++) {
            RawBitmap_ReadColour(bitmap, x, y, &colour);
            RawBitmap_WriteColour(result, x, y, &colour);
        }
    result->horizontalResolution = bitmap->horizontalResolution;
    result->verticalResolution = bitmap->verticalResolution;
    result->premultiplied = bitmap->premultiplied && RawBitmap_HasAlphaChannel(result);
    if (info->space == infoOf(bitmap)->space)
        copyProfile(result, bitmap);
    return result;
}

static int64_t alphaForm(int64_t format)
{
    switch (format) {
    case RB_g: return RB_gA;
    case RB_RGB: case RB_BGR: case RB_RGBX: case RB_XRGB: case RB_BGRX: case RB_XBGR: return RB_RGBA;
    case RB_CMYK: return RB_CMYKA;
    case RB_RRGGBB: return RB_RRGGBBAA;
    case RB_gg: return RB_ggAA;
    case RB_CCMMYYKK: return RB_CCMMYYKKAA;
    default: return format;
    }
}

RawBitmap *RawBitmap_Clone(RawBitmap *bitmap, uint8_t addAlphaChannel)
{
    if (!bitmap)
        return NULL;
    if (addAlphaChannel && alphaForm(bitmap->format) != bitmap->format) {
        RawBitmap *result = RawBitmap_Convert(bitmap, alphaForm(bitmap->format));
        if (result) {
            result->premultiplied = bitmap->premultiplied;
            copyProfile(result, bitmap);
        }
        return result;
    }
    RawBitmap *result = RawBitmap_Create4(bitmap->width, bitmap->height, bitmap->rowBytes, bitmap->format);
    if (!result)
        return NULL;
    memcpy(result->pixels, bitmap->pixels, (size_t)(bitmap->height * bitmap->rowBytes));
    result->horizontalResolution = bitmap->horizontalResolution;
    result->verticalResolution = bitmap->verticalResolution;
    result->premultiplied = bitmap->premultiplied;
    copyProfile(result, bitmap);
    return result;
}

RawBitmap *RawBitmap_Crop(RawBitmap *bitmap, int64_t x, int64_t y, int64_t width, int64_t height)
{
    if (!bitmap || width <= 0 || height <= 0 || x < 0 || y < 0 || x + width > bitmap->width || y + height > bitmap->height)
        return NULL;
    int64_t pixelBytes = RawBitmap_PixelBytes(bitmap);
    RawBitmap *result = RawBitmap_Create4(width, height, width * pixelBytes, bitmap->format);
    if (!result)
        return NULL;
    for (int64_t row = 0; row < height; row++)
        memcpy(result->pixels + row * result->rowBytes, bitmap->pixels + (y + row) * bitmap->rowBytes + x * pixelBytes, (size_t)(width * pixelBytes));
    result->horizontalResolution = bitmap->horizontalResolution;
    result->verticalResolution = bitmap->verticalResolution;
    result->premultiplied = bitmap->premultiplied;
    copyProfile(result, bitmap);
    return result;
}

/* ICC profile */

static char *copyString(const char *text)
{
    return text ? strdup(text) : NULL;
}

void RawBitmap_ClearICCProfile(RawBitmap *bitmap)
{
    if (!bitmap)
        return;
    free(bitmap->iccName);
    free(bitmap->iccData);
    bitmap->iccName = NULL;
    bitmap->iccData = NULL;
    bitmap->iccSize = 0;
}

void RawBitmap_SetICCColorProfile(RawBitmap *bitmap, const char *profileName, const uint8_t *iccData, int32_t iccDataLength)
{
    RawBitmap_ClearICCProfile(bitmap);
    if (!iccData || iccDataLength <= 0)
        return;
    bitmap->iccData = malloc((size_t)iccDataLength);
    if (!bitmap->iccData)
        return;
    memcpy(bitmap->iccData, iccData, (size_t)iccDataLength);
    bitmap->iccSize = iccDataLength;
    bitmap->iccName = copyString(profileName);
}

static void copyProfile(RawBitmap *target, const RawBitmap *source)
{
    RawBitmap_SetICCColorProfile(target, source->iccName, source->iccData, source->iccSize);
}

void RawBitmap_CopyICCColorProfileFrom(RawBitmap *bitmap, RawBitmap *source)
{
    if (!source)
        RawBitmap_ClearICCProfile(bitmap);
    else if (bitmap && source != bitmap)
        copyProfile(bitmap, source);
}

uint8_t RawBitmap_HasICCProfile(RawBitmap *bitmap) { return bitmap && bitmap->iccData != NULL; }

char *RawBitmap_ICCProfileName(RawBitmap *bitmap) { return bitmap ? copyString(bitmap->iccName) : NULL; }

uint8_t *RawBitmap_ICCProfileData(RawBitmap *bitmap, int32_t *size)
{
    *size = bitmap ? bitmap->iccSize : 0;
    return bitmap ? bitmap->iccData : NULL;
}

/* Premultiplied alpha */

void RawBitmap_Unpremultiply(RawBitmap *bitmap)
{
    RawColour colour;
    if (!bitmap)
        return;
    if (RawBitmap_HasAlphaChannel(bitmap))
        for (int64_t y = 0; y < bitmap->height; y++)
            for (int64_t x = 0; x < bitmap->width; x++) {
                RawBitmap_ReadColour(bitmap, x, y, &colour);
                if (colour.a <= 0)
                    continue;
                for (int i = 0; i < 4; i++)
                    colour.c[i] = fmin(colour.c[i] / colour.a, 1);
                RawBitmap_WriteColour(bitmap, x, y, &colour);
            }
    bitmap->premultiplied = 0;
}

uint8_t *RawBitmap_GetPremultipliedBytes(RawBitmap *bitmap, uint8_t *needsDispose)
{
    if (bitmap->premultiplied && bitmap->format == RB_RGBA && bitmap->rowBytes == bitmap->width * 4) {
        *needsDispose = 0;
        return bitmap->pixels;
    }
    uint8_t *bytes = malloc((size_t)(bitmap->width * bitmap->height * 4));
    if (!bytes)
        return NULL;
    RawColour colour;
    uint8_t *p = bytes;
    for (int64_t y = 0; y < bitmap->height; y++)
        for (int64_t x = 0; x < bitmap->width; x++, p += 4) {
            RawBitmap_ReadColour(bitmap, x, y, &colour);
            RawBitmap_ToSpace(&colour, RB_SPACE_RGB);
            double factor = bitmap->premultiplied ? 1 : colour.a;
            for (int i = 0; i < 3; i++)
                writeSample(p + i, 8, colour.c[i] * factor);
            writeSample(p + 3, 8, colour.a);
        }
    *needsDispose = 1;
    return bytes;
}

/* Helpers of the codec libraries */

void RawBitmap_AppendToBuffer(void *context, void *data, int size)
{
    RawBuffer *buffer = context;
    if (buffer->failed)
        return;
    if (buffer->size + (size_t)size > buffer->capacity) {
        size_t capacity = (buffer->size + (size_t)size) * 2;
        uint8_t *grown = realloc(buffer->data, capacity);
        if (!grown) {
            buffer->failed = 1;
            return;
        }
        buffer->data = grown;
        buffer->capacity = capacity;
    }
    memcpy(buffer->data + buffer->size, data, (size_t)size);
    buffer->size += (size_t)size;
}

int RawBitmap_WriteFile(const char *path, const uint8_t *data, size_t size)
{
    FILE *file = fopen(path, "wb");
    if (!file)
        return 0;
    int written = fwrite(data, 1, size, file) == size;
    if (fclose(file) != 0 || !written) {
        remove(path);
        return 0;
    }
    return 1;
}
