/* libRawJpeg: JPEG import and export on libjpeg-turbo, behind RawJpegImporter and RawJpegExporter. */
#include "rawbitmap.h"

#include <setjmp.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#include <jpeglib.h>
#include <jerror.h>

/* Error codes; RJ_LIBJPEG leaves libjpeg's message on the instance (RawJpeg_GetSpecialError). */
enum { RJ_NONE = 0, RJ_READ = 1, RJ_WRITE = 2, RJ_MEMORY = 3, RJ_LIBJPEG = 1000 };

/* The importer and the exporter both begin with this, so RawJpeg_GetSpecialError takes either. */
typedef struct JpegCodec {
    RawObject object;
    char message[JMSG_LENGTH_MAX];
} JpegCodec;

typedef struct JpegImporter {
    JpegCodec codec;
    uint8_t grayscale;
} JpegImporter;

typedef struct JpegExporter {
    JpegCodec codec;
    int64_t quality, smoothingFactor;
    uint8_t baseline, progressive, grayscale;
} JpegExporter;

static void *createCodec(void *handshake, size_t size)
{
    if (handshake != RawBitmap_GetHandshake())
        return NULL;
    JpegCodec *codec = calloc(1, size);
    if (!codec)
        return NULL;
    codec->object.refCount = 1;
    codec->object.destroy = free;
    return codec;
}

void *RawJpeg_CreateImporter(void *handshake) { return createCodec(handshake, sizeof(JpegImporter)); }

void *RawJpeg_CreateExporter(void *handshake)
{
    JpegExporter *exporter = createCodec(handshake, sizeof(JpegExporter));
    if (exporter)
        exporter->quality = 75;
    return exporter;
}

char *RawJpeg_GetSpecialError(JpegCodec *codec) { return strdup(codec->message); }

char *RawJpeg_GetErrorDescription(int32_t error)
{
    switch (error) {
    case RJ_NONE: return strdup("No error");
    case RJ_READ: return strdup("The file could not be read");
    case RJ_WRITE: return strdup("The file could not be written");
    case RJ_MEMORY: return strdup("Out of memory");
    case RJ_LIBJPEG: return strdup("libjpeg reported an error");
    default: return strdup("Unknown error");
    }
}

/* Errors: libjpeg's error_exit would exit the process; ours keeps the message and jumps back. */

typedef struct ErrorManager {
    struct jpeg_error_mgr manager;
    jmp_buf jump;
    JpegCodec *codec;
} ErrorManager;

static void errorExit(j_common_ptr info)
{
    ErrorManager *errors = (ErrorManager *)info->err;
    info->err->format_message(info, errors->codec->message);
    longjmp(errors->jump, 1);
}

/* Warnings are not printed; missing data (a truncated file) is an error, not a grey picture. */
static void emitMessage(j_common_ptr info, int level)
{
    if (level < 0 && info->err->msg_code == JWRN_JPEG_EOF)
        errorExit(info);
}

static struct jpeg_error_mgr *errorManager(ErrorManager *errors, JpegCodec *codec)
{
    jpeg_std_error(&errors->manager);
    errors->manager.error_exit = errorExit;
    errors->manager.emit_message = emitMessage;
    errors->codec = codec;
    codec->message[0] = '\0';
    return &errors->manager;
}

/* Import */

uint8_t JpegImporter_GetGrayscale(JpegImporter *importer) { return importer->grayscale; }
void JpegImporter_SetGrayscale(JpegImporter *importer, uint8_t value) { importer->grayscale = value; }

