/*
 * Stand-in for the Windows shell32 call that InstallerPrivacyLease imports, for running it on
 * Linux; built as shell32.dll.so beside it. The application data folders are the ones .NET itself
 * uses for them on Linux, written as UTF-16 for the Unicode StringBuilder.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

int32_t SHGetFolderPathW(void *owner, int32_t folder, void *token, uint32_t flags, uint16_t *path)
{
    const char *base = getenv(folder == 0x1a ? "XDG_CONFIG_HOME" : "XDG_DATA_HOME"), *home = getenv("HOME");
    char utf8[1024], *in = utf8, *out = (char *)path;
    size_t inLeft, outLeft = 259 * sizeof *path, result;
    iconv_t convert;
    if (folder != 0x1a && folder != 0x1c) return (int32_t)0x80004005;
    if (base && *base) inLeft = snprintf(utf8, sizeof utf8, "%s", base);
    else if (home && *home) inLeft = snprintf(utf8, sizeof utf8, folder == 0x1a ? "%s/.config" : "%s/.local/share", home);
    else return (int32_t)0x80004005;
    if (inLeft >= sizeof utf8 || (convert = iconv_open("UTF-16LE", "UTF-8")) == (iconv_t)-1) return (int32_t)0x80004005;
    result = iconv(convert, &in, &inLeft, &out, &outLeft);
    iconv_close(convert);
    if (result == (size_t)-1) return (int32_t)0x80004005;
    *(uint16_t *)out = 0;
    return 0;
}
