/*
 * Stand-in for the Windows DLLs that the setup calls through DllImport: advapi32.dll (RegOpenKeyEx,
 * RegQueryValueEx, RegCloseKey) and msi.dll (MsiQueryProductState). It reads the registry that
 * Mono's Microsoft.Win32.Registry keeps: a folder a key under $MONO_REGISTRY_PATH (default
 * /etc/mono/registry), key folders lower-cased, the values of a key in its values.xml.
 * stubs/build compiles it into stubs/lib/libadvapi32.so, with libAdvapi32.so and libmsi.so as links.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define REG_SZ 1
#define HKEY_LOCAL_MACHINE 0x80000002u
#define INSTALLSTATE_UNKNOWN (-1)
#define INSTALLSTATE_DEFAULT 5
#define MAX_KEYS 256

static char *open_keys[MAX_KEYS];

/* The folder of LocalMachine\subkey in the store, or NULL when that key does not exist. */
static char *key_folder(const char *subkey)
{
    const char *store = getenv("MONO_REGISTRY_PATH");
    if (store == NULL || *store == '\0') store = "/etc/mono/registry";

    size_t n = strlen(store) + strlen("/LocalMachine/") + strlen(subkey) + 1;
    char *path = malloc(n);
    int len = snprintf(path, n, "%s/LocalMachine/", store);
    for (const char *p = subkey; *p; p++)
        path[len++] = (*p == '\\') ? '/' : (char)tolower((unsigned char)*p);
    path[len] = '\0';

    struct stat st;
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
    {
        free(path);
        return NULL;
    }
    return path;
}

/* Turns the XML entities that Mono writes back into their characters, in place. */
static void xml_unescape(char *s)
{
    static const char *names[] = { "&amp;", "&lt;", "&gt;", "&quot;", "&apos;" };
    static const char chars[] = { '&', '<', '>', '"', '\'' };
    char *out = s;
    while (*s)
    {
        int i;
        for (i = 0; i < 5; i++)
            if (strncmp(s, names[i], strlen(names[i])) == 0) break;
        if (i < 5)
        {
            *out++ = chars[i];
            s += strlen(names[i]);
        }
        else
            *out++ = *s++;
    }
    *out = '\0';
}

/* The string value 'name' of the key in 'folder', newly allocated, or NULL when it is absent. */
static char *read_value(const char *folder, const char *name)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/values.xml", folder);
    FILE *f = fopen(path, "r");
    if (f == NULL) return NULL;

    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *xml = malloc(size + 1);
    xml[fread(xml, 1, size, f)] = '\0';
    fclose(f);

    char *result = NULL;
    for (char *p = strstr(xml, "<value name=\""); p != NULL && result == NULL; p = strstr(p, "<value name=\""))
    {
        p += strlen("<value name=\"");
        char *end_name = strchr(p, '"');
        char *start = strchr(p, '>');
        char *end = strstr(p, "</value>");
        if (end_name == NULL || start == NULL || end == NULL) break;
        *end_name = '\0';
        xml_unescape(p);
        char *type = strstr(end_name + 1, "type=\"string\"");
        if (strcasecmp(p, name) == 0 && type != NULL && type < start)
        {
            *end = '\0';
            xml_unescape(start + 1);
            result = strdup(start + 1);
        }
        p = end + 1;
    }
    free(xml);
    return result;
}

/* Mono keeps one view of the registry, so the WOW64 flags in sam change nothing. */
uint32_t RegOpenKeyEx(uintptr_t hive, const char *subkey, uint32_t options, int32_t sam, int32_t *result)
{
    (void)options;
    (void)sam;
    *result = 0;
    if ((uint32_t)hive != HKEY_LOCAL_MACHINE) return ERROR_FILE_NOT_FOUND;

    char *folder = key_folder(subkey);
    if (folder == NULL) return ERROR_FILE_NOT_FOUND;

    for (int i = 0; i < MAX_KEYS; i++)
    {
        if (open_keys[i] == NULL)
        {
            open_keys[i] = folder;
            *result = i + 1;
            return ERROR_SUCCESS;
        }
    }
    free(folder);
    return ERROR_FILE_NOT_FOUND;
}

int32_t RegQueryValueEx(int32_t key, const char *name, int32_t reserved, uint32_t *type, char *data, uint32_t *size)
{
    (void)reserved;
    if (key < 1 || key > MAX_KEYS || open_keys[key - 1] == NULL) return ERROR_FILE_NOT_FOUND;

    char *value = read_value(open_keys[key - 1], name);
    if (value == NULL) return ERROR_FILE_NOT_FOUND;

    uint32_t needed = (uint32_t)strlen(value) + 1;
    int32_t status = ERROR_SUCCESS;
    if (needed > *size)
        status = ERROR_MORE_DATA;
    else
        memcpy(data, value, needed);
    *type = REG_SZ;
    *size = needed;
    free(value);
    return status;
}

uint32_t RegCloseKey(int32_t key)
{
    if (key < 1 || key > MAX_KEYS || open_keys[key - 1] == NULL) return ERROR_FILE_NOT_FOUND;
    free(open_keys[key - 1]);
    open_keys[key - 1] = NULL;
    return ERROR_SUCCESS;
}

int32_t MsiQueryProductState(const char *product)
{
    char subkey[512];
    snprintf(subkey, sizeof subkey, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%s", product);
    char *folder = key_folder(subkey);
    if (folder == NULL) return INSTALLSTATE_UNKNOWN;
    free(folder);
    return INSTALLSTATE_DEFAULT;
}
