/* Stand-in for the Windows kernel32.dll entry points that RetroKelvin PRO calls, for Mono on
   Linux (mapped by the dllmap in RetroKelvinPro.exe.config; Windows keeps the real one).
   Drives are devices: \\.\PhysicalDriveN is the file PhysicalDriveN in the folder that
   RKPRO_DRIVES names, holding the drive's IDENTIFY, SMART attribute and SMART threshold
   sectors (512 bytes each, in that order), which DeviceIoControl serves for
   SMART_RCV_DRIVE_DATA. With no such folder or file, CreateFile opens nothing. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((intptr_t)-1)
#define SMART_RCV_DRIVE_DATA 0x0007C088u
#define ID_CMD 0xEC
#define SMART_CMD 0xB0
#define READ_ATTRIBUTES 0xD0
#define READ_THRESHOLDS 0xD1

static uint32_t error_mode;

uint32_t SetErrorMode(uint32_t mode)
{
    uint32_t old = error_mode;
    error_mode = mode;
    return old;
}

intptr_t CreateFileA(const char *name, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *templ)
{
    const char *dir = getenv("RKPRO_DRIVES");
    const char *prefix = "\\\\.\\PhysicalDrive";
    char path[4096];
    int fd;
    if (dir == NULL || *dir == 0 || strncmp(name, prefix, strlen(prefix)) != 0) {
        errno = ENOENT;
        return INVALID_HANDLE_VALUE;
    }
    snprintf(path, sizeof path, "%s/PhysicalDrive%s", dir, name + strlen(prefix));
    fd = open(path, O_RDONLY);
    return fd < 0 ? INVALID_HANDLE_VALUE : (intptr_t)fd;
}

/* SENDCMDINPARAMS: cBufferSize at 0, IDEREGS at 4 (features at 4, command at 10).
   SENDCMDOUTPARAMS: cBufferSize at 0, DRIVERSTATUS at 4, the sector at 16. */
int DeviceIoControl(intptr_t handle, uint32_t code, const unsigned char *in, uint32_t in_size,
                    unsigned char *out, uint32_t out_size, uint32_t *returned, void *overlapped)
{
    int sector;
    if (code != SMART_RCV_DRIVE_DATA || in == NULL || in_size < 12 || out == NULL || out_size < 16 + 512) {
        errno = EINVAL;
        return 0;
    }
    if (in[10] == ID_CMD) sector = 0;
    else if (in[10] == SMART_CMD && in[4] == READ_ATTRIBUTES) sector = 1;
    else if (in[10] == SMART_CMD && in[4] == READ_THRESHOLDS) sector = 2;
    else {
        errno = EINVAL;
        return 0;
    }
    memset(out, 0, 16);
    if (pread((int)handle, out + 16, 512, (off_t)sector * 512) != 512) {
        errno = EIO;
        return 0;
    }
    out[0] = 0x00; out[1] = 0x02; /* cBufferSize = 512 */
    if (returned != NULL) *returned = 16 + 512;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}
