/*
 * Stand-in for the Windows device-installation and shell APIs that DSA calls through P/Invoke:
 * setupapi.dll (SetupDi*), shlwapi.dll (IsOS, ordinal #437) and shell32.dll (SHGetKnownFolderPath).
 * Mono loads this library under each of those names from the assembly's folder (see Makefile).
 *
 * The devices and their drivers come from the list file named by the environment variable
 * DSA_DEVICE_LIST, one device a line, fields separated by tabs:
 *   hardware ids (separated by ';')  install state (0 = installed)  driver description
 *   provider  driver version (a.b.c.d)  driver date (yyyy-mm-dd)  INF file (relative to the list)
 * Lines starting with '#' are comments. The structs are filled in the layouts that DSACore
 * declares (Driver.cs, SoftwareDetectionController.cs) as Mono marshals them.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <libgen.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_PARAMETER 87
#define SPDRP_HARDWAREID 0x01
#define SPDRP_INSTALL_STATE 0x22
#define MAX_DEVICES 256
#define FIELD 520

typedef uint16_t wchar16;

typedef struct {
    char hardware_ids[FIELD];
    int install_state;
    char description[FIELD];
    char provider[FIELD];
    char version[64];
    char date[32];
    char inf[PATH_MAX];
} device_t;

typedef struct {
    int count;
    device_t devices[MAX_DEVICES];
} device_list_t;

#pragma pack(push, 4)
typedef struct { int32_t cbSize; uint8_t ClassGuid[16]; int32_t DevInst; void *Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
    int32_t cbSize; int32_t DriverType; void *Reserved;
    wchar16 Description[256]; wchar16 MfgName[256]; wchar16 ProviderName[256];
    FILETIME DriverDate; int64_t DriverVersion;
} SP_DRVINFO_DATA;
typedef struct {
    int32_t cbSize; FILETIME InfDate; int32_t CompatIDsOffset; int32_t CompatIDsLength; void *Reserved;
    wchar16 SectionName[256]; wchar16 InfFileName[260]; wchar16 DrvDescription[256]; wchar16 HardwareID[256];
} SP_DRVINFO_DETAIL_DATA; /* the 32-bit form, Pack = 4 */
#pragma pack(pop)
typedef struct {
    int32_t cbSize; FILETIME InfDate; int32_t CompatIDsOffset; int32_t CompatIDsLength; void *Reserved;
    wchar16 SectionName[256]; wchar16 InfFileName[260]; wchar16 DrvDescription[256]; wchar16 HardwareID[256];
} SP_DRVINFO_DETAIL_DATA_X64; /* default packing */

/* Copies an ASCII or UTF-8 string (bytes taken one by one) into a UTF-16 field. */
static void to_wide(wchar16 *dest, size_t size, const char *src)
{
    size_t i = 0;
    for (; src[i] && i < size - 1; i++)
        dest[i] = (unsigned char)src[i];
    dest[i] = 0;
}

static void copy_field(char *dest, size_t size, const char *src)
{
    snprintf(dest, size, "%s", src ? src : "");
}

static FILETIME to_filetime(const char *date)
{
    struct tm tm = {0};
    FILETIME ft = {0, 0};
    if (sscanf(date, "%d-%d-%d", &tm.tm_year, &tm.tm_mon, &tm.tm_mday) == 3) {
        tm.tm_year -= 1900;
        tm.tm_mon -= 1;
        uint64_t ticks = ((uint64_t)timegm(&tm) + 11644473600ULL) * 10000000ULL;
        ft.low = (uint32_t)ticks;
        ft.high = (uint32_t)(ticks >> 32);
    }
    return ft;
}

static int64_t to_version(const char *version)
{
    unsigned a = 0, b = 0, c = 0, d = 0;
    sscanf(version, "%u.%u.%u.%u", &a, &b, &c, &d);
    return ((int64_t)(a & 0xFFFF) << 48) | ((int64_t)(b & 0xFFFF) << 32) | ((int64_t)(c & 0xFFFF) << 16) | (d & 0xFFFF);
}

