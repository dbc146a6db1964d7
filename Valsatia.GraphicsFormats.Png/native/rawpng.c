/* libRawPng: PNG import and export on libpng, read and written in memory. The ICO part is in
 * rawico.c and shares this file's PNG coding through rawpng.h. */
#include "rawpng.h"

#include <math.h>
#include <png.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static const char *const keywords[PNG_TEXT_COUNT] = {
    "Title", "Author", "Description", "Software", "Copyright", "Disclaimer", "Warning", "Source"
};

/* libpng's last error message on this thread, for the error description. */
static _Thread_local char pngMessage[200];

static void onError(png_structp png, png_const_charp message)
{
    snprintf(pngMessage, sizeof pngMessage, "%s", message);
    png_longjmp(png, 1);
}

static void onWarning(png_structp png, png_const_charp message)
{
    (void)png;
    (void)message;
}

static int littleEndian(void)
{
    const uint16_t one = 1;
    return *(const uint8_t *)&one;
}

/* Memory source and sink for libpng's read and write callbacks. */
typedef struct PngStream {
    uint8_t *data;
    size_t size, position, capacity;
} PngStream;

static void readData(png_structp png, png_bytep out, size_t length)
{
    PngStream *stream = png_get_io_ptr(png);
    if (length > stream->size - stream->position)
        png_error(png, "Unexpected end of data");
    memcpy(out, stream->data + stream->position, length);
    stream->position += length;
}

static void writeData(png_structp png, png_bytep in, size_t length)
{
    PngStream *stream = png_get_io_ptr(png);
    if (length > stream->capacity - stream->size) {
        size_t capacity = (stream->size + length) * 2;
        uint8_t *data = realloc(stream->data, capacity);
        if (!data)
            png_error(png, "Out of memory");
        stream->data = data;
        stream->capacity = capacity;
    }
    memcpy(stream->data + stream->size, in, length);
    stream->size += length;
}

static void flushData(png_structp png) { (void)png; }

static char *latin1ToUtf8(const char *text)
{
    char *result = malloc(2 * strlen(text) + 1), *p = result;
    if (!result)
        return NULL;
    for (const unsigned char *s = (const unsigned char *)text; *s; s++) {
        if (*s < 0x80) {
            *p++ = (char)*s;
        } else {
            *p++ = (char)(0xC0 | *s >> 6);
            *p++ = (char)(0x80 | (*s & 0x3F));
        }
    }
    *p = 0;
    return result;
}

static void readTexts(png_structp png, png_infop info, char **texts)
{
    png_textp chunks;
    int count = png_get_text(png, info, &chunks, NULL);
    for (int i = 0; i < count; i++)
        for (int k = 0; k < PNG_TEXT_COUNT; k++)
            if (!texts[k] && strcmp(chunks[i].key, keywords[k]) == 0)
                texts[k] = chunks[i].compression >= PNG_ITXT_COMPRESSION_NONE ? strdup(chunks[i].text)
                                                                             : latin1ToUtf8(chunks[i].text);
}

