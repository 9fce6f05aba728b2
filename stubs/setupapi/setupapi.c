/*
 * Stand-in for the Windows device-setup API (setupapi.dll), built with gcc as libsetupapi.so
 * beside the assemblies, where Mono finds it for "setupapi.dll". It holds the ANSI functions
 * ComPortHelper imports, and lists this machine's serial ports (/dev/ttyS<n>) as devices of the
 * "Ports" class, friendly name "Communications Port (COM<n+1>)", description "Communications Port".
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int BOOL;
typedef unsigned int DWORD;

typedef struct {
    DWORD Data1;
    unsigned short Data2, Data3;
    unsigned char Data4[8];
} GUID;

/* SP_DEVINFO_DATA; its size, which cbSize must hold, is 28 in a 32-bit process and 32 in a 64-bit one. */
typedef struct {
    DWORD cbSize;
    GUID ClassGuid;
    DWORD DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

#define DIGCF_PRESENT 0x2
#define SPDRP_DEVICEDESC 0
#define SPDRP_FRIENDLYNAME 12
#define MAX_SETS 64
#define MAX_PORTS 256
#define INVALID_HANDLE_VALUE ((void *)(long)-1)

static const GUID GUID_DEVCLASS_PORTS = { 0x4D36E978, 0xE325, 0x11CE, { 0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18 } };
static const char *DeviceDescription = "Communications Port";

/* A device information set: the ttyS numbers present when it was built, in ascending order. */
typedef struct {
    int used;
    int count;
    int ports[MAX_PORTS];
} DeviceSet;

/* Handles are 1-based indices into this table, so they fit any pointer width. */
static DeviceSet sets[MAX_SETS];

static int compare_ints(const void *a, const void *b)
{
    return *(const int *)a - *(const int *)b;
}

static DeviceSet *set_for(void *handle)
{
    long index = (long)handle;
    if (index < 1 || index > MAX_SETS || !sets[index - 1].used)
        return NULL;
    return &sets[index - 1];
}

/* Fills the set with the serial ports present: each /dev/ttyS<n> device node. */
static void list_serial_ports(DeviceSet *set)
{
    DIR *dev = opendir("/dev");
    struct dirent *entry;
    set->count = 0;
    if (dev == NULL)
        return;
    while ((entry = readdir(dev)) != NULL && set->count < MAX_PORTS) {
        char *end;
        long n;
        if (strncmp(entry->d_name, "ttyS", 4) != 0 || entry->d_name[4] == '\0')
            continue;
        n = strtol(entry->d_name + 4, &end, 10);
        if (*end == '\0' && n >= 0 && n < 999)
            set->ports[set->count++] = (int)n;
    }
    closedir(dev);
    qsort(set->ports, set->count, sizeof(int), compare_ints);
}

/* The class GUIDs of a class name: "Ports" (any case) has one; other names have none. */
BOOL SetupDiClassGuidsFromNameA(const char *className, GUID *guids, DWORD guidsSize, DWORD *requiredSize)
{
    DWORD found = (className != NULL && strcasecmp(className, "Ports") == 0) ? 1 : 0;
    if (requiredSize != NULL)
        *requiredSize = found;
    if (guidsSize < found) {
        errno = 122;                                    /* ERROR_INSUFFICIENT_BUFFER */
        return 0;
    }
    if (found)
        guids[0] = GUID_DEVCLASS_PORTS;
    return 1;
}

/* A device information set of the devices of a class; only the Ports class has devices. */
void *SetupDiGetClassDevsA(const GUID *classGuid, const char *enumerator, void *hwndParent, DWORD flags)
{
    int i;
    (void)enumerator;
    (void)hwndParent;
    (void)flags;                                        /* every port listed is present */
    for (i = 0; i < MAX_SETS; i++) {
        if (__sync_bool_compare_and_swap(&sets[i].used, 0, 1)) {
            if (classGuid != NULL && memcmp(classGuid, &GUID_DEVCLASS_PORTS, sizeof(GUID)) == 0)
                list_serial_ports(&sets[i]);
            else
                sets[i].count = 0;
            return (void *)(long)(i + 1);
        }
    }
    errno = 8;                                          /* ERROR_NOT_ENOUGH_MEMORY */
    return INVALID_HANDLE_VALUE;
}

/* The device at an index of the set; FALSE past the last one. */
BOOL SetupDiEnumDeviceInfo(void *deviceInfoSet, DWORD memberIndex, SP_DEVINFO_DATA *deviceInfoData)
{
    DeviceSet *set = set_for(deviceInfoSet);
    if (set == NULL || deviceInfoData == NULL) {
        errno = 6;                                      /* ERROR_INVALID_HANDLE */
        return 0;
    }
    if (deviceInfoData->cbSize != sizeof(SP_DEVINFO_DATA)) {
        errno = 1784;                                   /* ERROR_INVALID_USER_BUFFER */
        return 0;
    }
    if (memberIndex >= (DWORD)set->count) {
        errno = 259;                                    /* ERROR_NO_MORE_ITEMS */
        return 0;
    }
    deviceInfoData->ClassGuid = GUID_DEVCLASS_PORTS;
    deviceInfoData->DevInst = memberIndex;
    return 1;
}

/* A text property of a device: its friendly name or its description. The data type is not
   reported (the caller passes no place for it). */
BOOL SetupDiGetDeviceRegistryPropertyA(void *deviceInfoSet, SP_DEVINFO_DATA *deviceInfoData, DWORD property,
                                       void *propertyRegDataType, char *propertyBuffer, DWORD propertyBufferSize,
                                       DWORD *requiredSize)
{
    DeviceSet *set = set_for(deviceInfoSet);
    char text[64];
    DWORD length;
    (void)propertyRegDataType;
    if (set == NULL || deviceInfoData == NULL || deviceInfoData->DevInst >= (DWORD)set->count) {
        errno = 6;                                      /* ERROR_INVALID_HANDLE */
        return 0;
    }
    if (property == SPDRP_FRIENDLYNAME)
        snprintf(text, sizeof text, "%s (COM%d)", DeviceDescription, set->ports[deviceInfoData->DevInst] + 1);
    else if (property == SPDRP_DEVICEDESC)
        snprintf(text, sizeof text, "%s", DeviceDescription);
    else {
        errno = 13;                                     /* ERROR_INVALID_DATA */
        return 0;
    }
    length = (DWORD)strlen(text) + 1;
    if (requiredSize != NULL)
        *requiredSize = length;
    if (propertyBuffer == NULL || propertyBufferSize < length) {
        errno = 122;                                    /* ERROR_INSUFFICIENT_BUFFER */
        return 0;
    }
    memcpy(propertyBuffer, text, length);
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
    DeviceSet *set = set_for(deviceInfoSet);
    if (set == NULL) {
        errno = 6;                                      /* ERROR_INVALID_HANDLE */
        return 0;
    }
    set->used = 0;
    return 1;
}
