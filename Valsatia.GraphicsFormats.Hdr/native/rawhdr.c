/* libRawHdr: Radiance HDR (RGBE) images read and written through stb_image and stb_image_write. */
#include "rawbitmap.h"

#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include <stb/stb_image.h>
#include <stb/stb_image_write.h>

/* HdrImportFormats, numbered as in RawHdrImporter.cs. */
enum { HDR_RGB = 0, HDR_RRGGBB = 1, HDR_RGBf = 2 };

enum { ERR_NONE, ERR_NOT_HDR, ERR_DECODE, ERR_FORMAT, ERR_OPEN, ERR_MEMORY, ERR_ENCODE, ERR_CREATE, ERR_WRITE };

static const char *const errorTexts[] = {
    "No error",
    "The data is not a Radiance HDR image",
    "The Radiance HDR image is damaged and cannot be decoded",
    "Unknown HDR import format",
    "The file could not be opened",
    "Out of memory",
    "The bitmap could not be encoded as Radiance HDR",
    "The file could not be created (it may exist already)",
    "The file could not be written",
};

typedef struct HdrImporter {
    RawObject object;
    double gamma;
    int64_t defaultFormat;
} HdrImporter;

typedef struct HdrExporter {
    RawObject object;
    double gamma;
} HdrExporter;

char *RawHdr_GetErrorDescription(int32_t error)
{
    if (error < 0 || error >= (int32_t)(sizeof errorTexts / sizeof errorTexts[0]))
        return strdup("Unknown HDR error");
    return strdup(errorTexts[error]);
}

/* Import */

HdrImporter *RawHdr_CreateImporter(void *handshake)
{
    if (handshake != RawBitmap_GetHandshake())
        return NULL;
    HdrImporter *importer = malloc(sizeof *importer);
    if (importer)
        *importer = (HdrImporter){{1, free}, 2.2, HDR_RGB};
    return importer;
}

double HDRImporter_Gamma(HdrImporter *importer) { return importer->gamma; }
void HDRImporter_SetGamma(HdrImporter *importer, double value) { importer->gamma = value; }
int64_t HDRImporter_DefaultImportFormat(HdrImporter *importer) { return importer->defaultFormat; }
void HDRImporter_SetDefaultImportFormat(HdrImporter *importer, int64_t value) { importer->defaultFormat = value; }

/* Where stb reads from: a file, or else bytes. stb's RLE decoder loops forever on the zero
 * counts it reads past the end of data cut short, so past the end this hands out newlines,
 * which end every loop of the decoder, and notes that the data was cut short. */
typedef struct Input {
    FILE *file;
    const uint8_t *data;
    size_t size, position;
    int cutShort;
} Input;

static int readInput(void *context, char *buffer, int size)
{
    Input *input = context;
    size_t count;
    if (input->file) {
        count = fread(buffer, 1, (size_t)size, input->file);
    } else {
        count = input->size - input->position < (size_t)size ? input->size - input->position : (size_t)size;
        memcpy(buffer, input->data + input->position, count);
        input->position += count;
    }
    if (count > 0)
        return (int)count;
    input->cutShort = 1;
    memset(buffer, '\n', (size_t)size);
    return size;
}

static int inputEnded(void *context) { return ((Input *)context)->cutShort; }

/* Only Radiance data is decoded, so stb's float loader hands back the file's linear values,
 * untouched by its ldr-to-hdr gamma. */
static RawBitmap *openImage(HdrImporter *importer, Input *input, int64_t format, int32_t *error)
{
    static const stbi_io_callbacks callbacks = {readInput, NULL, inputEnded};
    static const int64_t bitmapFormats[] = {RB_RGB, RB_RRGGBB, RB_RGBf};
    static const int sampleBytes[] = {1, 2, 4};
    int width, height, channels;
    if (format < HDR_RGB || format > HDR_RGBf) {
        *error = ERR_FORMAT;
        return NULL;
    }
    if (!(input->file ? stbi_is_hdr_from_file(input->file) : stbi_is_hdr_from_memory(input->data, (int)input->size))) {
        *error = ERR_NOT_HDR;
        return NULL;
    }
    float *pixels = stbi_loadf_from_callbacks(&callbacks, input, &width, &height, &channels, 3);
    if (!pixels || input->cutShort) {
        stbi_image_free(pixels);
        *error = ERR_DECODE;
        return NULL;
    }
    RawBitmap *bitmap = RawBitmap_Create4(width, height, (int64_t)width * 3 * sampleBytes[format], bitmapFormats[format]);
    if (!bitmap) {
        stbi_image_free(pixels);
        *error = ERR_MEMORY;
        return NULL;
    }
    RawColour colour = {RB_SPACE_RGB, {0}, 1};
    const float *p = pixels;
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) {
            for (int i = 0; i < 3; i++, p++)
                colour.c[i] = format == HDR_RGBf ? *p : pow(fmin(fmax(*p, 0), 1), 1 / importer->gamma);
            RawBitmap_WriteColour(bitmap, x, y, &colour);
        }
    stbi_image_free(pixels);
    *error = ERR_NONE;
    return bitmap;
}

