/* The device file that the native device stand-ins share: stubs/devices.txt copied beside the
   program, or the file named by PELNOVIA_DEVICES_FILE. */
#include <stddef.h>
#include <stdint.h>

/* The index-th line of kind, read again at each call: its first count fields (each under 64 bytes)
   and the rest of the line as its name. Returns 0 when there is no such line. */
int device_line(const char *kind, int index, int count, char fields[][64], char *name, size_t size);
/* The UTF-8 text as UTF-16 in at most size units, the last of them 0. */
void device_utf16(const char *text, uint16_t *out, size_t size);