static void read_list(device_list_t *list)
{
    const char *path = getenv("DSA_DEVICE_LIST");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[4096], copy[PATH_MAX], dir[PATH_MAX];
    list->count = 0;
    if (!file)
        return;
    copy_field(copy, sizeof copy, path);
    copy_field(dir, sizeof dir, dirname(copy));
    while (list->count < MAX_DEVICES && fgets(line, sizeof line, file)) {
        char *fields[7] = {0};
        char *rest = line, *field;
        int n = 0;
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || line[0] == 0)
            continue;
        while (n < 7 && (field = strsep(&rest, "\t")) != NULL)
            fields[n++] = field;
        if (n < 7)
            continue;
        device_t *device = &list->devices[list->count++];
        copy_field(device->hardware_ids, sizeof device->hardware_ids, fields[0]);
        device->install_state = atoi(fields[1]);
        copy_field(device->description, sizeof device->description, fields[2]);
        copy_field(device->provider, sizeof device->provider, fields[3]);
        copy_field(device->version, sizeof device->version, fields[4]);
        copy_field(device->date, sizeof device->date, fields[5]);
        snprintf(device->inf, sizeof device->inf, "%s/%s", dir, fields[6]);
    }
    fclose(file);
}

static device_t *get_device(void *set, SP_DEVINFO_DATA *info)
{
    device_list_t *list = set;
    if (!list || !info || info->DevInst < 0 || info->DevInst >= list->count)
        return NULL;
    return &list->devices[info->DevInst];
}

void *SetupDiGetClassDevsW(void *guid, void *enumerator, void *parent, int flags)
{
    device_list_t *list = calloc(1, sizeof *list);
    read_list(list);
    return list;
}

void *SetupDiGetClassDevs(void *guid, void *enumerator, void *parent, int flags)
{
    return SetupDiGetClassDevsW(guid, enumerator, parent, flags);
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    free(set);
    errno = 0;
    return 1;
}

