/* Stand-in for kernel32.dll's LoadLibrary/GetProcAddress/FreeLibrary over dlopen/dlsym/dlclose (mapped in ZBackup.exe.config). */
#include <dlfcn.h>

void *LoadLibrary(const char *name) {
  return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name) {
  return dlsym(module, name);
}

int FreeLibrary(void *module) {
  return dlclose(module) == 0;
}
