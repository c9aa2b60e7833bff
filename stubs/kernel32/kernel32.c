/* Stand-in for Windows' kernel32 private-profile calls (GetPrivateProfileString, WritePrivateProfileString)
   on Mono: built to libkernel32.so and loaded with LD_PRELOAD, where the DllImports of kernel32.dll find it.
   Windows semantics for the calls the program makes; a '\' in a file name is taken as '/'. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *unixpath(const char *path)
{
    char *name = strdup(path), *c;
    for (c = name; *c; c++)
        if (*c == '\\')
            *c = '/';
    return name;
}

/* the whole file, NUL-terminated, or NULL when it can't be read */
static char *readfile(const char *path)
{
    char *name = unixpath(path), *text;
    FILE *f = fopen(name, "rb");
    long n;
    free(name);
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = malloc(n + 1);
    n = fread(text, 1, n, f);
    text[n] = 0;
    fclose(f);
    return text;
}

static void trim(const char **p, const char **e)
{
    while (*p < *e && (**p == ' ' || **p == '\t'))
        (*p)++;
    while (*e > *p && ((*e)[-1] == ' ' || (*e)[-1] == '\t' || (*e)[-1] == '\r'))
        (*e)--;
}

static int same(const char *p, const char *e, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(e - p) == n && strncasecmp(p, name, n) == 0;
}

/* state 0: no such section; 1: the section without the key, a new key goes at insert;
   2: the key's line is [line, next) and its value [value, valueend) */
struct place
{
    int state;
    const char *line, *next, *value, *valueend, *insert;
};

static struct place find(const char *text, const char *section, const char *key)
{
    struct place at = { 0 };
    const char *s = text, *next, *p, *e, *eq, *k, *ke;
    int in = 0;
    for (; *s; s = next)
    {
        next = strchr(s, '\n');
        next = next ? next + 1 : s + strlen(s);
        p = s;
        e = next > s && next[-1] == '\n' ? next - 1 : next;
        trim(&p, &e);
        if (p < e && *p == '[' && e[-1] == ']')
        {
            if (in)
                break;
            in = same(p + 1, e - 1, section);
            if (in)
            {
                at.state = 1;
                at.insert = next;
            }
        }
        else if (in && p < e)
        {
            eq = memchr(p, '=', e - p);
            if (eq)
            {
                k = p;
                ke = eq;
                trim(&k, &ke);
                if (same(k, ke, key))
                {
                    at.state = 2;
                    at.line = s;
                    at.next = next;
                    at.value = eq + 1;
                    at.valueend = e;
                    trim(&at.value, &at.valueend);
                    return at;
                }
            }
            at.insert = next;
        }
    }
    return at;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buf, int size, const char *file)
{
    char *text = readfile(file);
    struct place at = { 0 };
    const char *v = def ? def : "", *ve;
    int n = 0;
    if (text)
        at = find(text, section, key);
    ve = v + strlen(v);
    if (at.state == 2)
    {
        v = at.value;
        ve = at.valueend;
    }
    if (size > 0)
    {
        n = ve - v < size - 1 ? (int)(ve - v) : size - 1;
        memcpy(buf, v, n);
        buf[n] = 0;
    }
    free(text);
    return n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file)
{
    char *text = readfile(file), *name = unixpath(file);
    struct place at;
    const char *rest;
    FILE *f;
    if (!text)
        text = strdup("");
    at = find(text, section, key);
    f = fopen(name, "wb");
    free(name);
    if (!f)
    {
        free(text);
        return 0;
    }
    rest = at.state == 2 ? at.line : at.state == 1 ? at.insert : text + strlen(text);
    fwrite(text, 1, rest - text, f);
    if (rest > text && rest[-1] != '\n')
        fputs("\r\n", f);
    if (at.state == 0)
        fprintf(f, "[%s]\r\n", section);
    fprintf(f, "%s=%s\r\n", key, val);
    fputs(at.state == 2 ? at.next : rest, f);
    fclose(f);
    free(text);
    return 1;
}