RawBitmap *pngDecode(const uint8_t *data, size_t size, double gamma, int force8, char **texts, int32_t *error)
{
    if (size < 8 || png_sig_cmp(data, 0, 8)) {
        *error = PNG_ERR_NOT_PNG;
        return NULL;
    }
    png_structp png = png_create_read_struct(PNG_LIBPNG_VER_STRING, NULL, onError, onWarning);
    png_infop info = png ? png_create_info_struct(png) : NULL;
    if (!info) {
        png_destroy_read_struct(&png, NULL, NULL);
        *error = PNG_ERR_MEMORY;
        return NULL;
    }
    PngStream stream = {(uint8_t *)data, size, 0, 0};
    RawBitmap *volatile bitmap = NULL;
    png_bytep *volatile rows = NULL;
    volatile int32_t code = PNG_ERR_DAMAGED;
    if (setjmp(png_jmpbuf(png))) {
        free(rows);
        RawBitmap_UnRefObject(bitmap);
        png_destroy_read_struct(&png, &info, NULL);
        *error = code;
        return NULL;
    }
    png_set_read_fn(png, &stream, readData);
    png_read_info(png, info);
    png_uint_32 width = png_get_image_width(png, info), height = png_get_image_height(png, info);
    /* palette to RGB, grey below 8 bits to 8, tRNS to alpha */
    png_set_expand(png);
    if (png_get_bit_depth(png, info) == 16) {
        if (force8)
            png_set_scale_16(png);
        else if (littleEndian())
            png_set_swap(png);
    }
    if (gamma > 0) {
        double fileGamma;
        if (!png_get_gAMA(png, info, &fileGamma))
            fileGamma = 0.45455;
        png_set_gamma(png, gamma, fileGamma);
    }
    png_set_interlace_handling(png);
    png_read_update_info(png, info);

    static const int32_t formats[2][4] = {{RB_g, RB_gA, RB_RGB, RB_RGBA}, {RB_gg, RB_ggAA, RB_RRGGBB, RB_RRGGBBAA}};
    int channels = png_get_channels(png, info), depth = png_get_bit_depth(png, info);
    bitmap = RawBitmap_Create4(width, height, (int64_t)width * channels * depth / 8, formats[depth == 16][channels - 1]);
    rows = bitmap ? malloc(height * sizeof *rows) : NULL;
    if (!rows) {
        code = PNG_ERR_MEMORY;
        png_error(png, "Out of memory");
    }
    for (png_uint_32 y = 0; y < height; y++)
        rows[y] = bitmap->pixels + y * bitmap->rowBytes;
    png_read_image(png, rows);
    png_read_end(png, info);

    png_uint_32 resX, resY;
    int unit;
    if (png_get_pHYs(png, info, &resX, &resY, &unit) && unit == PNG_RESOLUTION_METER) {
        bitmap->horizontalResolution = lround(resX * 0.0254);
        bitmap->verticalResolution = lround(resY * 0.0254);
    }
    if (texts)
        readTexts(png, info, texts);
    free(rows);
    png_destroy_read_struct(&png, &info, NULL);
    return bitmap;
}

static int isAscii(const char *text)
{
    while (*text)
        if ((unsigned char)*text++ >= 0x80)
            return 0;
    return 1;
}

uint8_t *pngEncode(RawBitmap *bitmap, const PngWriteOptions *options, size_t *size, int32_t *error)
{
    /* [16 bits][grey][alpha]: what the bitmap is written as */
    static const int32_t formats[2][2][2] = {{{RB_RGB, RB_RGBA}, {RB_g, RB_gA}}, {{RB_RRGGBB, RB_RRGGBBAA}, {RB_gg, RB_ggAA}}};
    static const int colourTypes[2][2] = {{PNG_COLOR_TYPE_RGB, PNG_COLOR_TYPE_RGB_ALPHA}, {PNG_COLOR_TYPE_GRAY, PNG_COLOR_TYPE_GRAY_ALPHA}};
    const RawFormatInfo *info = RawBitmap_FormatInfo(bitmap->format);
    int deep = info->bits > 8, grey = info->space == RB_SPACE_GRAY;
    int alpha = RawBitmap_HasAlphaChannel(bitmap) && !options->ignoreAlpha;
    int32_t format = formats[deep][grey][alpha];
    RawBitmap *source = format == bitmap->format ? bitmap : RawBitmap_Convert(bitmap, format);
    png_bytep *rows = source ? malloc((size_t)source->height * sizeof *rows) : NULL;
    png_structp png = rows ? png_create_write_struct(PNG_LIBPNG_VER_STRING, NULL, onError, onWarning) : NULL;
    png_infop pngInfo = png ? png_create_info_struct(png) : NULL;
    PngStream stream = {NULL, 0, 0, 0};
    if (!pngInfo) {
        *error = PNG_ERR_MEMORY;
        goto done;
    }
    png_text texts[PNG_TEXT_COUNT];
    int count = 0;
    for (int k = 0; k < PNG_TEXT_COUNT; k++)
        if (options->texts[k] && *options->texts[k])
            texts[count++] = (png_text){
                .compression = isAscii(options->texts[k]) ? PNG_TEXT_COMPRESSION_NONE : PNG_ITXT_COMPRESSION_NONE,
                .key = (png_charp)keywords[k],
                .text = options->texts[k],
            };
    for (int64_t y = 0; y < source->height; y++)
        rows[y] = source->pixels + y * source->rowBytes;
    if (setjmp(png_jmpbuf(png))) {
        free(stream.data);
        stream.data = NULL;
        *error = PNG_ERR_ENCODE;
        goto done;
    }
    png_set_write_fn(png, &stream, writeData, flushData);
    png_set_compression_level(png, (int)options->level);
    png_set_IHDR(png, pngInfo, (png_uint_32)source->width, (png_uint_32)source->height, deep ? 16 : 8,
                 colourTypes[grey][alpha], PNG_INTERLACE_NONE, PNG_COMPRESSION_TYPE_DEFAULT, PNG_FILTER_TYPE_DEFAULT);
    png_set_pHYs(png, pngInfo, (png_uint_32)lround(source->horizontalResolution / 0.0254),
                 (png_uint_32)lround(source->verticalResolution / 0.0254), PNG_RESOLUTION_METER);
    if (options->gamma > 0)
        png_set_gAMA(png, pngInfo, options->gamma);
    if (count)
        png_set_text(png, pngInfo, texts, count);
    png_write_info(png, pngInfo);
    if (deep && littleEndian())
        png_set_swap(png);
    png_write_image(png, rows);
    png_write_end(png, pngInfo);
    *size = stream.size;
done:
    png_destroy_write_struct(&png, &pngInfo);
    free(rows);
    if (source != bitmap)
        RawBitmap_UnRefObject(source);
    return stream.data;
}

