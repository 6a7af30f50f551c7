/* Stand-in for the Windows Installer calls of msi.dll that LegacyUninstaller makes. No MSI product
   is installed here: no related product is found, and none can be configured. */
#include <stdint.h>

#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605

uint32_t MsiEnumRelatedProducts(const void *upgrade_code, int reserved, int index, void *product_code)
{
    return ERROR_NO_MORE_ITEMS;
}

uint32_t MsiConfigureProductEx(const uint16_t *product_code, int install_level, int install_state, const uint16_t *properties)
{
    return ERROR_UNKNOWN_PRODUCT;
}
