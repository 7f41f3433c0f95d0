/* Stand-in for Windows (user32/kernel32/advapi32) used when the program runs under Mono on Linux; not part of the Windows build.
   clipput FORMAT FILE [FORMAT FILE ...]: puts data on the stand-in clipboard as another program copying would. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int OpenClipboard(void *hwnd);
int CloseClipboard(void);
int EmptyClipboard(void);
void *SetClipboardData(uint32_t fmt, void *hmem);
uint32_t RegisterClipboardFormatW(const uint16_t *name);
uint32_t GetClipboardSequenceNumber(void);
void *GlobalAlloc(uint32_t flags, size_t bytes);
void *GlobalLock(void *h);
int GlobalUnlock(void *h);
void *GlobalFree(void *h);

static int die(const char *m, const char *arg) {
    fprintf(stderr, "clipput: %s%s%s\n", m, arg ? ": " : "", arg ? arg : "");
    return 1;
}

static uint32_t format_id(const char *s) {
    char *end; int hex = s[0] == '0' && (s[1] == 'x' || s[1] == 'X');
    unsigned long v = strtoul(s, &end, hex ? 16 : 10);
    const unsigned char *q = (const unsigned char *)s;
    uint16_t *w; size_t n = 0; uint32_t id;
    if (end != s && !*end) return v <= 0xFFFFFFFFUL ? (uint32_t)v : 0;
    if (!(w = malloc((strlen(s) + 1) * sizeof *w))) return 0;
    while (*q) {
        uint32_t c = *q++; int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (k) c &= 0x3F >> k;
        while (k-- && (*q & 0xC0) == 0x80) c = c << 6 | (*q++ & 63);
        if (c < 0x10000) w[n++] = c;
        else { c -= 0x10000; w[n++] = 0xD800 | c >> 10; w[n++] = 0xDC00 | (c & 0x3FF); }
    }
    w[n] = 0;
    id = RegisterClipboardFormatW(w);
    free(w);
    return id;
}

static char *read_all(const char *path, size_t *len) {
    FILE *f = strcmp(path, "-") ? fopen(path, "rb") : stdin;
    size_t n = 0, cap = 4096, r; char *b, *t;
    if (!f || !(b = malloc(cap))) return NULL;
    while ((r = fread(b + n, 1, cap - n, f)) > 0)
        if ((n += r) == cap) { if (!(t = realloc(b, cap *= 2))) { free(b); b = NULL; break; } b = t; }
    if (b && ferror(f)) { free(b); b = NULL; }
    if (f != stdin) fclose(f);
    *len = n;
    return b;
}

int main(int argc, char **argv) {
    int k = (argc - 1) / 2, i;
    uint32_t *ids; char **data; size_t *lens;
    void *hwnd = (void *)(uintptr_t)(0x7E0000000000ULL | (unsigned)getpid());
    if (argc < 3 || argc % 2 == 0) return die("usage: clipput FORMAT FILE [FORMAT FILE ...]", NULL);
    ids = calloc(k, sizeof *ids); data = calloc(k, sizeof *data); lens = calloc(k, sizeof *lens);
    if (!ids || !data || !lens) return die("out of memory", NULL);
    for (i = 0; i < k; i++) {
        if (!(ids[i] = format_id(argv[1 + 2 * i]))) return die("bad format", argv[1 + 2 * i]);
        if (!(data[i] = read_all(argv[2 + 2 * i], &lens[i]))) return die("cannot read", argv[2 + 2 * i]);
    }
    for (i = 0; i < 40 && !OpenClipboard(hwnd); i++) usleep(25000);
    if (i == 40) return die("clipboard is busy", NULL);
    EmptyClipboard();
    for (i = 0; i < k; i++) {
        void *h = GlobalAlloc(2, lens[i]);
        if (!h) { CloseClipboard(); return die("out of memory", NULL); }
        if (lens[i]) memcpy(GlobalLock(h), data[i], lens[i]);
        GlobalUnlock(h);
        if (!SetClipboardData(ids[i], h)) { GlobalFree(h); CloseClipboard(); return die("cannot set", argv[1 + 2 * i]); }
    }
    if (!CloseClipboard()) return die("cannot write clipboard", NULL);
    printf("%u\n", GetClipboardSequenceNumber());
    return 0;
}
