/* libRawPng's ICO part: icon files whose entries are PNG images (coded by rawpng.c) or DIBs with
 * their AND mask. Entries are written as 32-bit DIBs or PNG; DIBs of 1, 4, 8, 24 and 32 bits are read. */
#include "rawpng.h"

#include <png.h>
#include <stdlib.h>
#include <string.h>

static uint32_t get16(const uint8_t *p) { return p[0] | (uint32_t)p[1] << 8; }
static uint32_t get32(const uint8_t *p) { return get16(p) | get16(p + 2) << 16; }

static void put16(uint8_t *p, uint32_t value)
{
    p[0] = (uint8_t)value;
    p[1] = (uint8_t)(value >> 8);
}

static void put32(uint8_t *p, uint32_t value)
{
    put16(p, value);
    put16(p + 2, value >> 16);
}

/* Export */

typedef struct IcoEntry {
    RawBitmap *bitmap; /* an RGBA copy */
    uint8_t png;
} IcoEntry;

typedef struct IcoExporter {
    RawObject object;
    double gamma;
    IcoEntry *entries;
    size_t count;
} IcoExporter;

/* A 32-bit DIB: header, BGRA rows bottom up, then the AND mask (set where alpha is 0). */
static uint8_t *encodeDib(const RawBitmap *bitmap, size_t *size, int32_t *error)
{
    uint32_t width = (uint32_t)bitmap->width, height = (uint32_t)bitmap->height, maskStride = (width + 31) / 32 * 4;
    *size = 40 + (size_t)height * (width * 4 + maskStride);
    uint8_t *dib = calloc(1, *size);
    if (!dib) {
        *error = PNG_ERR_MEMORY;
        return NULL;
    }
    put32(dib, 40);
    put32(dib + 4, width);
    put32(dib + 8, 2 * height);
    put16(dib + 12, 1);
    put16(dib + 14, 32);
    put32(dib + 20, (uint32_t)(*size - 40));
    uint8_t *out = dib + 40, *mask = out + (size_t)height * width * 4;
    for (uint32_t y = 0; y < height; y++) {
        const uint8_t *p = bitmap->pixels + (height - 1 - y) * bitmap->rowBytes;
        for (uint32_t x = 0; x < width; x++, p += 4, out += 4) {
            out[0] = p[2];
            out[1] = p[1];
            out[2] = p[0];
            out[3] = p[3];
            if (!p[3])
                mask[y * maskStride + x / 8] |= (uint8_t)(0x80 >> x % 8);
        }
    }
    return dib;
}

static uint8_t *encodeIco(const IcoEntry *entries, size_t count, double gamma, size_t *size, int32_t *error)
{
    if (!count) {
        *error = ICO_ERR_EMPTY;
        return NULL;
    }
    PngWriteOptions options = {.level = 6, .gamma = gamma};
    uint8_t **blobs = calloc(count, sizeof *blobs);
    size_t *sizes = calloc(count, sizeof *sizes);
    uint8_t *ico = NULL;
    size_t total = 6 + 16 * count;
    if (!blobs || !sizes) {
        *error = PNG_ERR_MEMORY;
        goto done;
    }
    for (size_t i = 0; i < count; i++) {
        blobs[i] = entries[i].png ? pngEncode(entries[i].bitmap, &options, &sizes[i], error)
                                  : encodeDib(entries[i].bitmap, &sizes[i], error);
        if (!blobs[i])
            goto done;
        total += sizes[i];
    }
    ico = malloc(total);
    if (!ico) {
        *error = PNG_ERR_MEMORY;
        goto done;
    }
    put16(ico, 0);
    put16(ico + 2, 1);
    put16(ico + 4, (uint32_t)count);
    size_t offset = 6 + 16 * count;
    for (size_t i = 0; i < count; i++) {
        uint8_t *entry = ico + 6 + 16 * i;
        entry[0] = (uint8_t)entries[i].bitmap->width; /* 256 is written as 0 */
        entry[1] = (uint8_t)entries[i].bitmap->height;
        entry[2] = entry[3] = 0;
        put16(entry + 4, 1);
        put16(entry + 6, 32);
        put32(entry + 8, (uint32_t)sizes[i]);
        put32(entry + 12, (uint32_t)offset);
        memcpy(ico + offset, blobs[i], sizes[i]);
        offset += sizes[i];
    }
    *size = total;
done:
    for (size_t i = 0; blobs && i < count; i++)
        free(blobs[i]);
    free(blobs);
    free(sizes);
    return ico;
}

/* One icon of a single bitmap: a PNG entry at 256 pixels on a side, else a DIB. */
static uint8_t *encodeSingle(IcoExporter *exporter, RawBitmap *image, size_t *size, int32_t *error)
{
    if (image->width > 256 || image->height > 256) {
        *error = ICO_ERR_TOO_LARGE;
        return NULL;
    }
    IcoEntry entry = {RawBitmap_Convert(image, RB_RGBA), image->width == 256 || image->height == 256};
    if (!entry.bitmap) {
        *error = PNG_ERR_MEMORY;
        return NULL;
    }
    uint8_t *ico = encodeIco(&entry, 1, exporter->gamma, size, error);
    RawBitmap_UnRefObject(entry.bitmap);
    return ico;
}

