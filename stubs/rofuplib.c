/*
 * Stand-in for the game's native updater library (rofuplib64.dll), which belongs to the game and
 * can't be had. It exports the il2_ functions that RofupLibDynamic binds, no more: the game
 * config in ../../data/startup.cfg, the ValueCode table, the master and mirrors, and an update
 * that talks to no server: it walks through the update stages with short sleeps.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#include <windows.h>
#define EXPORT __declspec(dllexport)
#define SLEEP_MS(ms) Sleep(ms)
#else
#include <unistd.h>
#define EXPORT __attribute__((visibility("default")))
#define SLEEP_MS(ms) usleep((ms) * 1000)
#endif

#define CONFIG_PATH "../../data/startup.cfg"
#define MAX_ENTRIES 512
#define MAX_TEXT 256
#define MAX_MIRRORS 16

/* ValueCode and UpdateStage in LauncherConstants.cs */
enum { VC_DOWNLOAD_SPEED, VC_UPLOAD_SPEED, VC_ESTIMATED_SIZE, VC_DOWNLOADED_SIZE, VC_UPDATE_STAGE,
       VC_PROGRESS, VC_PEER_NUMBER, VC_SEED_NUMBER, VC_ENABLE_TORRENT, VC_ENABLE_UDP,
       VC_TORRENT_PORT, VC_ALLOW_SEEDING, VC_KILL_SIGNAL, VC_NEED_RELOAD_CONFIG, VC_COUNT };
enum { STAGE_GET_LATEST_VERSION = 1, STAGE_STARTED = 2, STAGE_GET_PATCHESINFO = 5,
       STAGE_GET_PATCHES = 6, STAGE_APPLY = 7, STAGE_OK = 8, STAGE_FAILED = 9, STAGE_ABORT = 13 };

struct entry { char section[MAX_TEXT]; char key[MAX_TEXT]; char value[MAX_TEXT]; };

static struct entry config[MAX_ENTRIES];
static int config_count;
static volatile unsigned long long values[VC_COUNT];
static char master[MAX_TEXT];
static struct { char address[MAX_TEXT]; char name[MAX_TEXT]; short port; } mirrors[MAX_MIRRORS];
static int mirror_count;

static void copy_text(char *dest, const char *src)
{
    strncpy(dest, src, MAX_TEXT - 1);
    dest[MAX_TEXT - 1] = '\0';
}

