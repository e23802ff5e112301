/* Reads the device file for the native device stand-ins; see devices.h. Without the variable the
   file is devices.txt beside this library, which the build puts beside the program. */
#define _GNU_SOURCE
#include "devices.h"
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static FILE *open_file(void)
{
    const char *path = getenv("PELNOVIA_DEVICES_FILE");
    char beside[4096];
    Dl_info self;
    if ((!path || !*path) && dladdr((void *)open_file, &self) && self.dli_fname) {
        const char *slash = strrchr(self.dli_fname, '/');
        int length = slash ? (int)(slash - self.dli_fname) : 1;
        snprintf(beside, sizeof beside, "%.*s/devices.txt", length, slash ? self.dli_fname : ".");
        path = beside;
    }
    return path ? fopen(path, "r") : NULL;
}

int device_line(const char *kind, int index, int count, char fields[][64], char *name, size_t size)
{
    FILE *file = open_file();
    char line[4096];
    int found = 0;
    while (file && !found && fgets(line, sizeof line, file)) {
        char *rest = line, *space;
        int i;
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || !(space = strchr(rest, ' ')) || (size_t)(space - rest) != strlen(kind) || strncmp(rest, kind, space - rest))
            continue;
        rest = space + 1;
        for (i = 0; i < count && (space = strchr(rest, ' ')); i++, rest = space + 1)
            snprintf(fields[i], 64, "%.*s", (int)(space - rest), rest);
        if (i == count && index-- == 0) {
            snprintf(name, size, "%s", rest);
            found = 1;
        }
    }
    if (file) fclose(file);
    return found;
}

void device_utf16(const char *text, uint16_t *out, size_t size)
{
    const unsigned char *s = (const unsigned char *)text;
    size_t n = 0;
    while (*s && n + 1 < size) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (c > 0xFFFF) {
            if (n + 2 >= size) break;
            out[n++] = 0xD800 | ((c - 0x10000) >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
}
