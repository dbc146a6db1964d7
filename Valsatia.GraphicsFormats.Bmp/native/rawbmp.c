/* libRawBmp: Windows bitmaps read through stb_image and written through stb_image_write
 * (libstb holds both implementations; only their declarations are included here). */
#include "rawbitmap.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include <stb/stb_image.h>
#include <stb/stb_image_write.h>

enum {
    BMP_ERR_NONE, BMP_ERR_SIGNATURE, BMP_ERR_DECODE, BMP_ERR_OPEN, BMP_ERR_MEMORY, BMP_ERR_ENCODE,
    BMP_ERR_WRITE
};

/* stb's reason for the last failed decode on this thread (stb's own static text). */
static _Thread_local const char *decodeReason;

/* Importers and exporters carry nothing beyond the object header. */
static void *createObject(void *handshake)
{
    if (handshake != RawBitmap_GetHandshake())
        return NULL;
    RawObject *object = malloc(sizeof *object);
    if (object) {
        object->refCount = 1;
        object->destroy = free;
    }
    return object;
}

void *RawBmp_CreateImporter(void *handshake) { return createObject(handshake); }

void *RawBmp_CreateExporter(void *handshake) { return createObject(handshake); }

char *RawBmp_GetErrorDescription(int32_t error)
{
    char text[256];
    switch (error) {
    case BMP_ERR_NONE: return strdup("No error");
    case BMP_ERR_SIGNATURE: return strdup("The data is not a BMP (no BM signature)");
    case BMP_ERR_DECODE:
        snprintf(text, sizeof text, "The BMP could not be read: %s", decodeReason ? decodeReason : "unknown reason");
        return strdup(text);
    case BMP_ERR_OPEN: return strdup("The file could not be opened");
    case BMP_ERR_MEMORY: return strdup("Out of memory");
    case BMP_ERR_ENCODE: return strdup("The BMP could not be encoded");
    case BMP_ERR_WRITE: return strdup("The file could not be written");
    default: return strdup("Unknown error");
    }
}

/* Import */

static int hasSignature(const uint8_t *data, size_t size) { return size >= 2 && data[0] == 'B' && data[1] == 'M'; }

/* Turns stb's tightly packed RGB or RGBA pixels (NULL on failure) into a bitmap and frees them. */
static RawBitmap *toBitmap(stbi_uc *pixels, int width, int height, int channels, int32_t *error)
{
    if (!pixels) {
        decodeReason = stbi_failure_reason();
        *error = BMP_ERR_DECODE;
        return NULL;
    }
    RawBitmap *bitmap = RawBitmap_Create4(width, height, (int64_t)width * channels, channels == 4 ? RB_RGBA : RB_RGB);
    if (bitmap)
        memcpy(bitmap->pixels, pixels, (size_t)height * width * channels);
    else
        *error = BMP_ERR_MEMORY;
    stbi_image_free(pixels);
    return bitmap;
}

RawBitmap *BMPImporter_OpenFromFile(void *instance, const char *path, int32_t *error)
{
    FILE *file = fopen(path, "rb");
    if (!file) {
        *error = BMP_ERR_OPEN;
        return NULL;
    }
    uint8_t signature[2];
    size_t got = fread(signature, 1, 2, file);
    rewind(file);
    RawBitmap *bitmap = NULL;
    if (!hasSignature(signature, got)) {
        *error = BMP_ERR_SIGNATURE;
    } else {
        int width, height, channels;
        stbi_uc *pixels = stbi_load_from_file(file, &width, &height, &channels, 0);
        bitmap = toBitmap(pixels, width, height, channels, error);
    }
    fclose(file);
    return bitmap;
}

RawBitmap *BMPImporter_OpenFromBytes(void *instance, const uint8_t *data, int32_t size, int32_t *error)
{
    if (!hasSignature(data, (size_t)size)) {
        *error = BMP_ERR_SIGNATURE;
        return NULL;
    }
    int width, height, channels;
    stbi_uc *pixels = stbi_load_from_memory(data, size, &width, &height, &channels, 0);
    return toBitmap(pixels, width, height, channels, error);
}

/* Export */

/* Encodes as 32-bit BMP with alpha (stb writes a V4 header with an alpha mask for 4 components)
 * when the bitmap has alpha, else as 24-bit; returns a malloc'ed buffer. */
static uint8_t *encode(RawBitmap *image, int32_t *size, int32_t *error)
{
    int channels = RawBitmap_HasAlphaChannel(image) ? 4 : 3;
    int64_t format = channels == 4 ? RB_RGBA : RB_RGB;
    RawBitmap *converted = NULL;
    if (image->format != format || image->rowBytes != image->width * channels) {
        converted = RawBitmap_Convert(image, format);
        if (!converted) {
            *error = BMP_ERR_MEMORY;
            return NULL;
        }
        image = converted;
    }
    RawBuffer buffer = {0};
    int written = stbi_write_bmp_to_func(RawBitmap_AppendToBuffer, &buffer, (int)image->width, (int)image->height, channels, image->pixels);
    RawBitmap_UnRefObject(converted);
    if (!written || buffer.failed) {
        free(buffer.data);
        *error = BMP_ERR_ENCODE;
        return NULL;
    }
    *size = (int32_t)buffer.size;
    return buffer.data;
}

uint8_t *BMPExporter_SaveToBytes(void *instance, RawBitmap *image, int32_t *size, int32_t *error)
{
    return encode(image, size, error);
}

void BMPExporter_SaveToFile(void *instance, RawBitmap *image, const char *filePath, int32_t *error)
{
    int32_t size;
    uint8_t *bytes = encode(image, &size, error);
    if (!bytes)
        return;
    if (!RawBitmap_WriteFile(filePath, bytes, (size_t)size))
        *error = BMP_ERR_WRITE;
    free(bytes);
}
