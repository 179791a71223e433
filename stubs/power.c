/*
 * Stand-in for the Windows power calls of kernel32.dll, for Battery Pulse built off Windows (the
 * build compiles it into libpowerstub.so and stubs/app.config maps the DLL onto it). It answers
 * GetSystemPowerStatus from Linux's power_supply class under $SYSFS_ROOT (default /sys).
 */
#include <dirent.h>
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
    memset(status, 0, sizeof *status);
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
