/*
 * Stand-in for kernel32's GetShortPathName, for Mono off Windows, where there is no kernel32.
 * The console program's App.config maps kernel32.dll to this library (libkernel32.so), which the
 * build compiles beside Console.AuthorItConverter.exe. These file systems have no 8.3 short
 * names: like a Windows volume with short names turned off, the long path comes back as it is.
 * Mono passes the strings as ANSI (UTF-8) bytes.
 */
#include <errno.h>
#include <string.h>
#include <sys/stat.h>

/* Returns the length copied (without the terminating zero), the size needed when the buffer is
 * too small, or 0 when the path does not exist. */
unsigned int GetShortPathName(const char *longPath, char *shortPath, unsigned int size)
{
    struct stat info;
    size_t length;
    if (longPath == NULL || stat(longPath, &info) != 0) {
        return 0;
    }
    length = strlen(longPath);
    if (shortPath == NULL || size < length + 1) {
        return (unsigned int)(length + 1);
    }
    memcpy(shortPath, longPath, length + 1);
    return (unsigned int)length;
}
