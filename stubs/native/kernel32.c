/* Stand-in for Windows kernel32: module handles, no console window, and LoadLibraryW/GetProcAddress over dlopen/dlsym;
   StandInModule finds a library loaded through LoadLibraryW by file name, so the host can feed the devices it stands for. */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct { char name[256]; intptr_t handle; } loaded[64];
static int loaded_count;

intptr_t GetModuleHandleW(const uint16_t *name) { return name ? 0 : 0x400000; }
intptr_t GetModuleHandle(const uint16_t *name) { return GetModuleHandleW(name); }
intptr_t GetConsoleWindow(void) { return 0; }

intptr_t LoadLibraryW(const uint16_t *path)
{
    char narrow[4096];
    int i = 0;
    for (; path[i] && i < 4095; i++) narrow[i] = path[i] == '\\' ? '/' : (char)(path[i] < 128 ? path[i] : '_');
    narrow[i] = 0;
    intptr_t handle = (intptr_t)dlopen(narrow, RTLD_NOW | RTLD_LOCAL);
    const char *file = strrchr(narrow, '/');
    file = file ? file + 1 : narrow;
    pthread_mutex_lock(&lock);
    if (handle && loaded_count < 64 && strlen(file) < 256) { strcpy(loaded[loaded_count].name, file); loaded[loaded_count++].handle = handle; }
    pthread_mutex_unlock(&lock);
    return handle;
}
intptr_t GetProcAddress(intptr_t module, const char *name) { return module ? (intptr_t)dlsym((void *)module, name) : 0; }

/* Host side: the newest module loaded through LoadLibraryW under this file name, or 0. */
intptr_t StandInModule(const char *file)
{
    intptr_t handle = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < loaded_count; i++) if (!strcmp(loaded[i].name, file)) handle = loaded[i].handle;
    pthread_mutex_unlock(&lock);
    return handle;
}