int SetupDiEnumDeviceInfo(void *set, int index, SP_DEVINFO_DATA *info)
{
    device_list_t *list = set;
    if (!list || index < 0 || index >= list->count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    memset(info->ClassGuid, 0, sizeof info->ClassGuid);
    info->DevInst = index;
    errno = 0;
    return 1;
}

/*
 * SPDRP_HARDWAREID: a multi-string. DSA reads it with Marshal.PtrToStringAuto, which on Mono for
 * Linux reads the platform's 8-bit strings, so the ids are written that way here.
 * SPDRP_INSTALL_STATE: a DWORD, 0 when the device is installed.
 */
int SetupDiGetDeviceRegistryPropertyW(void *set, SP_DEVINFO_DATA *info, int property, uint32_t *type,
                                      uint8_t *buffer, int size, uint32_t *required)
{
    device_t *device = get_device(set, info);
    if (!device) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (property == SPDRP_HARDWAREID) {
        size_t length = strlen(device->hardware_ids);
        if (required)
            *required = (uint32_t)length + 2;
        if (!buffer || size < (int)length + 2) {
            errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
            return 0;
        }
        memcpy(buffer, device->hardware_ids, length + 1);
        for (size_t i = 0; i < length; i++)
            if (buffer[i] == ';')
                buffer[i] = 0;
        buffer[length + 1] = 0;
        if (type)
            *type = 7; /* REG_MULTI_SZ */
    } else if (property == SPDRP_INSTALL_STATE) {
        if (!buffer || size < 4) {
            errno = 122;
            return 0;
        }
        memcpy(buffer, &device->install_state, 4);
        if (type)
            *type = 4; /* REG_DWORD */
        if (required)
            *required = 4;
    } else {
        errno = 13; /* ERROR_INVALID_DATA */
        return 0;
    }
    errno = 0;
    return 1;
}

int SetupDiGetDeviceRegistryProperty(void *set, SP_DEVINFO_DATA *info, int property, uint32_t *type,
                                     uint8_t *buffer, int size, uint32_t *required)
{
    return SetupDiGetDeviceRegistryPropertyW(set, info, property, type, buffer, size, required);
}

int SetupDiBuildDriverInfoList(void *set, SP_DEVINFO_DATA *info, int type)
{
    errno = get_device(set, info) ? 0 : ERROR_INVALID_PARAMETER;
    return errno == 0;
}

int SetupDiDestroyDriverInfoList(void *set, SP_DEVINFO_DATA *info, int type)
{
    errno = 0;
    return 1;
}

/* Each device of the list has one driver. */
int SetupDiEnumDriverInfoW(void *set, SP_DEVINFO_DATA *info, int type, int index, SP_DRVINFO_DATA *data)
{
    device_t *device = get_device(set, info);
    if (!device || index != 0) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->DriverType = type;
    to_wide(data->Description, 256, device->description);
    to_wide(data->MfgName, 256, device->provider);
    to_wide(data->ProviderName, 256, device->provider);
    data->DriverDate = to_filetime(device->date);
    data->DriverVersion = to_version(device->version);
    errno = 0;
    return 1;
}

int SetupDiEnumDriverInfo(void *set, SP_DEVINFO_DATA *info, int type, int index, SP_DRVINFO_DATA *data)
{
    return SetupDiEnumDriverInfoW(set, info, type, index, data);
}

/* Both forms: the cbSize that DSA sets tells the 64-bit layout (1584) from the 32-bit one (1570). */
int SetupDiGetDriverInfoDetailW(void *set, SP_DEVINFO_DATA *info, SP_DRVINFO_DATA *data, void *detail,
                                int size, int *required)
{
    device_t *device = get_device(set, info);
    char first_id[FIELD];
    if (!device || !detail) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    copy_field(first_id, sizeof first_id, device->hardware_ids);
    first_id[strcspn(first_id, ";")] = 0;
    if (((SP_DRVINFO_DETAIL_DATA *)detail)->cbSize == 1570) {
        SP_DRVINFO_DETAIL_DATA *d = detail;
        d->InfDate = to_filetime(device->date);
        to_wide(d->SectionName, 256, "Install");
        to_wide(d->InfFileName, 260, device->inf);
        to_wide(d->DrvDescription, 256, device->description);
        to_wide(d->HardwareID, 256, first_id);
    } else {
        SP_DRVINFO_DETAIL_DATA_X64 *d = detail;
        d->InfDate = to_filetime(device->date);
        to_wide(d->SectionName, 256, "Install");
        to_wide(d->InfFileName, 260, device->inf);
        to_wide(d->DrvDescription, 256, device->description);
        to_wide(d->HardwareID, 256, first_id);
    }
    if (required)
        *required = size;
    errno = 0;
    return 1;
}

int SetupDiGetDriverInfoDetail(void *set, SP_DEVINFO_DATA *info, SP_DRVINFO_DATA *data, void *detail,
                               int size, int *required)
{
    return SetupDiGetDriverInfoDetailW(set, info, data, detail, size, required);
}

/* shlwapi.dll #437: no OS_* question is true here; OS_ANYSERVER (29) is false for a workstation. */
int IsOS(int os) __asm__("\"#437\"");
int IsOS(int os)
{
    errno = 0;
    return 0;
}

/*
 * shell32.dll: the Downloads folder (FOLDERID_Downloads), $XDG_DOWNLOAD_DIR or else $HOME/Downloads,
 * as a UTF-16 string that the caller frees with Marshal.FreeCoTaskMem.
 */
int SHGetKnownFolderPath(void *id, int flags, void *token, wchar16 **path)
{
    static const uint8_t downloads[16] = {0x90, 0xE2, 0x4D, 0x37, 0x3F, 0x12, 0x65, 0x45,
                                          0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B};
    char folder[PATH_MAX];
    const char *xdg = getenv("XDG_DOWNLOAD_DIR");
    if (!path || memcmp(id, downloads, 16) != 0)
        return (int)0x80070002; /* HRESULT of ERROR_FILE_NOT_FOUND */
    if (xdg && *xdg)
        copy_field(folder, sizeof folder, xdg);
    else
        snprintf(folder, sizeof folder, "%s/Downloads", getenv("HOME") ? getenv("HOME") : "");
    *path = malloc((strlen(folder) + 1) * sizeof(wchar16));
    to_wide(*path, strlen(folder) + 1, folder);
    return 0;
}
