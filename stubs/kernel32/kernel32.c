/* STAND-IN for the three kernel32 calls the launcher makes (Windows is the host here and is not
 * rebuilt): read and write a key of an ini file, and make a hard link. Mono loads this as
 * libkernel32.so for DllImport("kernel32"). Strings arrive as UTF-16 (CharSet.Unicode); the ini
 * file is kept as UTF-8 text with CRLF line ends. */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef uint16_t wchar;

/* UTF-16 -> newly allocated UTF-8 */
static char *utf8(const wchar *w) {
    size_t n = 0;
    while (w && w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return s;
}

/* UTF-8 -> at most n-1 UTF-16 units and a terminator; returns the units written */
static int utf16(const char *s, wchar *out, int n) {
    int k = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && k < n - 1) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = (c & 0xF) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (k + 2 > n - 1) break;
            c -= 0x10000; out[k++] = 0xD800 + (c >> 10); out[k++] = 0xDC00 + (c & 0x3FF);
        } else out[k++] = c;
    }
    if (n > 0) out[k] = 0;
    return k;
}

static char *trim(char *s) {
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* The whole file as lines (NULL-terminated array), or an empty array when it can't be read. */
static char **lines(const char *file, int *count) {
    char **v = malloc(sizeof(char *)), buf[8192];
    int n = 0;
    FILE *f = fopen(file, "r");
    while (f && fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = 0;
        v = realloc(v, (n + 2) * sizeof(char *));
        v[n++] = strdup(buf);
    }
    if (f) fclose(f);
    v[n] = NULL;
    *count = n;
    return v;
}

/* Line i as "[section]" -> 1 when it names sec; key=value -> 1 when it is key, value set. */
static int is_section(const char *line, const char *sec) {
    char *t = trim(strdupa(line));
    size_t n = strlen(t);
    if (n < 2 || t[0] != '[' || t[n - 1] != ']') return 0;
    t[n - 1] = 0;
    return sec == NULL || strcasecmp(trim(t + 1), sec) == 0;
}
static int is_key(const char *line, const char *key, char **value) {
    char *t = strdupa(line), *eq = strchr(t, '=');
    if (!eq) return 0;
    *eq = 0;
    if (strcasecmp(trim(t), key) != 0) return 0;
    if (value) *value = strdup(trim((char *)line + (eq - t) + 1));
    return 1;
}

int GetPrivateProfileString(const wchar *section, const wchar *key, const wchar *def, wchar *out, int size, const wchar *file) {
    char *s = utf8(section), *k = utf8(key), *fn = utf8(file), *value = NULL;
    int n, in = 0;
    char **v = lines(fn, &n);
    for (int i = 0; i < n && !value; i++) {
        if (is_section(v[i], NULL)) in = is_section(v[i], s);
        else if (in) is_key(v[i], k, &value);
    }
    char *d = utf8(def);
    int got = utf16(value ? value : d, out, size);
    for (int i = 0; i < n; i++) free(v[i]);
    free(v); free(s); free(k); free(fn); free(d); free(value);
    return got;
}

int WritePrivateProfileString(const wchar *section, const wchar *key, const wchar *value, const wchar *file) {
    char *s = utf8(section), *k = utf8(key), *val = utf8(value), *fn = utf8(file);
    int n, in = 0, at = -1, last = -1;
    char **v = lines(fn, &n);
    for (int i = 0; i < n && at < 0; i++) {
        if (is_section(v[i], NULL)) { in = is_section(v[i], s); if (in) last = i; }
        else if (in) { if (trim(strdupa(v[i]))[0]) last = i; if (is_key(v[i], k, NULL)) at = i; }
    }
    FILE *f = fopen(fn, "w");
    if (f) {
        for (int i = 0; i < n; i++) {
            if (i == at) fprintf(f, "%s=%s\r\n", k, val);
            else fprintf(f, "%s\r\n", v[i]);
            if (at < 0 && i == last) fprintf(f, "%s=%s\r\n", k, val);
        }
        if (last < 0) fprintf(f, "[%s]\r\n%s=%s\r\n", s, k, val);
        fclose(f);
    }
    for (int i = 0; i < n; i++) free(v[i]);
    free(v); free(s); free(k); free(val); free(fn);
    return f != NULL;
}

int CreateHardLink(const wchar *link_name, const wchar *target, void *security) {
    char *l = utf8(link_name), *t = utf8(target);
    int ok = link(t, l) == 0;
    free(l); free(t);
    return ok;
}
