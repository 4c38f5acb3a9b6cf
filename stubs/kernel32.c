/*
 * Stand-in for Windows' kernel32.dll: only LoadLibrary, which CalveVia.Interop declares, served by
 * dlopen. stubs/stubs.targets builds it with gcc beside the tests and the example.
 */
#include <dlfcn.h>

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW | RTLD_GLOBAL);
}
