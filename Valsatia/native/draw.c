/* libRawBitmap: single pixels and drawing, clipped to the bitmap and blended source over in the
 * bitmap's own colour space. */
#include "rawbitmap.h"

#include <math.h>
#include <stdlib.h>

static int inside(const RawBitmap *bitmap, int64_t x, int64_t y)
{
    return bitmap && x >= 0 && y >= 0 && x < bitmap->width && y < bitmap->height;
}

/* Clips the rectangle to the bitmap; 0 when nothing of it is left. */
static int clip(const RawBitmap *bitmap, int64_t *x, int64_t *y, int64_t *width, int64_t *height)
{
    if (!bitmap)
        return 0;
    int64_t right = *x + *width < bitmap->width ? *x + *width : bitmap->width;
    int64_t bottom = *y + *height < bitmap->height ? *y + *height : bitmap->height;
    *x = *x > 0 ? *x : 0;
    *y = *y > 0 ? *y : 0;
    *width = right - *x;
    *height = bottom - *y;
    return *width > 0 && *height > 0;
}

static RawColour rgb(double r, double g, double b, double a)
{
    return (RawColour){RB_SPACE_RGB, {r, g, b, 0}, a};
}

/* Draws colour over pixel x, y by its alpha times coverage (0..1): every shape goes through here. */
static void blend(RawBitmap *bitmap, int64_t x, int64_t y, const RawColour *colour, double coverage)
{
    if (coverage <= 0 || !inside(bitmap, x, y))
        return;
    RawColour source = *colour, target;
    RawBitmap_ReadColour(bitmap, x, y, &target);
    RawBitmap_ToSpace(&source, target.space);
    double a = source.a * coverage, result = a + target.a * (1 - a);
    if (result <= 0)
        return;
    for (int i = 0; i < 4; i++)
        target.c[i] = (source.c[i] * a + target.c[i] * target.a * (1 - a)) / result;
    target.a = result;
    RawBitmap_WriteColour(bitmap, x, y, &target);
}

static void setAlpha(RawBitmap *bitmap, int64_t x, int64_t y, uint8_t alpha)
{
    RawColour colour;
    RawBitmap_ReadColour(bitmap, x, y, &colour);
    colour.a = alpha / 255.0;
    RawBitmap_WriteColour(bitmap, x, y, &colour);
}

static void fill(RawBitmap *bitmap, int64_t x, int64_t y, int64_t width, int64_t height, const RawColour *colour)
{
    if (clip(bitmap, &x, &y, &width, &height))
        for (int64_t row = y; row < y + height; row++)
            for (int64_t column = x; column < x + width; column++)
                blend(bitmap, column, row, colour, 1);
}

/* Steps along the longer axis, both ends included; antialiased, the two pixels across the line
 * share the coverage (Wu), else the nearer one is drawn. */
static void line(RawBitmap *bitmap, int64_t x1, int64_t y1, int64_t x2, int64_t y2, const RawColour *colour, int antialias)
{
    int steep = llabs(y2 - y1) > llabs(x2 - x1);
    int64_t major1 = steep ? y1 : x1, major2 = steep ? y2 : x2, minor1 = steep ? x1 : y1, minor2 = steep ? x2 : y2;
    int64_t steps = llabs(major2 - major1), step = major2 < major1 ? -1 : 1;
    for (int64_t i = 0; i <= steps; i++) {
        int64_t major = major1 + i * step;
        double minor = steps ? minor1 + (double)(minor2 - minor1) * i / steps : minor1;
        double base = antialias ? floor(minor) : floor(minor + 0.5), weight = antialias ? minor - base : 0;
        for (int k = 0; k < 2; k++) {
            int64_t across = (int64_t)base + k;
            double coverage = k ? weight : 1 - weight;
            blend(bitmap, steep ? across : major, steep ? major : across, colour, coverage);
        }
    }
}

void RawBitmap_GetPixel(RawBitmap *bitmap, int64_t x, int64_t y, double *r, double *g, double *b, double *a)
{
    RawColour colour;
    if (!inside(bitmap, x, y))
        return;
    RawBitmap_ReadColour(bitmap, x, y, &colour);
    RawBitmap_ToSpace(&colour, RB_SPACE_RGB);
    *r = fmin(fmax(colour.c[0], 0), 1);
    *g = fmin(fmax(colour.c[1], 0), 1);
    *b = fmin(fmax(colour.c[2], 0), 1);
    *a = fmin(fmax(colour.a, 0), 1);
}

void RawBitmap_SetPixel(RawBitmap *bitmap, int64_t x, int64_t y, double r, double g, double b, double a)
{
    RawColour colour = rgb(r, g, b, a);
    if (inside(bitmap, x, y))
        RawBitmap_WriteColour(bitmap, x, y, &colour);
}

void RawBitmap_DrawPixel(RawBitmap *bitmap, int64_t x, int64_t y, double r, double g, double b, double a)
{
    RawColour colour = rgb(r, g, b, a);
    blend(bitmap, x, y, &colour, 1);
}

