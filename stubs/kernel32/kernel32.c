/*
 * Stand-in for the two Windows kernel32 calls that ConfigReader uses (Mono has neither):
 * GetPrivateProfileString and GetPrivateProfileInt. Mapped from KERNEL32.DLL by IxririoLib.dll.config.
 * Reads the INI file named by the call: [section] lines, key=value lines, ';' or '#' comments;
 * section and key match without regard to case, as on Windows. The default is given when the file,
 * the section or the key is missing.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

/* Copies the value of [app] key into out (size bytes); returns 1 when found. */
static int find_value(const char *app, const char *key, const char *file, char *out, size_t size)
{
    char line[4096];
    int in_section = 0, found = 0;
    FILE *fp;
    if (app == NULL || key == NULL || file == NULL || (fp = fopen(file, "r")) == NULL) return 0;
    while (!found && fgets(line, sizeof line, fp) != NULL) {
        char *s = trim(line), *eq;
        if (*s == '[') {
            char *close = strchr(s, ']');
            if (close != NULL) *close = '\0';
            in_section = strcasecmp(trim(s + 1), app) == 0;
        } else if (in_section && *s != ';' && *s != '#' && (eq = strchr(s, '=')) != NULL) {
            *eq = '\0';
            if (strcasecmp(trim(s), key) == 0) {
                snprintf(out, size, "%s", trim(eq + 1));
                found = 1;
            }
        }
    }
    fclose(fp);
    return found;
}

unsigned int GetPrivateProfileString(const char *app, const char *key, const char *def,
                                     char *ret, unsigned int size, const char *file)
{
    if (ret == NULL || size == 0) return 0;
    if (!find_value(app, key, file, ret, size)) snprintf(ret, size, "%s", def == NULL ? "" : def);
    return (unsigned int)strlen(ret);
}

unsigned int GetPrivateProfileInt(const char *app, const char *key, int def, const char *file)
{
    char value[4096];
    if (!find_value(app, key, file, value, sizeof value)) return (unsigned int)def;
    return (unsigned int)strtol(value, NULL, 10);
}
