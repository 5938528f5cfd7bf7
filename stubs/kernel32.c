/*
 * Stand-in for the two Windows kernel32 INI calls that baseCls makes through
 * [DllImport("kernel32")]: GetPrivateProfileString and WritePrivateProfileString.
 * Built as libkernel32.so beside the assembly, where Mono looks for it; Mono passes the
 * strings as UTF-8. Section and key names match without regard to case, whitespace around
 * names and values is trimmed, and lengths count characters.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* The whole file as a string, or NULL when it can't be read. */
static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    rewind(f);
    char *text = malloc(n + 1);
    text[fread(text, 1, n, f)] = 0;
    fclose(f);
    return text;
}

static void trim(const char **s, const char **e)
{
    while (*s < *e && isspace((unsigned char)**s)) (*s)++;
    while (*e > *s && isspace((unsigned char)(*e)[-1])) (*e)--;
}

static int same(const char *s, const char *e, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(e - s) == n && strncasecmp(s, name, n) == 0;
}

/*
 * Looks for key in section. Returns the start of the key's line, with *line_end after it and
 * the trimmed value in [*val, *val_end), or NULL. *sect_end is set after the section's last
 * non-blank line, and stays NULL when there is no such section.
 */
static const char *find(const char *text, const char *section, const char *key, const char **line_end,
                        const char **sect_end, const char **val, const char **val_end)
{
    int in = 0;
    *sect_end = NULL;
    for (const char *p = text; *p; ) {
        const char *nl = strchr(p, '\n');
        const char *next = nl ? nl + 1 : p + strlen(p);
        const char *s = p, *e = nl ? nl : next;
        trim(&s, &e);
        if (s < e && *s == '[') {
            if (in) break;
            const char *n = s + 1, *ne = memchr(n, ']', e - n);
            if (ne) {
                trim(&n, &ne);
                in = same(n, ne, section);
            }
            if (in) *sect_end = next;
        } else if (in && s < e) {
            *sect_end = next;
            const char *eq = memchr(s, '=', e - s);
            if (eq) {
                const char *ke = eq, *v = eq + 1, *ve = e;
                trim(&s, &ke);
                trim(&v, &ve);
                if (same(s, ke, key)) {
                    *line_end = next;
                    *val = v;
                    *val_end = ve;
                    return p;
                }
            }
        }
        p = next;
    }
    return NULL;
}

/* Copies the value, or def when the file, section or key is missing, cut to size-1 characters;
   returns the number of characters copied. */
int GetPrivateProfileString(const char *section, const char *key, const char *def, char *retval, int size,
                            const char *path)
{
    if (size <= 0) return 0;
    char *text = read_all(path);
    const char *v = def ? def : "", *ve = v + strlen(v), *line_end, *sect_end;
    if (text) find(text, section, key, &line_end, &sect_end, &v, &ve);
    const char *p = v;
    int n = 0;
    while (p < ve && n < size - 1) {
        for (p++; p < ve && (*p & 0xC0) == 0x80; p++);
        n++;
    }
    memcpy(retval, v, p - v);
    retval[p - v] = 0;
    free(text);
    return n;
}

/* Sets key=val in section, creating the file, the section or the key as needed and keeping
   every other line; returns 0 when the file can't be written. */
int WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    char *text = read_all(path);
    if (!text) text = calloc(1, 1);
    const char *line_end, *sect_end, *v, *ve;
    const char *line = find(text, section, key, &line_end, &sect_end, &v, &ve);
    const char *end = text + strlen(text);
    const char *cut = line ? line : sect_end ? sect_end : end, *rest = line ? line_end : cut;
    FILE *f = fopen(path, "wb");
    if (!f) {
        free(text);
        return 0;
    }
    fwrite(text, 1, cut - text, f);
    if (cut > text && cut[-1] != '\n') fputs("\n", f);
    if (!line && !sect_end) fprintf(f, "[%s]\n", section);
    fprintf(f, "%s=%s\n", key, val ? val : "");
    fwrite(rest, 1, end - rest, f);
    fclose(f);
    free(text);
    return 1;
}