/* Decodes into *bitmap (g, RGB or CMYK); the caller drops *bitmap when this fails. */
static int32_t decode(JpegImporter *importer, const uint8_t *data, unsigned long size, RawBitmap **bitmap)
{
    struct jpeg_decompress_struct info;
    ErrorManager errors;
    info.err = errorManager(&errors, &importer->codec);
    if (setjmp(errors.jump)) {
        jpeg_destroy_decompress(&info);
        return RJ_LIBJPEG;
    }
    jpeg_create_decompress(&info);
    jpeg_mem_src(&info, data, size);
    jpeg_read_header(&info, TRUE);
    if (info.out_color_space != JCS_GRAYSCALE && info.out_color_space != JCS_CMYK)
        info.out_color_space = JCS_RGB;
    jpeg_start_decompress(&info);
    int64_t format = info.out_color_space == JCS_GRAYSCALE ? RB_g : info.out_color_space == JCS_CMYK ? RB_CMYK : RB_RGB;
    *bitmap = RawBitmap_Create4(info.output_width, info.output_height, (int64_t)info.output_width * info.output_components, format);
    if (!*bitmap) {
        jpeg_destroy_decompress(&info);
        return RJ_MEMORY;
    }
    while (info.output_scanline < info.output_height) {
        JSAMPROW row = (*bitmap)->pixels + info.output_scanline * (*bitmap)->rowBytes;
        jpeg_read_scanlines(&info, &row, 1);
    }
    /* Adobe's CMYK JPEGs store inverted samples: turn them back into ink amounts. */
    if (format == RB_CMYK && info.saw_Adobe_marker)
        for (int64_t i = 0; i < (*bitmap)->height * (*bitmap)->rowBytes; i++)
            (*bitmap)->pixels[i] = 255 - (*bitmap)->pixels[i];
    if (info.density_unit == 1 || info.density_unit == 2) {
        double perInch = info.density_unit == 2 ? 2.54 : 1;
        (*bitmap)->horizontalResolution = (int64_t)(info.X_density * perInch + 0.5);
        (*bitmap)->verticalResolution = (int64_t)(info.Y_density * perInch + 0.5);
    }
    jpeg_finish_decompress(&info);
    jpeg_destroy_decompress(&info);
    return RJ_NONE;
}

static RawBitmap *readJpeg(JpegImporter *importer, const uint8_t *data, unsigned long size, int32_t *error)
{
    RawBitmap *bitmap = NULL;
    *error = decode(importer, data, size, &bitmap);
    if (!*error && importer->grayscale && bitmap->format != RB_g) {
        RawBitmap *grey = RawBitmap_Convert(bitmap, RB_g);
        RawBitmap_UnRefObject(bitmap);
        bitmap = grey;
        *error = grey ? RJ_NONE : RJ_MEMORY;
    }
    if (*error) {
        RawBitmap_UnRefObject(bitmap);
        return NULL;
    }
    return bitmap;
}

RawBitmap *JpegImporter_OpenFromBytes(JpegImporter *importer, const uint8_t *data, int32_t size, int32_t *error)
{
    return readJpeg(importer, data, (unsigned long)size, error);
}

RawBitmap *JpegImporter_OpenFromFile(JpegImporter *importer, const char *path, int32_t *error)
{
    FILE *file = fopen(path, "rb");
    struct stat status;
    if (!file || fstat(fileno(file), &status) != 0 || !S_ISREG(status.st_mode)) {
        if (file)
            fclose(file);
        *error = RJ_READ;
        return NULL;
    }
    size_t size = (size_t)status.st_size;
    uint8_t *data = malloc(size + 1);
    int read = data && fread(data, 1, size, file) == size;
    fclose(file);
    RawBitmap *bitmap = NULL;
    if (read)
        bitmap = readJpeg(importer, data, (unsigned long)size, error);
    else
        *error = data ? RJ_READ : RJ_MEMORY;
    free(data);
    return bitmap;
}

/* Export */

int64_t JpegExporter_GetQuality(JpegExporter *exporter) { return exporter->quality; }
void JpegExporter_SetQuality(JpegExporter *exporter, int64_t value) { exporter->quality = value < 1 ? 1 : value > 100 ? 100 : value; }
int64_t JpegExporter_GetSmoothingFactor(JpegExporter *exporter) { return exporter->smoothingFactor; }
void JpegExporter_SetSmoothingFactor(JpegExporter *exporter, int64_t value) { exporter->smoothingFactor = value < 0 ? 0 : value > 100 ? 100 : value; }
uint8_t JpegExporter_GetBaseline(JpegExporter *exporter) { return exporter->baseline; }
void JpegExporter_SetBaseline(JpegExporter *exporter, uint8_t value) { exporter->baseline = value; }
uint8_t JpegExporter_GetProgressive(JpegExporter *exporter) { return exporter->progressive; }
void JpegExporter_SetProgressive(JpegExporter *exporter, uint8_t value) { exporter->progressive = value; }
uint8_t JpegExporter_GetGrayscale(JpegExporter *exporter) { return exporter->grayscale; }
void JpegExporter_SetGrayscale(JpegExporter *exporter, uint8_t value) { exporter->grayscale = value; }

