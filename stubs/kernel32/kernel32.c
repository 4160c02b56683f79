/*
 * Stand-in for the KERNEL32.DLL private-profile (INI file) functions that IniReader calls
 * through INIReader.NativeMethods: GetPrivateProfileStringA and WritePrivateProfileStringA.
 * Built by kernel32.csproj with the machine's C compiler into libkernel32.so, which Mono loads for
 * KERNEL32.DLL through the dllmap in INIReader.dll.config.
 * As on Windows: section and key names match without regard to case, a missing file or section is
 * created on write, other lines are kept, quotation marks around a value read are dropped, and
 * '\' in a file name is a path separator.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { char **line; int count; } ini_t;

static char *file_path(const char *name)
{
    char *path = strdup(name), *p;
    for (p = path; *p; p++)
        if (*p == '\\') *p = '/';
    return path;
}

static void insert_line(ini_t *ini, int at, char *text)
{
    ini->line = realloc(ini->line, (ini->count + 1) * sizeof(char *));
    memmove(ini->line + at + 1, ini->line + at, (ini->count - at) * sizeof(char *));
    ini->line[at] = text;
    ini->count++;
}

static void erase_lines(ini_t *ini, int from, int to)
{
    int i;
    for (i = from; i < to; i++) free(ini->line[i]);
    memmove(ini->line + from, ini->line + to, (ini->count - to) * sizeof(char *));
    ini->count -= to - from;
}

static void load(const char *name, ini_t *ini)
{
    char *path = file_path(name), *text = NULL;
    size_t capacity = 0;
    ssize_t n;
    FILE *f = fopen(path, "rb");
    free(path);
    ini->line = NULL;
    ini->count = 0;
    if (!f) return;
    while ((n = getline(&text, &capacity, f)) >= 0) {
        while (n > 0 && (text[n - 1] == '\n' || text[n - 1] == '\r')) text[--n] = 0;
        insert_line(ini, ini->count, strdup(text));
    }
    free(text);
    fclose(f);
}

static int save_and_release(const char *name, ini_t *ini)
{
    char *path = file_path(name);
    FILE *f = fopen(path, "wb");
    int i, ok = f != NULL;
    free(path);
    for (i = 0; i < ini->count; i++) {
        if (f) fprintf(f, "%s\r\n", ini->line[i]);
        free(ini->line[i]);
    }
    free(ini->line);
    return ok && fclose(f) == 0;
}

static void release(ini_t *ini)
{
    erase_lines(ini, 0, ini->count);
    free(ini->line);
}

/* trims the text s of length *len, giving its start */
static const char *trim(const char *s, size_t *len)
{
    while (*len && isspace((unsigned char)*s)) { s++; (*len)--; }
    while (*len && isspace((unsigned char)s[*len - 1])) (*len)--;
    return s;
}

static int same_name(const char *s, size_t len, const char *name)
{
    s = trim(s, &len);
    return strlen(name) == len && strncasecmp(s, name, len) == 0;
}

/* the name of a "[section]" line, or NULL for other lines */
static const char *section_name(const char *line, size_t *len)
{
    const char *end;
    while (isspace((unsigned char)*line)) line++;
    if (*line != '[') return NULL;
    end = strchr(line, ']');
    *len = end ? (size_t)(end - line - 1) : strlen(line) - 1;
    return trim(line + 1, len);
}

static int find_section(const ini_t *ini, const char *app)
{
    size_t len;
    const char *name;
    int i;
    for (i = 0; i < ini->count; i++)
        if ((name = section_name(ini->line[i], &len)) && same_name(name, len, app)) return i;
    return -1;
}

static int section_end(const ini_t *ini, int section)
{
    size_t len;
    int i = section + 1;
    while (i < ini->count && !section_name(ini->line[i], &len)) i++;
    return i;
}

static int find_key(const ini_t *ini, int section, const char *key)
{
    int i, end = section_end(ini, section);
    for (i = section + 1; i < end; i++) {
        const char *eq = strchr(ini->line[i], '=');
        if (eq && same_name(ini->line[i], eq - ini->line[i], key)) return i;
    }
    return -1;
}

/* the value of a key, or NULL when the section or key is missing */
static const char *find_value(const ini_t *ini, const char *app, const char *key, size_t *len)
{
    int section = find_section(ini, app), line = section < 0 ? -1 : find_key(ini, section, key);
    const char *value;
    if (line < 0) return NULL;
    value = strchr(ini->line[line], '=') + 1;
    *len = strlen(value);
    value = trim(value, len);
    /* as on Windows, quotation marks around the value are dropped */
    if (*len >= 2 && (*value == '"' || *value == '\'') && value[*len - 1] == *value) {
        value++;
        *len -= 2;
    }
    return value;
}

static int add_section(ini_t *ini, const char *app)
{
    char *header = malloc(strlen(app) + 3);
    sprintf(header, "[%s]", app);
    insert_line(ini, ini->count, header);
    return ini->count - 1;
}

static char *key_line(const char *key, size_t len, const char *value)
{
    char *text = malloc(len + strlen(value) + 2);
    sprintf(text, "%.*s=%s", (int)len, key, value);
    return text;
}

int GetPrivateProfileStringA(const char *app, const char *key, const char *def, char *buffer, int size, const char *file)
{
    ini_t ini;
    size_t len;
    const char *value;
    if (size <= 0) return 0;
    load(file, &ini);
    value = find_value(&ini, app, key, &len);
    if (!value) {
        /* as on Windows, the default's trailing blanks are dropped */
        value = def ? def : "";
        len = strlen(value);
        while (len && value[len - 1] == ' ') len--;
    }
    if (len > (size_t)size - 1) len = size - 1;
    memcpy(buffer, value, len);
    buffer[len] = 0;
    release(&ini);
    return (int)len;
}

int WritePrivateProfileStringA(const char *app, const char *key, const char *value, const char *file)
{
    ini_t ini;
    int section, line;
    if (!app) return !key && !value;
    load(file, &ini);
    section = find_section(&ini, app);
    if (!key) {
        if (section >= 0) erase_lines(&ini, section, section_end(&ini, section));
    } else if (!value) {
        if (section >= 0 && (line = find_key(&ini, section, key)) >= 0) erase_lines(&ini, line, line + 1);
    } else if (section < 0) {
        insert_line(&ini, add_section(&ini, app) + 1, key_line(key, strlen(key), value));
    } else if ((line = find_key(&ini, section, key)) >= 0) {
        /* as on Windows, the key keeps the name written in the file */
        char *old = ini.line[line];
        size_t len = strchr(old, '=') - old;
        const char *name = trim(old, &len);
        ini.line[line] = key_line(name, len, value);
        free(old);
    } else {
        /* after the section's last non-empty line */
        line = section_end(&ini, section);
        while (line > section + 1 && ini.line[line - 1][0] == 0) line--;
        insert_line(&ini, line, key_line(key, strlen(key), value));
    }
    return save_and_release(file, &ini);
}
