/* Stand-in for kernel32.dll's CreateHardLink, which Mono's own kernel32 lacks, built into
 * libkernel32.so beside Launcher.exe. It takes the two UTF-16 paths, reads a backslash as a
 * separator as Windows does, and links the second to the first; true on success. */
#include <unistd.h>

static void Utf8(const unsigned short *wide, char *out, size_t size)
{
    size_t n = 0;
    for (; *wide && n + 4 < size; wide++) {
        unsigned c = *wide;
        if (c >= 0xD800 && c < 0xDC00 && wide[1] >= 0xDC00 && wide[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++wide - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

int CreateHardLinkW(const unsigned short *name, const unsigned short *existing, void *security)
{
    char from[4096], to[4096];
    Utf8(name, to, sizeof to);
    Utf8(existing, from, sizeof from);
    return link(from, to) == 0;
}