static void destroyExporter(void *self)
{
    IcoExporter *exporter = self;
    for (size_t i = 0; i < exporter->count; i++)
        RawBitmap_UnRefObject(exporter->entries[i].bitmap);
    free(exporter->entries);
    free(exporter);
}

void *RawIco_CreateExporter(void *handshake)
{
    if (handshake != RawBitmap_GetHandshake())
        return NULL;
    IcoExporter *exporter = calloc(1, sizeof *exporter);
    if (exporter)
        exporter->object = (RawObject){1, destroyExporter};
    return exporter;
}

double IcoExporter_Gamma(IcoExporter *exporter) { return exporter->gamma; }
void IcoExporter_SetGamma(IcoExporter *exporter, double value) { exporter->gamma = value; }

void IcoExporter_AddBitmap(IcoExporter *exporter, RawBitmap *image, uint8_t wantPNG)
{
    IcoEntry *entries = realloc(exporter->entries, (exporter->count + 1) * sizeof *entries);
    if (!entries)
        return;
    exporter->entries = entries;
    entries[exporter->count].bitmap = RawBitmap_Convert(image, RB_RGBA);
    entries[exporter->count].png = wantPNG;
    if (entries[exporter->count].bitmap)
        exporter->count++;
}

uint8_t *IcoExporter_SaveBitmapsToBytes(IcoExporter *exporter, int32_t *size, int32_t *error)
{
    size_t length = 0;
    uint8_t *ico = encodeIco(exporter->entries, exporter->count, exporter->gamma, &length, error);
    *size = (int32_t)length;
    return ico;
}

void IcoExporter_SaveBitmapsToFile(IcoExporter *exporter, const char *path, int32_t *error)
{
    size_t size;
    uint8_t *ico = encodeIco(exporter->entries, exporter->count, exporter->gamma, &size, error);
    if (ico && !RawBitmap_WriteFile(path, ico, size))
        *error = PNG_ERR_WRITE;
    free(ico);
}

uint8_t *IcoExporter_SaveToBytes(IcoExporter *exporter, RawBitmap *image, int32_t *size, int32_t *error)
{
    size_t length = 0;
    uint8_t *ico = encodeSingle(exporter, image, &length, error);
    *size = (int32_t)length;
    return ico;
}

void IcoExporter_SaveToFile(IcoExporter *exporter, RawBitmap *image, const char *path, int32_t *error)
{
    size_t size;
    uint8_t *ico = encodeSingle(exporter, image, &size, error);
    if (ico && !RawBitmap_WriteFile(path, ico, size))
        *error = PNG_ERR_WRITE;
    free(ico);
}

/* Import */

typedef struct IcoImporter {
    RawObject object;
    double gamma;
    int64_t current, last;
} IcoImporter;

static RawBitmap *decodeDib(const uint8_t *dib, size_t size, int32_t *error)
{
    if (size < 40 || get32(dib) < 40 || get32(dib) > size) {
        *error = ICO_ERR_DAMAGED;
        return NULL;
    }
    uint32_t bits = get16(dib + 14), colours = get32(dib + 32);
    if ((bits != 1 && bits != 4 && bits != 8 && bits != 24 && bits != 32) || get32(dib + 16) != 0) {
        *error = ICO_ERR_DIB;
        return NULL;
    }
    int64_t width = (int32_t)get32(dib + 4), height = (int32_t)get32(dib + 8) / 2; /* the XOR image and the mask */
    if (width <= 0 || height <= 0 || width > 65535 || height > 65535) {
        *error = ICO_ERR_DAMAGED;
        return NULL;
    }
    if (bits > 8)
        colours = 0;
    else if (!colours || colours > 1u << bits)
        colours = 1u << bits;
    size_t stride = ((size_t)width * bits + 31) / 32 * 4, maskStride = ((size_t)width + 31) / 32 * 4;
    size_t pixelsAt = get32(dib) + 4 * (size_t)colours, maskAt = pixelsAt + stride * (size_t)height;
    if (maskAt > size) {
        *error = ICO_ERR_DAMAGED;
        return NULL;
    }
    const uint8_t *palette = dib + get32(dib), *pixels = dib + pixelsAt, *mask = dib + maskAt;
    /* a 32-bit DIB whose alpha is all 0 has none */
    int alpha = 0;
    for (int64_t y = 0; bits == 32 && y < height && !alpha; y++)
        for (int64_t x = 0; x < width && !alpha; x++)
            alpha = pixels[y * stride + 4 * x + 3] != 0;
    int useMask = !alpha && maskAt + maskStride * (size_t)height <= size;
    RawBitmap *bitmap = RawBitmap_Create4(width, height, width * 4, RB_RGBA);
    if (!bitmap) {
        *error = PNG_ERR_MEMORY;
        return NULL;
    }
    for (int64_t y = 0; y < height; y++) {
        const uint8_t *row = pixels + (height - 1 - y) * stride, *maskRow = mask + (height - 1 - y) * maskStride;
        uint8_t *out = bitmap->pixels + y * bitmap->rowBytes;
        for (int64_t x = 0; x < width; x++, out += 4) {
            const uint8_t *bgr = row + x * bits / 8;
            if (bits <= 8) {
                uint32_t index = (uint32_t)(*bgr >> (8 - bits - x * bits % 8)) & ((1u << bits) - 1);
                bgr = palette + 4 * (index < colours ? index : 0);
            }
            out[0] = bgr[2];
            out[1] = bgr[1];
            out[2] = bgr[0];
            out[3] = useMask ? ((maskRow[x / 8] >> (7 - x % 8)) & 1 ? 0 : 255) : alpha ? bgr[3] : 255;
        }
    }
    return bitmap;
}

