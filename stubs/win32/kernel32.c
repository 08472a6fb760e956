/* Stand-in for kernel32's profile functions, which Mono doesn't have: GetPrivateProfileString and
   WritePrivateProfileString on an INI file of [section] headers and key=value lines. Backslashes
   in the file's path are path separators. Built into libkernel32.so by win32.targets. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *unix_path(const char *path)
{
    char *copy = strdup(path), *c;
    for (c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

/* Reads the whole file, or "" where it is missing. */
static char *read_all(const char *path)
{
    char *name = unix_path(path), *text;
    FILE *file = fopen(name, "rb");
    long size = 0;
    free(name);
    if (file) {
        fseek(file, 0, SEEK_END);
        size = ftell(file);
        rewind(file);
    }
    text = calloc(size + 1, 1);
    if (file) {
        size = fread(text, 1, size, file);
        fclose(file);
    }
    return text;
}

static int is_key(const char *line, size_t length, const char *key)
{
    size_t key_length = strlen(key);
    return length > key_length && line[key_length] == '=' && strncasecmp(line, key, key_length) == 0;
}

static int is_section(const char *line, size_t length, const char *section)
{
    return length == strlen(section) + 2 && strncasecmp(line + 1, section, strlen(section)) == 0 && line[length - 1] == ']';
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *path)
{
    char *text = read_all(path), *line = text;
    const char *value = def ? def : "";
    size_t value_length = strlen(value);
    int in_section = 0, length;
    while (*line) {
        size_t line_length = strcspn(line, "\r\n");
        if (line[0] == '[')
            in_section = is_section(line, line_length, section);
        else if (in_section && is_key(line, line_length, key)) {
            value = line + strlen(key) + 1;
            value_length = line_length - strlen(key) - 1;
            break;
        }
        line += line_length;
        line += strspn(line, "\r\n");
    }
    length = size <= 0 ? 0 : (int)(value_length < (size_t)size - 1 ? value_length : (size_t)size - 1);
    if (size > 0) {
        memcpy(buffer, value, length);
        buffer[length] = '\0';
    }
    free(text);
    return length;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char *text = read_all(path), *line = text, *name = unix_path(path);
    int in_section = 0, done = 0;
    FILE *file = fopen(name, "wb");
    free(name);
    if (!file) {
        free(text);
        return 0;
    }
    while (*line) {
        size_t line_length = strcspn(line, "\r\n");
        if (line[0] == '[') {
            if (in_section && !done) {
                fprintf(file, "%s=%s\r\n", key, value);
                done = 1;
            }
            in_section = is_section(line, line_length, section);
        } else if (in_section && !done && is_key(line, line_length, key)) {
            fprintf(file, "%s=%s\r\n", key, value);
            done = 1;
            line += line_length;
            line += strspn(line, "\r\n");
            continue;
        }
        fwrite(line, 1, line_length, file);
        fputs("\r\n", file);
        line += line_length;
        line += strspn(line, "\r\n");
    }
    if (!done && !in_section)
        fprintf(file, "[%s]\r\n", section);
    if (!done)
        fprintf(file, "%s=%s\r\n", key, value);
    fclose(file);
    free(text);
    return 1;
}
