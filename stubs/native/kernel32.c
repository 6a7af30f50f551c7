/* Stand-in for the resource calls of kernel32.dll that Resource makes. A process here carries no
   Win32 resources, so no resource is ever found. */
#include <stddef.h>
#include <stdint.h>

static int this_module;

void *GetModuleHandleW(const uint16_t *module_name)
{
    return module_name == NULL ? &this_module : NULL;
}

void *FindResourceW(void *module, const uint16_t *name, const uint16_t *type)
{
    return NULL;
}

uint32_t SizeofResource(void *module, void *resource_info)
{
    return 0;
}

void *LoadResource(void *module, void *resource_info)
{
    return NULL;
}

void *LockResource(void *resource_data)
{
    return resource_data;
}
