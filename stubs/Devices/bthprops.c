/* Stand-in for the classic Bluetooth device search (bthprops.cpl) that PelnoViaBluetooth makes,
   mapped by the <dllmap> in stubs/app.config. A plain stand-in: no radio is driven and no inquiry
   waits; the devices in range are the bluetooth lines of the device file,
   "bluetooth <connected 0|1> <address AA:BB:CC:DD:EE:FF> <name>", each last seen now. The last
   error (errno, which Mono reads as the Win32 error) is ERROR_NO_MORE_ITEMS when the search ends. */
#include "devices.h"
#include <errno.h>
#include <stdlib.h>
#include <time.h>

typedef struct { int16_t year, month, day_of_week, day, hour, minute, second, milliseconds; } SystemTime;
typedef struct {
    uint32_t size;
    uint64_t address;
    uint32_t device_class;
    int32_t connected, remembered, authenticated;
    SystemTime last_seen, last_used;
    uint16_t name[248];
} DeviceInfo; /* BLUETOOTH_DEVICE_INFO */
typedef struct { int next; } Find;

enum { NO_MORE_ITEMS = 259 };

/* Fills info from the index-th bluetooth line; 0 when there is none. */
static int read_device(int index, DeviceInfo *info)
{
    char fields[2][64], name[1024], *part = fields[1];
    struct timespec now;
    struct tm utc;
    int i;
    if (!device_line("bluetooth", index, 2, fields, name, sizeof name)) return 0;
    info->connected = atoi(fields[0]);
    for (info->address = 0, i = 0; i < 6; i++, part += 3) info->address = info->address << 8 | strtoul(part, NULL, 16);
    clock_gettime(CLOCK_REALTIME, &now);
    gmtime_r(&now.tv_sec, &utc);
    info->last_seen = (SystemTime){ utc.tm_year + 1900, utc.tm_mon + 1, utc.tm_wday, utc.tm_mday, utc.tm_hour, utc.tm_min, utc.tm_sec, now.tv_nsec / 1000000 };
    device_utf16(name, info->name, 248);
    return 1;
}

void *BluetoothFindFirstDevice(void *search, DeviceInfo *info)
{
    Find *find;
    if (!read_device(0, info) || !(find = malloc(sizeof(Find)))) {
        errno = NO_MORE_ITEMS;
        return NULL;
    }
    find->next = 1;
    return find;
}

int BluetoothFindNextDevice(Find *find, DeviceInfo *info)
{
    if (read_device(find->next, info)) {
        find->next++;
        return 1;
    }
    errno = NO_MORE_ITEMS;
    return 0;
}

int BluetoothFindDeviceClose(Find *find)
{
    free(find);
    return 1;
}