uint8_t *pngReadFile(const char *path, size_t *size, int32_t *error)
{
    FILE *file = fopen(path, "rb");
    uint8_t *data = NULL;
    long length = -1;
    if (file && fseek(file, 0, SEEK_END) == 0 && (length = ftell(file)) >= 0 && fseek(file, 0, SEEK_SET) == 0)
        data = malloc(length ? (size_t)length : 1);
    if (data && fread(data, 1, (size_t)length, file) != (size_t)length) {
        free(data);
        data = NULL;
    }
    if (file)
        fclose(file);
    if (!data)
        *error = PNG_ERR_READ;
    *size = (size_t)length;
    return data;
}

char *RawPng_GetErrorDescription(int32_t errorNumber)
{
    char text[300];
    switch (errorNumber) {
    case 0: return strdup("No error");
    case PNG_ERR_MEMORY: return strdup("Out of memory");
    case PNG_ERR_READ: return strdup("The file cannot be read");
    case PNG_ERR_WRITE: return strdup("The file cannot be written");
    case PNG_ERR_NOT_PNG: return strdup("Not a PNG image");
    case PNG_ERR_DAMAGED:
        snprintf(text, sizeof text, "Damaged PNG image: %s", pngMessage);
        return strdup(text);
    case PNG_ERR_ENCODE:
        snprintf(text, sizeof text, "PNG encoding failed: %s", pngMessage);
        return strdup(text);
    case ICO_ERR_NOT_ICO: return strdup("Not an ICO file");
    case ICO_ERR_DAMAGED: return strdup("Damaged ICO file");
    case ICO_ERR_INDEX: return strdup("ICO entry index out of range");
    case ICO_ERR_EMPTY: return strdup("No bitmaps were added to the icon");
    case ICO_ERR_TOO_LARGE: return strdup("An icon may not be larger than 256 pixels on a side");
    case ICO_ERR_DIB: return strdup("Unsupported bitmap entry in the ICO file");
    default: return strdup("Unknown error");
    }
}

/* Importer */

typedef struct PngImporter {
    RawObject object;
    double gamma;
    uint8_t force8;
    char *texts[PNG_TEXT_COUNT];
} PngImporter;

static void clearTexts(char **texts)
{
    for (int k = 0; k < PNG_TEXT_COUNT; k++) {
        free(texts[k]);
        texts[k] = NULL;
    }
}

static void destroyImporter(void *self)
{
    clearTexts(((PngImporter *)self)->texts);
    free(self);
}

void *RawPng_CreateImporter(void *handshake)
{
    if (handshake != RawBitmap_GetHandshake())
        return NULL;
    PngImporter *importer = calloc(1, sizeof *importer);
    if (importer)
        importer->object = (RawObject){1, destroyImporter};
    return importer;
}

RawBitmap *RawImporter_OpenFromBytes(PngImporter *importer, const uint8_t *data, int32_t size, int32_t *error)
{
    clearTexts(importer->texts);
    return pngDecode(data, (size_t)size, importer->gamma, importer->force8, importer->texts, error);
}

RawBitmap *RawImporter_OpenFromFile(PngImporter *importer, const char *path, int32_t *error)
{
    size_t size;
    clearTexts(importer->texts);
    uint8_t *data = pngReadFile(path, &size, error);
    if (!data)
        return NULL;
    RawBitmap *bitmap = pngDecode(data, size, importer->gamma, importer->force8, importer->texts, error);
    free(data);
    return bitmap;
}

