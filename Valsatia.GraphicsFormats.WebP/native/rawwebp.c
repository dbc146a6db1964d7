/* libRawWebP: WebP importer and exporter on libwebp's simple decode and encode API. */
#include "rawbitmap.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <webp/decode.h>
#include <webp/encode.h>

enum {
    WEBP_ERROR_NONE, WEBP_ERROR_NOT_WEBP, WEBP_ERROR_DAMAGED, WEBP_ERROR_UNSUPPORTED, WEBP_ERROR_READ,
    WEBP_ERROR_MEMORY, WEBP_ERROR_ENCODE, WEBP_ERROR_WRITE
};

static const char *errorTexts[] = {
    "No error",
    "The data is not a WebP image",
    "The WebP image is damaged or truncated",
    "The WebP image uses a feature that cannot be read (such as animation)",
    "The file could not be read",
    "Out of memory",
    "The bitmap could not be encoded as WebP (at most 16383 x 16383 pixels)",
    "The file could not be written",
};

typedef struct WebPImporter {
    RawObject object;
} WebPImporter;

typedef struct WebPExporter {
    RawObject object;
    double quality;
    uint8_t encodeLossless;
} WebPExporter;

char *RawWebP_GetErrorDescription(int32_t error)
{
    if (error < 0 || error >= (int32_t)(sizeof errorTexts / sizeof errorTexts[0]))
        return strdup("Unknown WebP error");
    return strdup(errorTexts[error]);
}

static void destroyObject(void *self) { free(self); }

static void *createObject(void *handshake, size_t size)
{
    if (handshake != RawBitmap_GetHandshake())
        return NULL;
    RawObject *object = calloc(1, size);
    if (!object)
        return NULL;
    object->refCount = 1;
    object->destroy = destroyObject;
    return object;
}

/* Importer */

void *RawWebP_CreateImporter(void *handshake) { return createObject(handshake, sizeof(WebPImporter)); }

/* Reads the whole file into a malloc'ed buffer. */
static uint8_t *readFile(const char *path, int64_t size, int32_t *error)
{
    FILE *file = fopen(path, "rb");
    uint8_t *data = file ? malloc((size_t)size) : NULL;
    if (!data || fread(data, 1, (size_t)size, file) != (size_t)size) {
        *error = file && !data ? WEBP_ERROR_MEMORY : WEBP_ERROR_READ;
        free(data);
        data = NULL;
    }
    if (file)
        fclose(file);
    return data;
}

static int readFeatures(const uint8_t *data, size_t size, WebPBitstreamFeatures *features, int32_t *error)
{
    if (size < 12 || memcmp(data, "RIFF", 4) != 0 || memcmp(data + 8, "WEBP", 4) != 0) {
        *error = WEBP_ERROR_NOT_WEBP;
        return 0;
    }
    VP8StatusCode status = WebPGetFeatures(data, size, features);
    if (status != VP8_STATUS_OK)
        *error = status == VP8_STATUS_UNSUPPORTED_FEATURE ? WEBP_ERROR_UNSUPPORTED : WEBP_ERROR_DAMAGED;
    return status == VP8_STATUS_OK;
}

/* Decodes straight into the new bitmap: RGBA when the image has alpha, RGB otherwise. */
static RawBitmap *decode(const uint8_t *data, size_t size, int32_t *error)
{
    WebPBitstreamFeatures features;
    if (!readFeatures(data, size, &features, error))
        return NULL;
    if (features.has_animation) {
        *error = WEBP_ERROR_UNSUPPORTED;
        return NULL;
    }
    int channels = features.has_alpha ? 4 : 3;
    RawBitmap *bitmap = RawBitmap_Create4(features.width, features.height, (int64_t)features.width * channels,
                                          features.has_alpha ? RB_RGBA : RB_RGB);
    if (!bitmap) {
        *error = WEBP_ERROR_MEMORY;
        return NULL;
    }
    size_t bytes = (size_t)(bitmap->rowBytes * bitmap->height);
    int stride = (int)bitmap->rowBytes;
    uint8_t *decoded = features.has_alpha ? WebPDecodeRGBAInto(data, size, bitmap->pixels, bytes, stride)
                                          : WebPDecodeRGBInto(data, size, bitmap->pixels, bytes, stride);
    if (!decoded) {
        RawBitmap_UnRefObject(bitmap);
        *error = WEBP_ERROR_DAMAGED;
        return NULL;
    }
    return bitmap;
}

static void readHeader(const uint8_t *data, size_t size, int64_t *outWidth, int64_t *outHeight, uint8_t *outHasAlphaChannel,
                       uint8_t *outHasPalette, int64_t *outDepth, uint8_t *outLossyFormat, int32_t *error)
{
    WebPBitstreamFeatures features;
    if (!readFeatures(data, size, &features, error))
        return;
    *outWidth = features.width;
    *outHeight = features.height;
    *outHasAlphaChannel = (uint8_t)features.has_alpha;
    *outHasPalette = 0;
    *outDepth = 8;
    *outLossyFormat = features.format == 1;
}

