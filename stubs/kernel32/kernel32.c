/* Stand-in for Windows' kernel32, which Linux doesn't have: only the two profile (INI) functions that
   FileOperator declares with DllImport("kernel32"), doing the real work on the file. gcc builds it into
   libkernel32.so, which Mono finds through LD_LIBRARY_PATH. Section and key names compare without regard to case. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Where a key stands in a file: its line and the line after it, its value, and the end of its section. */
struct place
{
    const char *line, *next;
    const char *value, *value_end;
    const char *section_end; /* after the section's last line that is not blank */
};

/* The whole file, ending in '\0'; NULL where it can't be opened. */
static char *read_file(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    char *buf;
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(*len + 1);
    *len = (long)fread(buf, 1, *len, f);
    buf[*len] = '\0';
    fclose(f);
    return buf;
}

static void trim(const char **s, const char **e)
{
    while (*s < *e && isspace((unsigned char)**s))
        (*s)++;
    while (*e > *s && isspace((unsigned char)(*e)[-1]))
        (*e)--;
}

static int same(const char *s, const char *e, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(e - s) == n && strncasecmp(s, name, n) == 0;
}

/* Finds key in [section]; answers whether the section is there, and fills p. */
static int find(const char *buf, const char *section, const char *key, struct place *p)
{
    const char *line, *next, *s, *e, *close, *eq;
    int in = 0, found = 0;
    memset(p, 0, sizeof *p);
    for (line = buf; *line; line = next)
    {
        next = strchr(line, '\n');
        next = next ? next + 1 : line + strlen(line);
        s = line;
        e = next;
        trim(&s, &e);
        if (s < e && *s == '[')
        {
            close = memchr(s, ']', e - s);
            s++;
            if (close)
                e = close;
            trim(&s, &e);
            in = same(s, e, section);
            if (in)
                found = 1, p->section_end = next;
            continue;
        }
        if (!in || s == e)
            continue;
        p->section_end = next;
        eq = memchr(s, '=', e - s);
        if (eq && !p->line)
        {
            const char *key_end = eq;
            trim(&s, &key_end);
            if (same(s, key_end, key))
            {
                p->line = line;
                p->next = next;
                p->value = eq + 1;
                p->value_end = e;
                trim(&p->value, &p->value_end);
            }
        }
    }
    return found;
}

/* Copies the value of key in [section], or def where the file, the section or the key is missing, into retval:
   at most size chars, the terminator included. Returns the length copied. */
int GetPrivateProfileString(const char *section, const char *key, const char *def, char *retval, int size,
                            const char *filePath)
{
    long len;
    struct place p;
    char *buf = read_file(filePath, &len);
    const char *s = def, *e = def + strlen(def);
    int n;
    if (buf && find(buf, section, key, &p) && p.line)
        s = p.value, e = p.value_end;
    n = (int)(e - s);
    if (n > size - 1)
        n = size - 1;
    memcpy(retval, s, n);
    retval[n] = '\0';
    free(buf);
    return n;
}

/* Sets key=val in [section]: replaces the key's line where there is one, adds the section or the file where
   missing, and keeps every other line. */
long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *filepath)
{
    long len = 0;
    struct place p;
    char *buf = read_file(filepath, &len);
    const char *cut, *rest;
    int found;
    FILE *f;
    if (!buf)
        buf = calloc(1, 1);
    found = find(buf, section, key, &p);
    cut = !found ? buf + len : p.line ? p.line : p.section_end;
    rest = p.line ? p.next : cut;
    f = fopen(filepath, "wb");
    if (!f)
    {
        free(buf);
        return 0;
    }
    fwrite(buf, 1, cut - buf, f);
    if (cut > buf && cut[-1] != '\n')
        fputs("\r\n", f);
    if (!found)
        fprintf(f, "[%s]\r\n", section);
    fprintf(f, "%s=%s\r\n", key, val);
    fputs(rest, f);
    fclose(f);
    free(buf);
    return 1;
}