/* Encodes a g, RGB or CMYK bitmap into libjpeg's buffer *output; the caller frees it, also on failure. */
static int32_t encode(JpegExporter *exporter, RawBitmap *bitmap, unsigned char **output, unsigned long *size)
{
    struct jpeg_compress_struct info;
    ErrorManager errors;
    info.err = errorManager(&errors, &exporter->codec);
    if (setjmp(errors.jump)) {
        jpeg_destroy_compress(&info);
        return RJ_LIBJPEG;
    }
    jpeg_create_compress(&info);
    jpeg_mem_dest(&info, output, size);
    info.image_width = (JDIMENSION)bitmap->width;
    info.image_height = (JDIMENSION)bitmap->height;
    info.input_components = bitmap->format == RB_g ? 1 : bitmap->format == RB_CMYK ? 4 : 3;
    info.in_color_space = bitmap->format == RB_g ? JCS_GRAYSCALE : bitmap->format == RB_CMYK ? JCS_CMYK : JCS_RGB;
    jpeg_set_defaults(&info);
    jpeg_set_quality(&info, (int)exporter->quality, exporter->baseline ? TRUE : FALSE);
    info.smoothing_factor = (int)exporter->smoothingFactor;
    if (exporter->progressive)
        jpeg_simple_progression(&info);
    info.density_unit = 1;
    info.X_density = (UINT16)bitmap->horizontalResolution;
    info.Y_density = (UINT16)bitmap->verticalResolution;
    jpeg_start_compress(&info, TRUE);
    JSAMPARRAY inverted = (*info.mem->alloc_sarray)((j_common_ptr)&info, JPOOL_IMAGE, (JDIMENSION)bitmap->rowBytes, 1);
    while (info.next_scanline < info.image_height) {
        JSAMPROW row = bitmap->pixels + info.next_scanline * bitmap->rowBytes;
        /* libjpeg marks CMYK output as Adobe's, whose samples are inverted ink amounts. */
        if (bitmap->format == RB_CMYK) {
            for (int64_t i = 0; i < bitmap->rowBytes; i++)
                inverted[0][i] = 255 - row[i];
            row = inverted[0];
        }
        jpeg_write_scanlines(&info, &row, 1);
    }
    jpeg_finish_compress(&info);
    jpeg_destroy_compress(&info);
    return RJ_NONE;
}

/* A grey bitmap (or Grayscale) gives a grey JPEG, a CMYK one a CMYK JPEG, any other RGB. */
static uint8_t *writeJpeg(JpegExporter *exporter, RawBitmap *image, unsigned long *size, int32_t *error)
{
    const RawFormatInfo *info = RawBitmap_FormatInfo(image->format);
    int64_t format = exporter->grayscale || info->space == RB_SPACE_GRAY ? RB_g : info->space == RB_SPACE_CMYK ? RB_CMYK : RB_RGB;
    RawBitmap *bitmap = image->format == format ? image : RawBitmap_Convert(image, format);
    if (!bitmap) {
        *error = RJ_MEMORY;
        return NULL;
    }
    unsigned char *output = NULL;
    *size = 0;
    *error = encode(exporter, bitmap, &output, size);
    if (bitmap != image)
        RawBitmap_UnRefObject(bitmap);
    uint8_t *result = *error ? NULL : malloc(*size);
    if (result)
        memcpy(result, output, *size);
    else if (!*error)
        *error = RJ_MEMORY;
    free(output);
    return result;
}

uint8_t *JpegExporter_SaveToBytes(JpegExporter *exporter, RawBitmap *image, int32_t *size, int32_t *error)
{
    unsigned long length;
    uint8_t *result = writeJpeg(exporter, image, &length, error);
    *size = result ? (int32_t)length : 0;
    return result;
}

void JpegExporter_SaveToFile(JpegExporter *exporter, RawBitmap *image, const char *path, int32_t *error)
{
    unsigned long size;
    uint8_t *data = writeJpeg(exporter, image, &size, error);
    if (!data)
        return;
    if (!RawBitmap_WriteFile(path, data, size))
        *error = RJ_WRITE;
    free(data);
}
