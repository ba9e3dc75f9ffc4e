/* Stand-in for Windows kernel32: module handles, no console window, and LoadLibraryW/GetProcAddress over dlopen/dlsym. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

intptr_t GetModuleHandleW(const uint16_t *name) { return name ? 0 : 0x400000; }
intptr_t GetModuleHandle(const uint16_t *name) { return GetModuleHandleW(name); }
intptr_t GetConsoleWindow(void) { return 0; }

intptr_t LoadLibraryW(const uint16_t *path)
{
    char narrow[4096];
    int i = 0;
    for (; path[i] && i < 4095; i++) narrow[i] = path[i] == '\\' ? '/' : (char)(path[i] < 128 ? path[i] : '_');
    narrow[i] = 0;
    return (intptr_t)dlopen(narrow, RTLD_NOW | RTLD_LOCAL);
}
intptr_t GetProcAddress(intptr_t module, const char *name) { return module ? (intptr_t)dlsym((void *)module, name) : 0; }