/* Reads the entry at index, or the largest entry when index is negative. */
static RawBitmap *decodeIco(IcoImporter *importer, const uint8_t *data, size_t size, int64_t index, int32_t *error)
{
    if (size < 6 || get16(data) != 0 || get16(data + 2) != 1 || get16(data + 4) == 0) {
        *error = ICO_ERR_NOT_ICO;
        return NULL;
    }
    uint32_t count = get16(data + 4);
    if (size < 6 + 16 * (size_t)count) {
        *error = ICO_ERR_DAMAGED;
        return NULL;
    }
    if (index >= count) {
        *error = ICO_ERR_INDEX;
        return NULL;
    }
    if (index < 0) {
        uint32_t bestArea = 0, bestBits = 0;
        for (uint32_t i = 0; i < count; i++) {
            const uint8_t *entry = data + 6 + 16 * i;
            uint32_t area = (entry[0] ? entry[0] : 256) * (entry[1] ? entry[1] : 256), bits = get16(entry + 6);
            if (area > bestArea || (area == bestArea && bits > bestBits)) {
                index = i;
                bestArea = area;
                bestBits = bits;
            }
        }
    }
    const uint8_t *entry = data + 6 + 16 * index;
    uint32_t length = get32(entry + 8), offset = get32(entry + 12);
    if (offset > size || length > size - offset) {
        *error = ICO_ERR_DAMAGED;
        return NULL;
    }
    RawBitmap *bitmap;
    if (length >= 8 && !png_sig_cmp(data + offset, 0, 8)) {
        bitmap = pngDecode(data + offset, length, importer->gamma, 1, NULL, error);
        if (bitmap && bitmap->format != RB_RGBA) {
            RawBitmap *rgba = RawBitmap_Convert(bitmap, RB_RGBA);
            RawBitmap_UnRefObject(bitmap);
            bitmap = rgba;
            if (!bitmap)
                *error = PNG_ERR_MEMORY;
        }
    } else {
        bitmap = decodeDib(data + offset, length, error);
    }
    if (bitmap) {
        importer->current = index;
        importer->last = count - 1;
    }
    return bitmap;
}

static void destroyImporter(void *self) { free(self); }

void *RawIco_CreateImporter(void *handshake)
{
    if (handshake != RawBitmap_GetHandshake())
        return NULL;
    IcoImporter *importer = calloc(1, sizeof *importer);
    if (importer) {
        importer->object = (RawObject){1, destroyImporter};
        importer->current = importer->last = -1;
    }
    return importer;
}

double IcoImporter_Gamma(IcoImporter *importer) { return importer->gamma; }
void IcoImporter_SetGamma(IcoImporter *importer, double value) { importer->gamma = value; }
int64_t IcoImporter_CurrentDirectoryIndex(IcoImporter *importer) { return importer->current; }
int64_t IcoImporter_LastDirectoryIndex(IcoImporter *importer) { return importer->last; }

static RawBitmap *openFile(IcoImporter *importer, const char *path, int64_t index, int32_t *error)
{
    size_t size;
    uint8_t *data = pngReadFile(path, &size, error);
    RawBitmap *bitmap = data ? decodeIco(importer, data, size, index, error) : NULL;
    free(data);
    return bitmap;
}

RawBitmap *RawIco_OpenFromFile(IcoImporter *importer, const char *path, int64_t directoryIndex, int32_t *error)
{
    if (directoryIndex < 0) {
        *error = ICO_ERR_INDEX;
        return NULL;
    }
    return openFile(importer, path, directoryIndex, error);
}

RawBitmap *RawIco_OpenFromFile2(IcoImporter *importer, const char *path, int32_t *error)
{
    return openFile(importer, path, -1, error);
}

RawBitmap *RawIco_OpenFromBytes(IcoImporter *importer, const uint8_t *data, int32_t size, int32_t directoryIndex, int32_t *error)
{
    if (directoryIndex < 0) {
        *error = ICO_ERR_INDEX;
        return NULL;
    }
    return decodeIco(importer, data, (size_t)size, directoryIndex, error);
}

RawBitmap *RawIco_OpenFromBytes2(IcoImporter *importer, const uint8_t *data, int32_t size, int32_t *error)
{
    return decodeIco(importer, data, (size_t)size, -1, error);
}
