/*
 * Stand-in for the Windows kernel32 calls that ReadHardwareUuid and InstallerPrivacyLease import,
 * for running them on Linux; built as kernel32.dll.so beside each of them. The firmware table is
 * read from the SMBIOS files that Linux exposes, and a named mutex is a lock file held with flock.
 * The .NET runtime reads a SetLastError import's last error from errno, so errno carries it.
 */
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>

/* Only 'RSMB' is served, in the RawSMBIOSData layout: calling method, major, minor and DMI
   revision, the table's length (little-endian), then the table. */
uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t table, uint8_t *buffer, uint32_t size)
{
    const char *dir = getenv("SMBIOS_TABLES_DIR");
    char path[4096];
    uint8_t entry[32] = { 0 }, header[8] = { 0 };
    FILE *file;
    long length;
    uint32_t needed;
    if (provider != 0x52534D42u) return 0;
    if (!dir) dir = "/sys/firmware/dmi/tables";
    snprintf(path, sizeof path, "%s/smbios_entry_point", dir);
    if (!(file = fopen(path, "rb"))) return 0;
    fread(entry, 1, sizeof entry, file);
    fclose(file);
    if (!memcmp(entry, "_SM3_", 5)) { header[1] = entry[7]; header[2] = entry[8]; header[3] = entry[9]; }
    else if (!memcmp(entry, "_SM_", 4)) { header[1] = entry[6]; header[2] = entry[7]; header[3] = entry[0x1E]; }
    else return 0;
    snprintf(path, sizeof path, "%s/DMI", dir);
    if (!(file = fopen(path, "rb"))) return 0;
    if (fseek(file, 0, SEEK_END) || (length = ftell(file)) < 0 || length > 0x7FFFFFF7L || fseek(file, 0, SEEK_SET)) { fclose(file); return 0; }
    needed = (uint32_t)length + 8;
    if (!buffer || size < needed) { fclose(file); return needed; }
    for (int i = 0; i < 4; i++) header[4 + i] = (uint8_t)(length >> (8 * i));
    memcpy(buffer, header, 8);
    if (fread(buffer + 8, 1, (size_t)length, file) != (size_t)length) needed = 0;
    fclose(file);
    return needed;
}

/* A lock file in the temp folder for each name, shared by every process of this machine. When
   another handle holds it, a handle is still returned, with 183 (ERROR_ALREADY_EXISTS). A handle
   is the descriptor plus one, so that descriptor 0 is not NULL. */
void *CreateMutexW(void *attributes, int initialOwner, const uint16_t *name)
{
    const char *dir = getenv("TMPDIR");
    char path[4096];
    int used, fd;
    if (!dir || !*dir) dir = "/tmp";
    used = snprintf(path, sizeof path, "%s/mutex-", dir);
    for (; *name; name++) {
        if (used > (int)sizeof path - 16) return NULL;
        used += sprintf(path + used, *name < 128 && isalnum(*name) ? "%c" : "_%04x", *name);
    }
    strcpy(path + used, ".lock");
    if ((fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0666)) < 0) return NULL;
    if (flock(fd, LOCK_EX | LOCK_NB) == 0) errno = 0;
    else if (errno == EWOULDBLOCK) errno = 183;
    else { close(fd); return NULL; }
    return (void *)(intptr_t)(fd + 1);
}

int CloseHandle(void *handle)
{
    return close((int)(intptr_t)handle - 1) == 0;
}

void SetLastError(uint32_t code)
{
    errno = (int)code;
}

uint32_t GetCurrentProcessId(void)
{
    return (uint32_t)getpid();
}
