/* Stand-in for Windows' kernel32.dll on Linux, built as stubs/kernel32.dll.so: only
 * GetSystemFirmwareTable, and only the raw SMBIOS provider 'RSMB'. It serves the structure table
 * from the file named by SMBIOS_TABLE, else from /sys/firmware/dmi/tables/DMI (Linux's copy of
 * the firmware's table), behind the 8-byte raw header whose bytes 4 to 7 hold its length. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

unsigned int GetSystemFirmwareTable(unsigned int provider, unsigned int id, void *buffer, unsigned int size) {
    (void)id;
    if (provider != 0x52534D42) return 0;
    const char *path = getenv("SMBIOS_TABLE");
    FILE *file = fopen(path ? path : "/sys/firmware/dmi/tables/DMI", "rb");
    if (!file) return 0;
    unsigned char *table = NULL, *grown;
    size_t length = 0, capacity = 0, got;
    do {
        if (length == capacity) {
            if (!(grown = realloc(table, capacity += 65536))) { free(table); fclose(file); return 0; }
            table = grown;
        }
        got = fread(table + length, 1, capacity - length, file);
        length += got;
    } while (got > 0);
    int failed = ferror(file);
    fclose(file);
    unsigned int needed = 8 + (unsigned int)length;
    if (!failed && buffer && size >= needed) {
        unsigned char *out = buffer;
        memset(out, 0, 8);
        for (int i = 0; i < 4; ++i) out[4 + i] = (unsigned char)(length >> (8 * i)); /* little-endian */
        memcpy(out + 8, table, length);
    }
    free(table);
    return failed ? 0 : needed;
}
