/* Stand-in for the Windows Installer calls of msi.dll that LegacyUninstaller makes. The installed
   MSI products are the lines of the text file that $MSI_PRODUCTS names, one product a line:
   "<upgrade code> <product code>". A missing file means no product is installed. Removing a
   product (INSTALLSTATE_ABSENT) removes its line. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_SUCCESS 0
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INSTALL_FAILURE 1603
#define ERROR_UNKNOWN_PRODUCT 1605
#define INSTALLSTATE_ABSENT 2
#define GUID_LENGTH 38

/* Reads the products file into lines of two codes; returns the number of products. */
static int read_products(char upgrade[][GUID_LENGTH + 1], char product[][GUID_LENGTH + 1], int max)
{
    const char *path = getenv("MSI_PRODUCTS");
    FILE *file = path == NULL ? NULL : fopen(path, "r");
    if (file == NULL)
        return 0;
    int count = 0;
    char line[256];
    while (count < max && fgets(line, sizeof line, file) != NULL) {
        if (sscanf(line, "%38s %38s", upgrade[count], product[count]) == 2)
            count++;
    }
    fclose(file);
    return count;
}

/* CharSet.Auto: the upgrade code and the product code buffer are UTF-8 under Mono. */
uint32_t MsiEnumRelatedProducts(const char *upgrade_code, int reserved, int index, char *product_code)
{
    char upgrade[256][GUID_LENGTH + 1], product[256][GUID_LENGTH + 1];
    int count = read_products(upgrade, product, 256);
    for (int i = 0; i < count; i++) {
        if (strcasecmp(upgrade[i], upgrade_code) == 0 && index-- == 0) {
            strcpy(product_code, product[i]);
            return ERROR_SUCCESS;
        }
    }
    return ERROR_NO_MORE_ITEMS;
}

/* CharSet.Unicode: the product code is UTF-16; a GUID is plain ASCII. */
uint32_t MsiConfigureProductEx(const uint16_t *product_code, int install_level, int install_state, const uint16_t *properties)
{
    char code[GUID_LENGTH + 1];
    int n = 0;
    while (n < GUID_LENGTH && product_code[n] != 0)
        code[n] = (char)product_code[n], n++;
    code[n] = '\0';

    char upgrade[256][GUID_LENGTH + 1], product[256][GUID_LENGTH + 1];
    int count = read_products(upgrade, product, 256), found = -1;
    for (int i = 0; i < count && found < 0; i++) {
        if (strcasecmp(product[i], code) == 0)
            found = i;
    }
    if (found < 0)
        return ERROR_UNKNOWN_PRODUCT;
    if (install_state != INSTALLSTATE_ABSENT)
        return ERROR_SUCCESS;

    FILE *file = fopen(getenv("MSI_PRODUCTS"), "w");
    if (file == NULL)
        return ERROR_INSTALL_FAILURE;
    for (int i = 0; i < count; i++) {
        if (i != found)
            fprintf(file, "%s %s\n", upgrade[i], product[i]);
    }
    fclose(file);
    return ERROR_SUCCESS;
}
