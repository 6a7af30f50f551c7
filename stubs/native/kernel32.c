/* Stand-in for the resource calls of kernel32.dll that Resource makes. The main module is the
   executable Mono was started with (the first argument of /proc/self/cmdline that ends in .exe),
   mapped from its file; its Win32 resources are read from the PE resource directory. A module
   with no such resource gives NULL, as on Windows. */
#include <fcntl.h>
#include <stddef.h>
#include <stdint.h>
#include <string.h>
#include <strings.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct {
    const uint8_t *image;
    size_t size;
} module_t;

static module_t main_module;

static uint16_t u16(const module_t *m, size_t offset)
{
    return offset + 2 <= m->size ? (uint16_t)(m->image[offset] | m->image[offset + 1] << 8) : 0;
}

static uint32_t u32(const module_t *m, size_t offset)
{
    return offset + 4 <= m->size ? (uint32_t)u16(m, offset) | (uint32_t)u16(m, offset + 2) << 16 : 0;
}

static void map_main_module(void)
{
    char cmdline[4096];
    int fd = open("/proc/self/cmdline", O_RDONLY);
    ssize_t length = fd < 0 ? -1 : read(fd, cmdline, sizeof cmdline - 1);
    if (fd >= 0)
        close(fd);
    if (length <= 0)
        return;
    cmdline[length] = '\0';
    for (char *arg = cmdline; arg < cmdline + length; arg += strlen(arg) + 1) {
        size_t n = strlen(arg);
        if (n < 4 || strcasecmp(arg + n - 4, ".exe") != 0)
            continue;
        struct stat st;
        fd = open(arg, O_RDONLY);
        if (fd < 0)
            return;
        if (fstat(fd, &st) == 0 && st.st_size > 0) {
            void *image = mmap(NULL, (size_t)st.st_size, PROT_READ, MAP_PRIVATE, fd, 0);
            if (image != MAP_FAILED) {
                main_module.image = image;
                main_module.size = (size_t)st.st_size;
            }
        }
        close(fd);
        return;
    }
}

void *GetModuleHandleW(const uint16_t *module_name)
{
    if (module_name != NULL)
        return NULL;
    if (main_module.image == NULL)
        map_main_module();
    return &main_module;
}

/* The file offset of a relative virtual address, from the section table; 0 when none holds it. */
static size_t rva_to_offset(const module_t *m, uint32_t rva)
{
    size_t pe = u32(m, 0x3c);
    size_t sections = pe + 24 + u16(m, pe + 20);
    for (int i = 0; i < u16(m, pe + 6); i++) {
        size_t section = sections + 40 * (size_t)i;
        uint32_t address = u32(m, section + 12), size = u32(m, section + 16);
        if (rva >= address && rva < address + size)
            return u32(m, section + 20) + (rva - address);
    }
    return 0;
}

static uint16_t upper(uint16_t c)
{
    return c >= 'a' && c <= 'z' ? (uint16_t)(c - 'a' + 'A') : c;
}

/* A name "#N" is the numeric id N; other names match case-insensitively, as on Windows. */
static int entry_matches(const module_t *m, size_t root, uint32_t entry_name, const uint16_t *name)
{
    if (name[0] == '#') {
        uint32_t id = 0;
        for (const uint16_t *c = name + 1; *c >= '0' && *c <= '9'; c++)
            id = id * 10 + (*c - '0');
        return (entry_name & 0x80000000u) == 0 && entry_name == id;
    }
    if ((entry_name & 0x80000000u) == 0)
        return 0;
    size_t string = root + (entry_name & 0x7fffffffu);
    uint16_t length = u16(m, string);
    for (uint16_t i = 0; i < length; i++) {
        uint16_t a = u16(m, string + 2 + 2 * (size_t)i), b = name[i];
        if (b == 0 || upper(a) != upper(b))
            return 0;
    }
    return name[length] == 0;
}

/* The entry of a directory that matches name (or the first entry when name is NULL), as the
   offset of what it points at from the resource root; 0 when none matches. */
static uint32_t find_entry(const module_t *m, size_t root, size_t directory, const uint16_t *name)
{
    int count = u16(m, directory + 12) + u16(m, directory + 14);
    for (int i = 0; i < count; i++) {
        size_t entry = directory + 16 + 8 * (size_t)i;
        if (name == NULL || entry_matches(m, root, u32(m, entry), name))
            return u32(m, entry + 4);
    }
    return 0;
}

/* Returns the resource's data entry (type, then name, then its first language). */
void *FindResourceW(void *module, const uint16_t *name, const uint16_t *type)
{
    const module_t *m = module;
    if (m != &main_module || m->image == NULL || u16(m, 0) != 0x5a4d)
        return NULL;
    size_t pe = u32(m, 0x3c);
    size_t optional = pe + 24;
    size_t directories = optional + (u16(m, optional) == 0x20b ? 112 : 96);
    uint32_t resource_rva = u32(m, directories + 2 * 8);
    size_t root = resource_rva == 0 ? 0 : rva_to_offset(m, resource_rva);
    if (root == 0)
        return NULL;

    uint32_t names = find_entry(m, root, root, type);
    if ((names & 0x80000000u) == 0)
        return NULL;
    uint32_t languages = find_entry(m, root, root + (names & 0x7fffffffu), name);
    if ((languages & 0x80000000u) == 0)
        return NULL;
    uint32_t data = find_entry(m, root, root + (languages & 0x7fffffffu), NULL);
    if (data == 0 || (data & 0x80000000u) != 0 || root + data + 16 > m->size)
        return NULL;
    return (void *)(m->image + root + data);
}

/* A data entry holds the data's address (an RVA) and its size. */
uint32_t SizeofResource(void *module, void *resource_info)
{
    const module_t *m = module;
    return u32(m, (size_t)((const uint8_t *)resource_info - m->image) + 4);
}

void *LoadResource(void *module, void *resource_info)
{
    const module_t *m = module;
    size_t offset = rva_to_offset(m, u32(m, (size_t)((const uint8_t *)resource_info - m->image)));
    return offset == 0 ? NULL : (void *)(m->image + offset);
}

void *LockResource(void *resource_data)
{
    return resource_data;
}