uint8_t RawBitmap_GetPixelAlpha(RawBitmap *bitmap, int64_t x, int64_t y)
{
    RawColour colour;
    if (!inside(bitmap, x, y))
        return 0;
    RawBitmap_ReadColour(bitmap, x, y, &colour);
    return (uint8_t)lround(fmin(fmax(colour.a, 0), 1) * 255);
}

void RawBitmap_SetPixelAlpha(RawBitmap *bitmap, int64_t x, int64_t y, uint8_t alpha)
{
    if (inside(bitmap, x, y) && RawBitmap_HasAlphaChannel(bitmap))
        setAlpha(bitmap, x, y, alpha);
}

void RawBitMap_FillRectAlpha(RawBitmap *bitmap, int64_t x, int64_t y, int64_t width, int64_t height, uint8_t alpha)
{
    if (RawBitmap_HasAlphaChannel(bitmap) && clip(bitmap, &x, &y, &width, &height))
        for (int64_t row = y; row < y + height; row++)
            for (int64_t column = x; column < x + width; column++)
                setAlpha(bitmap, column, row, alpha);
}

void RawBitmap_DrawLine(RawBitmap *bitmap, int64_t x1, int64_t y1, int64_t x2, int64_t y2, double r, double g, double b, double a)
{
    RawColour colour = rgb(r, g, b, a);
    line(bitmap, x1, y1, x2, y2, &colour, 0);
}

void RawBitmap_DrawLineAntialiased(RawBitmap *bitmap, int64_t x1, int64_t y1, int64_t x2, int64_t y2, double r, double g, double b, double a)
{
    RawColour colour = rgb(r, g, b, a);
    line(bitmap, x1, y1, x2, y2, &colour, 1);
}

/* The outline through the centres of the box's outer pixels. d approximates a pixel's distance to
 * it along the nearer axis (the ellipse's equation over its larger gradient component), so that
 * one pixel a column or row is drawn, or, antialiased, two share the coverage 1 - |d|. A box one
 * pixel wide or high holds a line. */
void RawBitmap_DrawEllipse(RawBitmap *bitmap, int64_t x, int64_t y, int64_t width, int64_t height, double r, double g, double b, double a, uint8_t antialias)
{
    RawColour colour = rgb(r, g, b, a);
    double rx = (width - 1) / 2.0, ry = (height - 1) / 2.0;
    double cx = x + (width - 1) / 2.0, cy = y + (height - 1) / 2.0;
    if (width > 0 && height > 0 && (width == 1 || height == 1))
        line(bitmap, x, y, x + width - 1, y + height - 1, &colour, 0);
    if (width < 2 || height < 2 || !clip(bitmap, &x, &y, &width, &height))
        return;
    for (int64_t row = y; row < y + height; row++)
        for (int64_t column = x; column < x + width; column++) {
            double dx = column - cx, dy = row - cy;
            double f = dx * dx / (rx * rx) + dy * dy / (ry * ry) - 1;
            double d = f / fmax(fabs(2 * dx / (rx * rx)), fabs(2 * dy / (ry * ry)));
            double coverage = antialias ? 1 - fabs(d) : d >= -0.5 && d < 0.5;
            blend(bitmap, column, row, &colour, coverage);
        }
}

void RawBitMap_DrawRect(RawBitmap *bitmap, int64_t x, int64_t y, int64_t width, int64_t height, double r, double g, double b, double a)
{
    RawColour colour = rgb(r, g, b, a);
    if (width <= 0 || height <= 0)
        return;
    fill(bitmap, x, y, width, 1, &colour);
    if (height > 1)
        fill(bitmap, x, y + height - 1, width, 1, &colour);
    fill(bitmap, x, y + 1, 1, height - 2, &colour);
    if (width > 1)
        fill(bitmap, x + width - 1, y + 1, 1, height - 2, &colour);
}

void RawBitMap_FillRect(RawBitmap *bitmap, int64_t x, int64_t y, int64_t width, int64_t height, double r, double g, double b, double a)
{
    RawColour colour = rgb(r, g, b, a);
    fill(bitmap, x, y, width, height, &colour);
}

/* Onto itself the pixels are walked backwards when the copy lies further on, so that none is read
 * after it was drawn over. */
void RawBitmap_DrawBitmap(RawBitmap *bitmap, RawBitmap *source, int64_t x, int64_t y)
{
    RawColour colour;
    if (!source)
        return;
    int backwards = source == bitmap && (y > 0 || (y == 0 && x > 0));
    for (int64_t j = 0; j < source->height; j++)
        for (int64_t i = 0; i < source->width; i++) {
            int64_t sx = backwards ? source->width - 1 - i : i, sy = backwards ? source->height - 1 - j : j;
            if (!inside(bitmap, sx + x, sy + y))
                continue;
            RawBitmap_ReadColour(source, sx, sy, &colour);
            blend(bitmap, sx + x, sy + y, &colour, 1);
        }
}
