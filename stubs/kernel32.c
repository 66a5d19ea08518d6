/*
 * Stand-in for kernel32's GetShortPathName, for Mono off Windows, where there is no kernel32.
 * The console program's App.config maps kernel32.dll to this library (libkernel32.so), which the
 * build compiles beside Console.AuthorItConverter.exe. These file systems have no 8.3 short
 * names: like a Windows volume with short names turned off, the long path comes back as it is.
 * Mono passes the strings as 16-bit (UTF-16) chars, as GetShortPathNameW takes them; the path is
 * turned into UTF-8 (with iconv) only to look for it on disk.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#if __BYTE_ORDER__ == __ORDER_BIG_ENDIAN__
#define UTF16 "UTF-16BE"
#else
#define UTF16 "UTF-16LE"
#endif

/* Returns the length copied in chars (without the terminating zero), the size needed when the
 * buffer is too small, or 0 when the path does not exist. */
unsigned int GetShortPathName(const uint16_t *longPath, uint16_t *shortPath, unsigned int size)
{
    struct stat info;
    size_t length = 0, inLeft, outLeft;
    char *path, *in, *out;
    iconv_t toUtf8;
    int found;
    if (longPath == NULL) {
        return 0;
    }
    while (longPath[length] != 0) {
        length++;
    }
    /* A UTF-16 char takes at most 3 bytes in UTF-8 (a surrogate pair takes 4 for its two). */
    path = malloc(length * 3 + 1);
    toUtf8 = iconv_open("UTF-8", UTF16);
    in = (char *)longPath;
    inLeft = length * sizeof(uint16_t);
    out = path;
    outLeft = length * 3;
    found = path != NULL && toUtf8 != (iconv_t)-1 && iconv(toUtf8, &in, &inLeft, &out, &outLeft) != (size_t)-1;
    if (found) {
        *out = '\0';
        found = stat(path, &info) == 0;
    }
    if (toUtf8 != (iconv_t)-1) {
        iconv_close(toUtf8);
    }
    free(path);
    if (!found) {
        return 0;
    }
    if (shortPath == NULL || size < length + 1) {
        return (unsigned int)(length + 1);
    }
    memcpy(shortPath, longPath, (length + 1) * sizeof(uint16_t));
    return (unsigned int)length;
}