static char *trim(char *s)
{
    char *end;
    while (*s == ' ' || *s == '\t')
        s++;
    end = s + strlen(s);
    while (end > s && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n'))
        *--end = '\0';
    return s;
}

static struct entry *find(const char *section, const char *key)
{
    int i;
    for (i = 0; i < config_count; i++)
        if (strcmp(config[i].section, section) == 0 && strcmp(config[i].key, key) == 0)
            return &config[i];
    return NULL;
}

static int set_option(const char *section, const char *key, const char *value)
{
    struct entry *e = find(section, key);
    if (e == NULL) {
        if (config_count == MAX_ENTRIES)
            return 0;
        e = &config[config_count++];
        copy_text(e->section, section);
        copy_text(e->key, key);
    }
    copy_text(e->value, value);
    return 1;
}

EXPORT void il2_LoadGameConfig(void)
{
    char line[3 * MAX_TEXT], section[MAX_TEXT] = "";
    FILE *f = fopen(CONFIG_PATH, "r");
    config_count = 0;
    if (f == NULL)
        return;
    while (fgets(line, sizeof(line), f) != NULL) {
        char *s = trim(line), *eq;
        if (*s == '[' && s[strlen(s) - 1] == ']') {
            s[strlen(s) - 1] = '\0';
            copy_text(section, trim(s + 1));
        } else if ((eq = strchr(s, '=')) != NULL) {
            *eq = '\0';
            set_option(section, trim(s), trim(eq + 1));
        }
    }
    fclose(f);
}

/* Sections in the order they first appear, each with all its keys. */
EXPORT void il2_SaveGameConfig(void)
{
    int i, j;
    FILE *f = fopen(CONFIG_PATH, "w");
    if (f == NULL)
        return;
    for (i = 0; i < config_count; i++) {
        for (j = 0; j < i && strcmp(config[j].section, config[i].section) != 0; j++)
            ;
        if (j < i)
            continue;
        fprintf(f, "[%s]\n", config[i].section);
        for (j = i; j < config_count; j++)
            if (strcmp(config[j].section, config[i].section) == 0)
                fprintf(f, "%s = %s\n", config[j].key, config[j].value);
    }
    fclose(f);
}

EXPORT const char *il2_GetConfigStringOption_cstr(const char *section, const char *option)
{
    struct entry *e = find(section, option);
    return e ? e->value : NULL;
}

EXPORT int il2_GetConfigInt32OptionOrDefault_cstr(const char *section, const char *option, int value)
{
    struct entry *e = find(section, option);
    return e ? atoi(e->value) : value;
}

EXPORT int il2_GetConfigInt32Option_cstr(const char *section, const char *option)
{
    return il2_GetConfigInt32OptionOrDefault_cstr(section, option, 0);
}

EXPORT int il2_GetConfigBoolOption_cstr(const char *section, const char *option)
{
    return il2_GetConfigInt32Option_cstr(section, option) != 0;
}

EXPORT int il2_SetConfigStringOption_cstr(const char *section, const char *option, const char *value)
{
    return set_option(section, option, value);
}

EXPORT int il2_SetConfigInt32Option_cstr(const char *section, const char *option, int value)
{
    char text[32];
    sprintf(text, "%d", value);
    return set_option(section, option, text);
}

EXPORT int il2_SetConfigBoolOption_cstr(const char *section, const char *option, int value)
{
    return il2_SetConfigInt32Option_cstr(section, option, value ? 1 : 0);
}

EXPORT unsigned long long il2_GetValue(int code)
{
    return (code >= 0 && code < VC_COUNT) ? values[code] : 0;
}

EXPORT int il2_SetValue(int code, unsigned long long value)
{
    if (code < 0 || code >= VC_COUNT)
        return 0;
    values[code] = value;
    return 1;
}

EXPORT void il2_ResetMirrors(void)
{
    master[0] = '\0';
    mirror_count = 0;
}

EXPORT void il2_AddMaster_cstr(const char *address)
{
    copy_text(master, address);
}

EXPORT void il2_AddMirror_cstr(const char *address, const char *name, short port)
{
    if (mirror_count == MAX_MIRRORS)
        return;
    copy_text(mirrors[mirror_count].address, address);
    copy_text(mirrors[mirror_count].name, name);
    mirrors[mirror_count++].port = port;
}

/* Enters a stage, waits a little, and tells whether the launcher asked to stop. */
static int enter_stage(int stage)
{
    values[VC_UPDATE_STAGE] = stage;
    SLEEP_MS(20);
    if (values[VC_KILL_SIGNAL]) {
        values[VC_UPDATE_STAGE] = STAGE_ABORT;
        return 0;
    }
    return 1;
}

EXPORT int il2_UpdateToLatestVersion(void)
{
    const unsigned long long estimated = 8 * 1024 * 1024;
    int step;
    if (master[0] == '\0') {
        values[VC_UPDATE_STAGE] = STAGE_FAILED;
        return 0;
    }
    values[VC_PROGRESS] = 0;
    values[VC_DOWNLOADED_SIZE] = 0;
    if (!enter_stage(STAGE_GET_LATEST_VERSION) || !enter_stage(STAGE_STARTED))
        return 0;
    values[VC_ESTIMATED_SIZE] = estimated;
    if (!enter_stage(STAGE_GET_PATCHESINFO))
        return 0;
    for (step = 1; step <= 10; step++) {
        values[VC_DOWNLOADED_SIZE] = estimated * step / 10;
        values[VC_PROGRESS] = step * 10;
        if (!enter_stage(STAGE_GET_PATCHES))
            return 0;
    }
    if (!enter_stage(STAGE_APPLY))
        return 0;
    values[VC_UPDATE_STAGE] = STAGE_OK;
    return 1;
}

EXPORT int il2_LogInit(void)
{
    return 1;
}

EXPORT int il2_LogDestroy(void)
{
    return 1;
}