RawBitmap *HDRImporter_OpenFromFile2(HdrImporter *importer, const char *path, int64_t format, int32_t *error)
{
    FILE *file = fopen(path, "rb");
    if (!file) {
        *error = ERR_OPEN;
        return NULL;
    }
    Input input = {.file = file};
    RawBitmap *bitmap = openImage(importer, &input, format, error);
    fclose(file);
    return bitmap;
}

RawBitmap *HDRImporter_OpenFromFile(HdrImporter *importer, const char *path, int32_t *error)
{
    return HDRImporter_OpenFromFile2(importer, path, importer->defaultFormat, error);
}

RawBitmap *HDRImporter_OpenFromBytes2(HdrImporter *importer, const uint8_t *data, int32_t length, int64_t format, int32_t *error)
{
    Input input = {.data = data, .size = (size_t)length};
    return openImage(importer, &input, format, error);
}

RawBitmap *HDRImporter_OpenFromBytes(HdrImporter *importer, const uint8_t *data, int32_t length, int32_t *error)
{
    return HDRImporter_OpenFromBytes2(importer, data, length, importer->defaultFormat, error);
}

/* Export */

HdrExporter *RawHdr_CreateExporter(void *handshake)
{
    if (handshake != RawBitmap_GetHandshake())
        return NULL;
    HdrExporter *exporter = malloc(sizeof *exporter);
    if (exporter)
        *exporter = (HdrExporter){{1, free}, 2.2};
    return exporter;
}

double HDRExporter_Gamma(HdrExporter *exporter) { return exporter->gamma; }
void HDRExporter_SetGamma(HdrExporter *exporter, double value) { exporter->gamma = value; }

/* Encodes the bitmap as RGB floats: float pixels as they are, integer samples made linear
 * (sample to the power gamma), grey repeated, alpha dropped. */
static uint8_t *encode(HdrExporter *exporter, RawBitmap *bitmap, size_t *size, int32_t *error)
{
    float *linear = malloc((size_t)(bitmap->width * bitmap->height * 3) * sizeof(float));
    if (!linear) {
        *error = ERR_MEMORY;
        return NULL;
    }
    float *p = linear;
    RawColour colour;
    for (int64_t y = 0; y < bitmap->height; y++)
        for (int64_t x = 0; x < bitmap->width; x++) {
            RawBitmap_ReadColour(bitmap, x, y, &colour);
            RawBitmap_ToSpace(&colour, RB_SPACE_RGB);
            for (int i = 0; i < 3; i++)
                *p++ = (float)(bitmap->format == RB_RGBf ? colour.c[i] : pow(colour.c[i], exporter->gamma));
        }
    RawBuffer output = {0};
    int written = stbi_write_hdr_to_func(RawBitmap_AppendToBuffer, &output, (int)bitmap->width, (int)bitmap->height, 3, linear);
    free(linear);
    if (!written || output.failed) {
        free(output.data);
        *error = written ? ERR_MEMORY : ERR_ENCODE;
        return NULL;
    }
    *size = output.size;
    *error = ERR_NONE;
    return output.data;
}

uint8_t *HDRExporter_SaveToBytes(HdrExporter *exporter, RawBitmap *bitmap, int32_t *size, int32_t *error)
{
    size_t length;
    uint8_t *data = encode(exporter, bitmap, &length, error);
    if (data)
        *size = (int32_t)length;
    return data;
}

void HDRExporter_SaveToFile(HdrExporter *exporter, RawBitmap *bitmap, const char *path, int32_t *error)
{
    size_t length;
    uint8_t *data = encode(exporter, bitmap, &length, error);
    if (!data)
        return;
    /* "x": never replace a file that is already there */
    FILE *file = fopen(path, "wbx");
    if (!file) {
        *error = ERR_CREATE;
    } else {
        int failed = fwrite(data, 1, length, file) != length;
        if (fclose(file) != 0 || failed) {
            remove(path);
            *error = ERR_WRITE;
        }
    }
    free(data);
}
