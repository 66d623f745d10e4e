/*
 * Stand-in for the device maker's opencvUsb30.dll, which can't be had here.
 * It exports bmpHeadAcq alone: the 1078-byte prefix of an 8-bit BMP (14-byte file header,
 * 40-byte info header, 256 grey palette entries of 4 bytes) for an image of the given size.
 * Every caller passes the row count first and the column count second.
 */
#include <stdint.h>

#define BMP_PREFIX 1078

static void put16(unsigned char *p, uint16_t v)
{
    p[0] = (unsigned char)v;
    p[1] = (unsigned char)(v >> 8);
}

static void put32(unsigned char *p, uint32_t v)
{
    put16(p, (uint16_t)v);
    put16(p + 2, (uint16_t)(v >> 16));
}

#ifdef __cplusplus
extern "C"
#endif
#ifdef _WIN32
__declspec(dllexport)
#endif
void bmpHeadAcq(unsigned char *buffImgHead, int rows, int columns)
{
    uint32_t imageSize = (uint32_t)rows * (uint32_t)columns;
    int i;

    /* file header */
    buffImgHead[0] = 'B';
    buffImgHead[1] = 'M';
    put32(buffImgHead + 2, BMP_PREFIX + imageSize);
    put32(buffImgHead + 6, 0);
    put32(buffImgHead + 10, BMP_PREFIX);

    /* info header: positive height, so rows are stored bottom-up */
    put32(buffImgHead + 14, 40);
    put32(buffImgHead + 18, (uint32_t)columns);
    put32(buffImgHead + 22, (uint32_t)rows);
    put16(buffImgHead + 26, 1);
    put16(buffImgHead + 28, 8);
    put32(buffImgHead + 30, 0);
    put32(buffImgHead + 34, imageSize);
    put32(buffImgHead + 38, 0);
    put32(buffImgHead + 42, 0);
    put32(buffImgHead + 46, 256);
    put32(buffImgHead + 50, 0);

    /* grey palette */
    for (i = 0; i < 256; i++)
    {
        buffImgHead[54 + 4 * i] = (unsigned char)i;
        buffImgHead[55 + 4 * i] = (unsigned char)i;
        buffImgHead[56 + 4 * i] = (unsigned char)i;
        buffImgHead[57 + 4 * i] = 0;
    }
}
