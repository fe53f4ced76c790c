/* Stand-in for the one call that Setup makes into Windows' kernel32.dll, for running it under Mono:
   DeleteFileW. Windows keeps a file's "downloaded from the internet" mark in its alternate data
   stream "name:Zone.Identifier"; here that stream is a file of that very name, so deleting it is
   deleting that file. Mono looks for kernel32's functions in the program itself, where
   LD_PRELOAD puts this library:  gcc -shared -fPIC -o stubs/kernel32.so stubs/kernel32.c  */
#include <stdint.h>
#include <stdio.h>

int DeleteFileW(const uint16_t *path)
{
    char name[4096];
    size_t n = 0;
    while (*path && n + 4 < sizeof name) {
        uint32_t c = *path++;
        if (c >= 0xD800 && c < 0xDC00 && *path >= 0xDC00 && *path < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*path++ - 0xDC00);
        if (c < 0x80) name[n++] = (char)c;
        else if (c < 0x800) { name[n++] = (char)(0xC0 | c >> 6); name[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            name[n++] = (char)(0xE0 | c >> 12); name[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            name[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            name[n++] = (char)(0xF0 | c >> 18); name[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            name[n++] = (char)(0x80 | (c >> 6 & 0x3F)); name[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    name[n] = 0;
    return remove(name) == 0;
}
