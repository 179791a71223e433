/*
 * Stand-in for the Windows power calls of kernel32.dll and powrprof.dll, for Battery Pulse built
 * off Windows (the build compiles it into libpowerstub.so and stubs/app.config maps both DLLs onto
 * it). It answers GetSystemPowerStatus from Linux's power_supply class under $SYSFS_ROOT (default
 * /sys). Linux has no power scheme or battery saver: those come from POWER_PLAN, POWER_VIDEOIDLE,
 * POWER_STANDBYIDLE and POWER_SAVER, and an unset one makes its call fail, as Windows' would.
 */
#include <dirent.h>
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    unsigned char ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
    int BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

/* First line of class/power_supply/<supply>/<name>, without its newline; 0 when unreadable. */
static int read_text(const char *supply, const char *name, char *text, size_t size) {
    const char *root = getenv("SYSFS_ROOT");
    char path[4096];
    snprintf(path, sizeof path, "%s/class/power_supply/%s/%s", root ? root : "/sys", supply, name);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    int read = fgets(text, (int)size, file) != NULL;
    fclose(file);
    text[strcspn(text, "\n")] = 0;
    return read;
}

/* The number in that file, or -1 when it is missing. */
static long long read_number(const char *supply, const char *name) {
    char text[64];
    return read_text(supply, name, text, sizeof text) ? atoll(text) : -1;
}

/* The first supply, in name order, whose type is type; 0 when there is none. */
static int find_supply(const char *type, char *supply, size_t size) {
    const char *root = getenv("SYSFS_ROOT");
    char path[4096], text[64];
    struct dirent **entries;
    int found = 0;
    snprintf(path, sizeof path, "%s/class/power_supply", root ? root : "/sys");
    int count = scandir(path, &entries, NULL, alphasort);
    for (int i = 0; i < count; i++) {
        if (!found && entries[i]->d_name[0] != '.' && read_text(entries[i]->d_name, "type", text, sizeof text)
                && strcmp(text, type) == 0) {
            snprintf(supply, size, "%s", entries[i]->d_name);
            found = 1;
        }
        free(entries[i]);
    }
    if (count >= 0) free(entries);
    return found;
}

int GetSystemPowerStatus(SYSTEM_POWER_STATUS *status) {
    char mains[256], battery[256], state[64] = "";
    const char *saver = getenv("POWER_SAVER");
    memset(status, 0, sizeof *status);
    status->SystemStatusFlag = saver ? (unsigned char)atoi(saver) : 0;
    long long online = find_supply("Mains", mains, sizeof mains) ? read_number(mains, "online") : -1;
    status->ACLineStatus = online == 0 || online == 1 ? (unsigned char)online : 255;
    status->BatteryLifeTime = status->BatteryFullLifeTime = -1;
    if (!find_supply("Battery", battery, sizeof battery)) {
        status->BatteryFlag = 128;
        status->BatteryLifePercent = 255;
        return 1;
    }
    long long capacity = read_number(battery, "capacity");
    status->BatteryLifePercent = capacity >= 0 && capacity <= 100 ? (unsigned char)capacity : 255;
    read_text(battery, "status", state, sizeof state);
    if (strcmp(state, "Charging") == 0) status->BatteryFlag = 8;
    long long power = read_number(battery, "power_now");
    long long now = read_number(battery, "energy_now"), full = read_number(battery, "energy_full");
    if (strcmp(state, "Discharging") == 0 && power > 0) {
        if (now >= 0) status->BatteryLifeTime = (int)(now * 3600 / power);
        if (full >= 0) status->BatteryFullLifeTime = (int)(full * 3600 / power);
    }
    return 1;
}

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_DATA 13
#define ERROR_MORE_DATA 234

typedef struct {
    unsigned int Data1;
    unsigned short Data2, Data3;
    unsigned char Data4[8];
} GUID;

static const GUID VIDEOIDLE = {0x3c0bc021, 0xc8a8, 0x4e07, {0xa9, 0x73, 0x6b, 0x14, 0xcb, 0xcb, 0x2b, 0x7e}};
static const GUID STANDBYIDLE = {0x29f6c1db, 0x86da, 0x48c5, {0x9f, 0xdb, 0xf2, 0xb6, 0x7b, 0x1f, 0x44, 0xda}};

/* The one scheme there is; the caller frees it with LocalFree. */
unsigned int PowerGetActiveScheme(void *root, GUID **scheme) {
    *scheme = calloc(1, sizeof(GUID));
    return *scheme ? 0 : ERROR_NOT_ENOUGH_MEMORY;
}

void *LocalFree(void *memory) {
    free(memory);
    return NULL;
}

/* POWER_PLAN as UTF-16 with its closing zero; a null buffer asks only for the size. */
unsigned int PowerReadFriendlyName(void *root, const GUID *scheme, const GUID *subgroup, const GUID *setting,
                                   unsigned char *buffer, unsigned int *size) {
    const char *name = getenv("POWER_PLAN");
    if (!name) return ERROR_FILE_NOT_FOUND;
    char text[1024], *in = (char *)name, *out = text;
    size_t left = strlen(name), room = sizeof text - 2;
    iconv_t converter = iconv_open("UTF-16LE", "UTF-8");
    size_t converted = iconv(converter, &in, &left, &out, &room);
    iconv_close(converter);
    if (converted == (size_t)-1) return ERROR_INVALID_DATA;
    *out++ = 0;
    *out++ = 0;
    unsigned int needed = (unsigned int)(out - text), given = *size;
    *size = needed;
    if (!buffer) return 0;
    if (given < needed) return ERROR_MORE_DATA;
    memcpy(buffer, text, needed);
    return 0;
}

/* Seconds from the environment for the display and sleep timeouts, the same on AC and DC. */
static unsigned int read_timeout(const GUID *setting, unsigned int *value) {
    const char *name = memcmp(setting, &VIDEOIDLE, sizeof(GUID)) == 0 ? "POWER_VIDEOIDLE"
        : memcmp(setting, &STANDBYIDLE, sizeof(GUID)) == 0 ? "POWER_STANDBYIDLE" : NULL;
    const char *text = name ? getenv(name) : NULL;
    if (!text) return ERROR_FILE_NOT_FOUND;
    *value = (unsigned int)strtoul(text, NULL, 10);
    return 0;
}

unsigned int PowerReadACValueIndex(void *root, const GUID *scheme, const GUID *subgroup, const GUID *setting,
                                   unsigned int *value) {
    return read_timeout(setting, value);
}

unsigned int PowerReadDCValueIndex(void *root, const GUID *scheme, const GUID *subgroup, const GUID *setting,
                                   unsigned int *value) {
    return read_timeout(setting, value);
}