void *PngImporter_ReadHeaderFile(PngImporter *importer, const char *path, int64_t *width, int64_t *height,
                                 uint8_t *hasAlphaChannel, uint8_t *hasPalette, int64_t *depth, uint8_t *lossy,
                                 int32_t *error)
{
    FILE *file = fopen(path, "rb");
    uint8_t signature[8];
    if (!file) {
        *error = PNG_ERR_READ;
        return NULL;
    }
    png_structp png = NULL;
    png_infop info = NULL;
    if (fread(signature, 1, 8, file) != 8 || png_sig_cmp(signature, 0, 8))
        *error = PNG_ERR_NOT_PNG;
    else if (!(png = png_create_read_struct(PNG_LIBPNG_VER_STRING, NULL, onError, onWarning)) ||
             !(info = png_create_info_struct(png)))
        *error = PNG_ERR_MEMORY;
    else if (setjmp(png_jmpbuf(png)))
        *error = PNG_ERR_DAMAGED;
    else {
        png_init_io(png, file);
        png_set_sig_bytes(png, 8);
        png_read_info(png, info);
        int colourType = png_get_color_type(png, info);
        *width = png_get_image_width(png, info);
        *height = png_get_image_height(png, info);
        *hasAlphaChannel = (colourType & PNG_COLOR_MASK_ALPHA) || png_get_valid(png, info, PNG_INFO_tRNS);
        *hasPalette = colourType == PNG_COLOR_TYPE_PALETTE;
        *depth = png_get_bit_depth(png, info);
        *lossy = 0;
    }
    png_destroy_read_struct(&png, &info, NULL);
    fclose(file);
    return *error ? NULL : importer;
}

#define TEXT_GETTER(name, index) \
    char *PngImporter_Get##name(PngImporter *importer) \
    { \
        return importer->texts[index] ? strdup(importer->texts[index]) : NULL; \
    }
TEXT_GETTER(Title, 0)
TEXT_GETTER(Author, 1)
TEXT_GETTER(Description, 2)
TEXT_GETTER(Software, 3)
TEXT_GETTER(Copyright, 4)
TEXT_GETTER(Disclaimer, 5)
TEXT_GETTER(Warning, 6)
TEXT_GETTER(Source, 7)

uint8_t PngImporter_GetForce8bitDepth(PngImporter *importer) { return importer->force8; }
void PngImporter_SetForce8bitDepth(PngImporter *importer, uint8_t value) { importer->force8 = value; }
double PngImporter_GetGamma(PngImporter *importer) { return importer->gamma; }
void PngImporter_SetGamma(PngImporter *importer, double value) { importer->gamma = value; }

/* Exporter */

typedef struct PngExporter {
    RawObject object;
    PngWriteOptions options;
} PngExporter;

static void destroyExporter(void *self)
{
    clearTexts(((PngExporter *)self)->options.texts);
    free(self);
}

void *RawPng_CreateExporter(void *handshake)
{
    if (handshake != RawBitmap_GetHandshake())
        return NULL;
    PngExporter *exporter = calloc(1, sizeof *exporter);
    if (exporter) {
        exporter->object = (RawObject){1, destroyExporter};
        exporter->options.level = 6;
    }
    return exporter;
}

void PngExporter_SetIgnoreAlphaChannel(PngExporter *exporter, uint8_t value) { exporter->options.ignoreAlpha = value; }
void PngExporter_SetCompressionLevel(PngExporter *exporter, int64_t value) { exporter->options.level = value; }
double PngExporter_GetGamma(PngExporter *exporter) { return exporter->options.gamma; }
void PngExporter_SetGamma(PngExporter *exporter, double value) { exporter->options.gamma = value; }

#define TEXT_SETTER(name, index) \
    void PngExporter_Set##name(PngExporter *exporter, const char *value) \
    { \
        free(exporter->options.texts[index]); \
        exporter->options.texts[index] = value ? strdup(value) : NULL; \
    }
TEXT_SETTER(Title, 0)
TEXT_SETTER(Author, 1)
TEXT_SETTER(Description, 2)
TEXT_SETTER(Software, 3)
TEXT_SETTER(Copyright, 4)
TEXT_SETTER(Disclaimer, 5)
TEXT_SETTER(Warning, 6)
TEXT_SETTER(Source, 7)

uint8_t *PngExporter_SaveToBytes(PngExporter *exporter, RawBitmap *image, int32_t *size, int32_t *error)
{
    size_t length = 0;
    uint8_t *data = pngEncode(image, &exporter->options, &length, error);
    *size = (int32_t)length;
    return data;
}

void PngExporter_SaveToFile(PngExporter *exporter, RawBitmap *image, const char *path, int32_t *error)
{
    size_t size;
    uint8_t *data = pngEncode(image, &exporter->options, &size, error);
    if (data && !RawBitmap_WriteFile(path, data, size))
        *error = PNG_ERR_WRITE;
    free(data);
}