RawBitmap *WebPImporter_OpenFromFile(WebPImporter *instance, const char *nativePath, int64_t fileSize, int32_t *error)
{
    (void)instance;
    uint8_t *data = readFile(nativePath, fileSize, error);
    if (!data)
        return NULL;
    RawBitmap *bitmap = decode(data, (size_t)fileSize, error);
    free(data);
    return bitmap;
}

RawBitmap *WebPImporter_OpenFromBytes(WebPImporter *instance, const uint8_t *data, int32_t size, int32_t *error)
{
    (void)instance;
    return decode(data, (size_t)size, error);
}

void WebPImporter_ReadHeaderFile(WebPImporter *instance, const char *nativePath, int64_t fileSize, int64_t *outWidth,
                                 int64_t *outHeight, uint8_t *outHasAlphaChannel, uint8_t *outHasPalette, int64_t *outDepth,
                                 uint8_t *outLossyFormat, int32_t *error)
{
    (void)instance;
    uint8_t *data = readFile(nativePath, fileSize, error);
    if (!data)
        return;
    readHeader(data, (size_t)fileSize, outWidth, outHeight, outHasAlphaChannel, outHasPalette, outDepth, outLossyFormat, error);
    free(data);
}

void WebPImporter_ReadHeaderBytes(WebPImporter *instance, const uint8_t *data, int32_t size, int64_t *outWidth,
                                  int64_t *outHeight, uint8_t *outHasAlphaChannel, uint8_t *outHasPalette, int64_t *outDepth,
                                  uint8_t *outLossyFormat, int32_t *error)
{
    (void)instance;
    readHeader(data, (size_t)size, outWidth, outHeight, outHasAlphaChannel, outHasPalette, outDepth, outLossyFormat, error);
}

/* Exporter */

void *RawWebP_CreateExporter(void *handshake)
{
    WebPExporter *exporter = createObject(handshake, sizeof(WebPExporter));
    if (exporter)
        exporter->quality = 75;
    return exporter;
}

double WebPExporter_GetQuality(WebPExporter *instance) { return instance->quality; }

void WebPExporter_SetQuality(WebPExporter *instance, double value)
{
    instance->quality = value < 0 ? 0 : value > 100 ? 100 : value;
}

uint8_t WebPExporter_GetEncodeLossless(WebPExporter *instance) { return instance->encodeLossless; }

void WebPExporter_SetEncodeLossless(WebPExporter *instance, uint8_t value) { instance->encodeLossless = value != 0; }

/* Encodes as RGBA when the bitmap has alpha, RGB otherwise; returns a malloc'ed copy of libwebp's output. */
static uint8_t *encode(WebPExporter *exporter, RawBitmap *image, size_t *size, int32_t *error)
{
    int alpha = RawBitmap_HasAlphaChannel(image);
    int64_t format = alpha ? RB_RGBA : RB_RGB;
    RawBitmap *source = image->format == format ? image : RawBitmap_Convert(image, format);
    if (!source) {
        *error = WEBP_ERROR_MEMORY;
        return NULL;
    }
    int width = (int)source->width, height = (int)source->height, stride = (int)source->rowBytes;
    float quality = (float)exporter->quality;
    uint8_t *output = NULL;
    if (exporter->encodeLossless)
        *size = alpha ? WebPEncodeLosslessRGBA(source->pixels, width, height, stride, &output)
                      : WebPEncodeLosslessRGB(source->pixels, width, height, stride, &output);
    else
        *size = alpha ? WebPEncodeRGBA(source->pixels, width, height, stride, quality, &output)
                      : WebPEncodeRGB(source->pixels, width, height, stride, quality, &output);
    if (source != image)
        RawBitmap_UnRefObject(source);
    uint8_t *copy = *size ? malloc(*size) : NULL;
    if (copy)
        memcpy(copy, output, *size);
    else
        *error = *size ? WEBP_ERROR_MEMORY : WEBP_ERROR_ENCODE;
    WebPFree(output);
    return copy;
}

uint8_t *WebPExporter_SaveToBytes(WebPExporter *instance, RawBitmap *image, int32_t *size, int32_t *error)
{
    size_t length;
    uint8_t *data = encode(instance, image, &length, error);
    if (data)
        *size = (int32_t)length;
    return data;
}

void WebPExporter_SaveToFile(WebPExporter *instance, RawBitmap *image, const char *filePath, int32_t *error)
{
    size_t length;
    uint8_t *data = encode(instance, image, &length, error);
    if (!data)
        return;
    if (!RawBitmap_WriteFile(filePath, data, length))
        *error = WEBP_ERROR_WRITE;
    free(data);
}
