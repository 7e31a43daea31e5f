/* Stand-in for kernel32.dll's CreateHardLink, which Mono's own kernel32 lacks, built into
 * libkernel32.so beside Launcher.exe. It takes the two UTF-16 paths, reads a backslash as a
 * separator as Windows does, and links the second to the first; true on success. */
#include <iconv.h>
#include <unistd.h>

static void Utf8(const unsigned short *wide, char *out, size_t size)
{
    iconv_t utf16 = iconv_open("UTF-8", "UTF-16LE");
    char *in = (char *)wide, *end = out;
    size_t left = 0;
    while (wide[left]) left++;
    left *= sizeof *wide;
    size--;
    iconv(utf16, &in, &left, &end, &size);
    iconv_close(utf16);
    *end = 0;
    for (; *out; out++)
        if (*out == '\\') *out = '/';
}

int CreateHardLinkW(const unsigned short *name, const unsigned short *existing, void *security)
{
    char from[4096], to[4096];
    Utf8(name, to, sizeof to);
    Utf8(existing, from, sizeof from);
    return link(from, to) == 0;
}
