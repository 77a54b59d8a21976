/*
 * Stand-in for Windows' kernel32 under Mono, for the tests only: Mono sends kernel32.dll imports to
 * its own process, so the test host preloads this library to give them the two calls Waystone makes.
 * The SMBIOS table it returns is built from this machine's /etc/machine-id.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)now.tv_sec * 1000 + (uint64_t)now.tv_nsec / 1000000;
}

/* The 8-byte header, a type-1 structure of 0x19 bytes and the type-127 end, each with no strings. */
enum { SYSTEM_LENGTH = 0x19, TABLE_LENGTH = SYSTEM_LENGTH + 2 + 4 + 2, TOTAL = 8 + TABLE_LENGTH };

static int machine_uuid(uint8_t uuid[16])
{
    FILE *file = fopen("/etc/machine-id", "r");
    int read = 0;
    if (file == NULL) return 0;
    for (unsigned value; read < 16 && fscanf(file, "%2x", &value) == 1; read++) uuid[read] = (uint8_t)value;
    fclose(file);
    return read == 16;
}

uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t table, uint8_t *buffer, uint32_t size)
{
    uint8_t data[TOTAL] = { 0, 2, 4, 0, TABLE_LENGTH, 0, 0, 0, 1, SYSTEM_LENGTH };
    (void)table;
    if (provider != 0x52534D42 || !machine_uuid(data + 8 + 8)) return 0;
    data[8 + SYSTEM_LENGTH + 2] = 127;
    data[8 + SYSTEM_LENGTH + 2 + 1] = 4;
    if (buffer == NULL || size < TOTAL) return TOTAL;
    memcpy(buffer, data, TOTAL);
    return TOTAL;
}
