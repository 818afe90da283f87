/* Stand-in key bus: see keybus.h. */
#include "keybus.h"
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

const char *keybus_dir(void)
{
    static char dir[1024];
    const char *base = getenv("CYDENIX_STANDIN_DIR");
    if (base && *base) snprintf(dir, sizeof dir, "%s/keys", base);
    else snprintf(dir, sizeof dir, "%s/.cydenix-standin/keys", getenv("HOME") ? getenv("HOME") : "/tmp");
    return dir;
}

static int hexval(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

static int load(const char *dir, const char *name, standin_key *k)
{
    char path[1400], line[512];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    memset(k, 0, sizeof *k);
    snprintf(k->name, sizeof k->name, "%s", name);
    int have_secret = 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!strncmp(line, "transport=", 10)) k->usb = !strcmp(line + 10, "usb");
        else if (!strncmp(line, "product=", 8)) snprintf(k->product, sizeof k->product, "%s", line + 8);
        else if (!strncmp(line, "secret=", 7) && strlen(line + 7) == 64) {
            have_secret = 1;
            for (int i = 0; i < 32; i++) {
                int hi = hexval(line[7 + 2 * i]), lo = hexval(line[8 + 2 * i]);
                if (hi < 0 || lo < 0) have_secret = 0;
                k->secret[i] = (uint8_t)(hi << 4 | lo);
            }
        }
    }
    fclose(f);
    return have_secret;
}

static int by_name(const void *a, const void *b)
{
    return strcmp(((const standin_key *)a)->name, ((const standin_key *)b)->name);
}

int keybus_list(standin_key *keys, int max)
{
    const char *dir = keybus_dir();
    DIR *d = opendir(dir);
    if (!d) return 0;
    int n = 0;
    struct dirent *e;
    while (n < max && (e = readdir(d))) {
        if (e->d_name[0] == '.') continue;
        if (load(dir, e->d_name, &keys[n])) n++;
    }
    closedir(d);
    qsort(keys, n, sizeof *keys, by_name);
    return n;
}

size_t u16len(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

size_t u16from(uint16_t *dst, const char *src)
{
    size_t i = 0;
    for (; src[i]; i++) dst[i] = (uint8_t)src[i];
    dst[i] = 0;
    return i + 1;
}

void u16to(char *dst, size_t n, const uint16_t *src)
{
    size_t i = 0;
    for (; src && src[i] && i + 1 < n; i++) dst[i] = src[i] < 128 ? (char)src[i] : '?';
    dst[i] = 0;
}
