/* Stand-in for the Native Wifi API (wlanapi.dll) calls that PelnoViaWifi makes, mapped by the
   <dllmap> in stubs/app.config. A plain stand-in: no adapter is driven; the adapters are the wifi
   lines of the device file, "wifi <state> <description>", state being the WLAN_INTERFACE_STATE. */
#include "devices.h"
#include <stdlib.h>

typedef struct { uint8_t id[16]; uint16_t description[256]; int32_t state; } Interface; /* WLAN_INTERFACE_INFO */
typedef struct { uint32_t count, index; Interface items[]; } InterfaceList; /* WLAN_INTERFACE_INFO_LIST */

static intptr_t last;

int WlanOpenHandle(uint32_t version, void *reserved, uint32_t *negotiated, void **client)
{
    *negotiated = 2;
    *client = (void *)__atomic_add_fetch(&last, 1, __ATOMIC_SEQ_CST);
    return 0;
}

int WlanEnumInterfaces(void *client, void *reserved, InterfaceList **list)
{
    char fields[1][64], name[1024];
    uint32_t count = 0, i;
    while (device_line("wifi", count, 1, fields, name, sizeof name)) count++;
    *list = calloc(1, sizeof(InterfaceList) + count * sizeof(Interface));
    if (!*list) return 8; /* ERROR_NOT_ENOUGH_MEMORY */
    for (i = 0; i < count && device_line("wifi", i, 1, fields, name, sizeof name); i++) {
        (*list)->items[i].id[0] = (uint8_t)(i + 1);
        device_utf16(name, (*list)->items[i].description, 256);
        (*list)->items[i].state = atoi(fields[0]);
    }
    (*list)->count = i;
    return 0;
}

void WlanFreeMemory(void *memory) { free(memory); }

int WlanCloseHandle(void *client, void *reserved) { return 0; }
