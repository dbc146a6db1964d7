/* libRawPng's private header: the PNG coding and file helpers of rawpng.c that rawico.c shares. */
#ifndef RAWPNG_H
#define RAWPNG_H

#include "rawbitmap.h"

#include <stddef.h>
#include <stdint.h>

/* Error codes of the whole library (PNG and ICO); RawPng_GetErrorDescription has a text for each. */
enum {
    PNG_ERR_MEMORY = 1, PNG_ERR_READ, PNG_ERR_WRITE, PNG_ERR_NOT_PNG, PNG_ERR_DAMAGED, PNG_ERR_ENCODE,
    ICO_ERR_NOT_ICO, ICO_ERR_DAMAGED, ICO_ERR_INDEX, ICO_ERR_EMPTY, ICO_ERR_TOO_LARGE, ICO_ERR_DIB
};

/* The text keywords, in the order of PngWriteOptions.texts and the importer's getters. */
enum { PNG_TEXT_COUNT = 8 };

typedef struct PngWriteOptions {
    uint8_t ignoreAlpha;
    int64_t level;
    double gamma;
    char *texts[PNG_TEXT_COUNT];
} PngWriteOptions;

/* Decodes a PNG in memory; gamma > 0 corrects to that display gamma; texts (or NULL) receive
 * the keyword texts as malloc'ed UTF-8. NULL and *error set on failure. */
RawBitmap *pngDecode(const uint8_t *data, size_t size, double gamma, int force8, char **texts, int32_t *error);
/* Encodes a bitmap as a malloc'ed PNG. NULL and *error set on failure. */
uint8_t *pngEncode(RawBitmap *bitmap, const PngWriteOptions *options, size_t *size, int32_t *error);

uint8_t *pngReadFile(const char *path, size_t *size, int32_t *error);

#endif
