/*
 * Stand-in for the three kernel32 calls that RofupLibDynamic makes, over dlopen, dlsym and
 * dlclose. A name without a slash is opened from the current directory, as Windows finds a DLL
 * in the current folder. Under Mono a kernel32 import resolves inside the process, so this is
 * preloaded for the test command only (LD_PRELOAD).
 */
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
    char path[4096];
    if (strchr(name, '/') == NULL) {
        snprintf(path, sizeof(path), "./%s", name);
        name = path;
    }
    return dlopen(name, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
