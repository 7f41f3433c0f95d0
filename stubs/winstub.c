/* Stand-in for Windows (user32/kernel32/advapi32) used when the program runs under Mono on Linux; not part of the Windows build. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t UINT, DWORD;

/* ---- files ---- */
static const char *dir(void) {
    static char d[512];
    if (!*d) {
        const char *e = getenv("WINSTUB_DIR");
        char s[600];
        if (e && *e) snprintf(d, sizeof d, "%s", e);
        else snprintf(d, sizeof d, "/tmp/winstub-%u", (unsigned)getuid());
        mkdir(d, 0700);
        snprintf(s, sizeof s, "%s/windows", d); mkdir(s, 0700);
        snprintf(s, sizeof s, "%s/hotkeys", d); mkdir(s, 0700);
    }
    return d;
}

static char *P(char *b, const char *fmt, ...) {
    va_list ap;
    int n = snprintf(b, 600, "%s/", dir());
    va_start(ap, fmt); vsnprintf(b + n, 600 - n, fmt, ap); va_end(ap);
    return b;
}

static char *slurp(const char *path, size_t *len) {
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    size_t n = 0, cap = 256; ssize_t r;
    char *b;
    if (fd < 0) return NULL;
    b = malloc(cap);
    while (b && (r = read(fd, b + n, cap - n - 1)) > 0)
        if ((n += r) + 1 == cap) { char *t = realloc(b, cap *= 2); if (!t) { free(b); b = NULL; } else b = t; }
    close(fd);
    if (b) b[n] = 0;
    if (len) *len = n;
    return b;
}

static int write_atomic(const char *path, const void *data, size_t n) {
    char tmp[700]; const char *p = data; ssize_t r; int fd;
    snprintf(tmp, sizeof tmp, "%s.tmp.%d", path, (int)getpid());
    if ((fd = open(tmp, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0600)) < 0) return 0;
    while (n && (r = write(fd, p, n)) > 0) p += r, n -= r;
    if (close(fd) || n || rename(tmp, path)) { unlink(tmp); return 0; }
    return 1;
}

static int read_pid(const char *path) {
    char *b = slurp(path, NULL); int pid = b ? atoi(b) : 0;
    free(b); return pid;
}

static int write_pid(const char *path) {
    char s[16]; int n = snprintf(s, sizeof s, "%d", (int)getpid());
    return write_atomic(path, s, n);
}

static int alive(int pid) { return pid > 0 && (kill(pid, 0) == 0 || errno == EPERM); }

/* ---- kernel32 ---- */
typedef struct { size_t size; } GH;

void *GlobalAlloc(UINT flags, size_t bytes) {
    GH *h;
    (void)flags;
    if (bytes > SIZE_MAX - sizeof(GH) || !(h = calloc(1, sizeof(GH) + bytes))) return NULL;
    h->size = bytes;
    return h;
}
void *GlobalLock(void *h) { return h ? (GH *)h + 1 : NULL; }
BOOL GlobalUnlock(void *h) { (void)h; return 0; }
size_t GlobalSize(void *h) { return h ? ((GH *)h)->size : 0; }
void *GlobalFree(void *h) { free(h); return NULL; }
DWORD GetCurrentThreadId(void) { return (DWORD)syscall(SYS_gettid); }
void *OpenProcess(DWORD access, BOOL inherit, DWORD pid) {
    (void)access; (void)inherit;
    return pid && alive((int)pid) ? (void *)(uintptr_t)(0x100000000ULL | pid) : NULL;
}
BOOL CloseHandle(void *h) { (void)h; return 1; }

/* ---- advapi32 ---- */
BOOL OpenProcessToken(void *process, DWORD access, void **token) {
    (void)access;
    if (!process) return 0;
    *token = process;
    return 1;
}
BOOL GetTokenInformation(void *token, int cls, void *buf, DWORD len, DWORD *retlen) {
    (void)token;
    if (cls != 20 || len < 4 || !buf) return 0;
    memset(buf, 0, 4);
    if (retlen) *retlen = 4;
    return 1;
}

/* ---- clipboard ---- */
typedef struct { UINT id, size; unsigned char *data; } Fmt;
static Fmt *fmts; static int nf, capf;
static uint32_t seq; static void *owner;
static int lockfd = -1, is_open, changed;
static void *open_hwnd;
static void **given; static int ngiven, capg;

static void clear(void) {
    for (int i = 0; i < nf; i++) free(fmts[i].data);
    nf = 0;
}

static int put(UINT id, const void *data, UINT size) {
    unsigned char *d = malloc(size ? size : 1);
    int i;
    if (!d) return 0;
    memcpy(d, data, size);
    for (i = 0; i < nf && fmts[i].id != id; i++);
    if (i == nf) {
        if (nf == capf) {
            Fmt *t = realloc(fmts, (capf = capf ? capf * 2 : 8) * sizeof *t);
            if (!t) { free(d); return 0; }
            fmts = t;
        }
        nf++;
    } else free(fmts[i].data);
    fmts[i] = (Fmt){ id, size, d };
    return 1;
}

static void load(void) {
    char p[600]; size_t n; uint32_t c, id, sz; uint64_t o;
    unsigned char *b = (unsigned char *)slurp(P(p, "clip"), &n), *q = b;
    clear(); seq = 0; owner = NULL;
    if (b && n >= 16) {
        memcpy(&seq, q, 4); memcpy(&o, q + 4, 8); memcpy(&c, q + 12, 4);
        owner = (void *)(uintptr_t)o; q += 16;
        while (c-- && (size_t)(b + n - q) >= 8) {
            memcpy(&id, q, 4); memcpy(&sz, q + 4, 4); q += 8;
            if (sz > (size_t)(b + n - q)) break;
            put(id, q, sz); q += sz;
        }
    }
    free(b);
}

static int save(void) {
    char p[600]; size_t n = 16; unsigned char *b, *q; uint64_t o = (uintptr_t)owner; uint32_t c = nf; int ok;
    for (int i = 0; i < nf; i++) n += 8 + fmts[i].size;
    if (!(q = b = malloc(n))) return 0;
    memcpy(q, &seq, 4); memcpy(q + 4, &o, 8); memcpy(q + 12, &c, 4); q += 16;
    for (int i = 0; i < nf; i++) {
        memcpy(q, &fmts[i].id, 4); memcpy(q + 4, &fmts[i].size, 4);
        memcpy(q + 8, fmts[i].data, fmts[i].size); q += 8 + fmts[i].size;
    }
    ok = write_atomic(P(p, "clip"), b, n);
    free(b);
    return ok;
}

BOOL OpenClipboard(void *hwnd) {
    char p[600];
    if (is_open) return open_hwnd == hwnd;
    if (lockfd < 0 && (lockfd = open(P(p, "clip.lock"), O_RDWR | O_CREAT | O_CLOEXEC, 0600)) < 0) return 0;
    if (flock(lockfd, LOCK_EX | LOCK_NB)) return 0;
    load();
    is_open = 1; open_hwnd = hwnd; changed = 0;
    if (hwnd) write_pid(P(p, "windows/%llx", (unsigned long long)(uintptr_t)hwnd));
    return 1;
}

BOOL CloseClipboard(void) {
    int ok = 1;
    if (!is_open) return 0;
    if (changed) { seq++; ok = save(); }
    for (int i = 0; i < ngiven; i++) free(given[i]);
    ngiven = 0;
    clear();
    is_open = changed = 0; open_hwnd = NULL;
    flock(lockfd, LOCK_UN);
    return ok;
}

BOOL EmptyClipboard(void) {
    if (!is_open) return 0;
    clear();
    owner = open_hwnd; changed = 1;
    return 1;
}

void *SetClipboardData(UINT fmt, void *hmem) {
    if (!is_open || !hmem || !put(fmt, GlobalLock(hmem), (UINT)GlobalSize(hmem))) return NULL;
    GlobalFree(hmem);
    changed = 1;
    return hmem;
}

void *GetClipboardData(UINT fmt) {
    void *h;
    if (!is_open) return NULL;
    for (int i = 0; i < nf; i++) {
        if (fmts[i].id != fmt) continue;
        if (ngiven == capg) {
            void **t = realloc(given, (capg = capg ? capg * 2 : 8) * sizeof *t);
            if (!t) return NULL;
            given = t;
        }
        if (!(h = GlobalAlloc(0, fmts[i].size))) return NULL;
        memcpy(GlobalLock(h), fmts[i].data, fmts[i].size);
        return given[ngiven++] = h;
    }
    return NULL;
}

UINT EnumClipboardFormats(UINT prev) {
    if (!is_open || !nf) return 0;
    if (!prev) return fmts[0].id;
    for (int i = 0; i + 1 < nf; i++) if (fmts[i].id == prev) return fmts[i + 1].id;
    return 0;
}

static char *to_utf8(const uint16_t *s) {
    size_t n = 0; char *o, *p;
    while (s[n]) n++;
    if (!(p = o = malloc(n * 3 + 1))) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return o;
}

static int line_eq(const char *l, const char *name) {   /* ASCII case-insensitive, line ends at '\n' */
    for (;; l++, name++) {
        int a = *l == '\n' ? 0 : (unsigned char)*l, b = (unsigned char)*name;
        if (a >= 'A' && a <= 'Z') a += 32;
        if (b >= 'A' && b <= 'Z') b += 32;
        if (a != b) return 0;
        if (!a) return 1;
    }
}

UINT RegisterClipboardFormatW(const uint16_t *wname) {
    char p[600], *name, *b, *l; size_t n = 0; UINT id = 0, i = 0; int fd;
    if (!wname || !*wname || !(name = to_utf8(wname))) return 0;
    if (strchr(name, '\n') || (fd = open(P(p, "formats.lock"), O_RDWR | O_CREAT | O_CLOEXEC, 0600)) < 0) { free(name); return 0; }
    flock(fd, LOCK_EX);
    b = slurp(P(p, "formats"), &n);
    for (l = b; l && *l; i++, l = (l = strchr(l, '\n')) ? l + 1 : NULL)
        if (line_eq(l, name)) { id = 0xC000 + i; break; }
    if (!id) {
        FILE *f = fopen(p, "a");
        if (f) {
            if (n && b[n - 1] != '\n') fputc('\n', f);
            fprintf(f, "%s\n", name);
            if (!fclose(f)) id = 0xC000 + i;
        }
    }
    free(b); free(name);
    close(fd);
    return id;
}

/* One line of UTF-8 (it ends at '\n') into buf as UTF-16, cut to max - 1 units; gives the length. */
static int utf16_line(const char *l, uint16_t *buf, int max) {
    const unsigned char *q = (const unsigned char *)l; int n = 0;
    while (*q && *q != '\n' && n < max - 1) {
        uint32_t c = *q++; int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (k) c &= 0x3F >> k;
        while (k-- && (*q & 0xC0) == 0x80) c = c << 6 | (*q++ & 63);
        if (c < 0x10000) buf[n++] = c;
        else if (n + 2 <= max - 1) { c -= 0x10000; buf[n++] = 0xD800 | c >> 10; buf[n++] = 0xDC00 | (c & 0x3FF); }
        else break;
    }
    buf[n] = 0;
    return n;
}

int GetClipboardFormatNameW(UINT id, uint16_t *buf, int max) {
    char p[600], *b, *l; int n = 0;
    if (id < 0xC000 || !buf || max <= 0 || !(b = slurp(P(p, "formats"), NULL))) return 0;
    for (l = b, id -= 0xC000; l && *l && id; id--) if ((l = strchr(l, '\n'))) l++;
    if (l) n = utf16_line(l, buf, max);
    else buf[0] = 0;
    free(b);
    return n;
}

/* The state file's head (seq, owner) without reading the formats: polled several times a second. */
static int head(uint32_t *s, uint64_t *o) {
    char p[600]; unsigned char b[12]; int fd = open(P(p, "clip"), O_RDONLY | O_CLOEXEC), ok;
    if (fd < 0) return 0;
    ok = pread(fd, b, 12, 0) == 12;
    close(fd);
    if (ok) { memcpy(s, b, 4); memcpy(o, b + 4, 8); }
    return ok;
}

void *GetClipboardOwner(void) {
    uint32_t s; uint64_t o = 0;
    if (is_open) return owner;
    head(&s, &o);
    return (void *)(uintptr_t)o;
}

DWORD GetClipboardSequenceNumber(void) {
    uint32_t s = 0; uint64_t o;
    head(&s, &o);
    return s;
}

/* ---- windows, input, hotkeys ---- */
/* A window's entry windows/HANDLE holds its process id; a window made by CreateWindowExA (another
   program's, such as winfront's) has its class on the next line. The file front names the window
   in front. */
static char *entry(void *h, int *pid) {
    char p[600], *b = slurp(P(p, "windows/%llx", (unsigned long long)(uintptr_t)h), NULL);
    *pid = b ? atoi(b) : 0;
    return b;
}

static const char *class_in(const char *e) { const char *c = e ? strchr(e, '\n') : NULL; return c ? c + 1 : NULL; }

void *CreateWindowExA(DWORD exstyle, const char *cls, const char *title, DWORD style, int x, int y, int w, int h,
                      void *parent, void *menu, void *inst, void *param) {
    static unsigned n;
    char p[600], s[600]; int len;
    void *hwnd = (void *)(uintptr_t)(0x7D0000000000ULL | (uint64_t)(n++ & 0xFF) << 32 | (unsigned)getpid());
    (void)exstyle; (void)title; (void)style; (void)x; (void)y; (void)w; (void)h; (void)parent; (void)menu; (void)inst; (void)param;
    if (!cls || !*cls || strchr(cls, '\n')) return NULL;
    len = snprintf(s, sizeof s, "%d\n%s", (int)getpid(), cls);
    return len < (int)sizeof s && write_atomic(P(p, "windows/%llx", (unsigned long long)(uintptr_t)hwnd), s, len) ? hwnd : NULL;
}

BOOL IsWindow(void *h) {
    char p[600];
    return alive(read_pid(P(p, "windows/%llx", (unsigned long long)(uintptr_t)h)));
}

void *GetForegroundWindow(void) {
    char p[600], *b = slurp(P(p, "front"), NULL);
    void *h = b ? (void *)(uintptr_t)strtoull(b, NULL, 16) : NULL;
    free(b);
    return h && IsWindow(h) ? h : NULL;
}

BOOL SetForegroundWindow(void *h) {
    char p[600], s[32]; int pid, ok; char *e = entry(h, &pid);
    ok = class_in(e) && alive(pid);
    free(e);
    if (!ok) return 0;
    return write_atomic(P(p, "front"), s, snprintf(s, sizeof s, "%llx", (unsigned long long)(uintptr_t)h));
}

DWORD GetWindowThreadProcessId(void *h, DWORD *pid) {
    char p[600];
    DWORD v = (DWORD)read_pid(P(p, "windows/%llx", (unsigned long long)(uintptr_t)h));
    if (pid) *pid = v;
    return v;
}

BOOL AttachThreadInput(DWORD a, DWORD b, BOOL attach) { (void)a; (void)b; (void)attach; return 1; }
void *FindWindowExW(void *parent, void *after, const uint16_t *cls, const uint16_t *title) {
    (void)parent; (void)after; (void)cls; (void)title; return NULL;
}

int GetClassNameW(void *h, uint16_t *buf, int max) {
    int pid, n = 0; char *e = entry(h, &pid); const char *c = class_in(e);
    if (buf && max > 0) { *buf = 0; if (c && alive(pid)) n = utf16_line(c, buf, max); }
    free(e);
    return n;
}

short GetAsyncKeyState(int vk) { (void)vk; return 0; }

/* Ctrl+V into the window in front: like a plain-text window, it takes the clipboard's Unicode text
   (format 13) and adds it, in UTF-8, to windows/HANDLE.pasted. */
static void paste_into_front(void) {
    char p[600], *s = NULL; void *h = GetForegroundWindow(), *t; int i, fd;
    if (!h) return;
    for (i = 0; i < 40 && !OpenClipboard(NULL); i++) usleep(25000);
    if (i == 40) return;
    if ((t = GetClipboardData(13))) {
        size_t n = GlobalSize(t) / 2; uint16_t *w = calloc(n + 1, 2);
        if (w) { memcpy(w, GlobalLock(t), n * 2); s = to_utf8(w); free(w); }
    }
    CloseClipboard();
    if (s && (fd = open(P(p, "windows/%llx.pasted", (unsigned long long)(uintptr_t)h), O_WRONLY | O_CREAT | O_APPEND | O_CLOEXEC, 0600)) >= 0) {
        write(fd, s, strlen(s));
        close(fd);
    }
    free(s);
}

typedef struct { uint16_t vk, scan; DWORD flags, time; void *extra; } KEYBDINPUT;
typedef struct { int32_t dx, dy; DWORD data, flags, time; void *extra; } MOUSEINPUT;
typedef struct { DWORD type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

/* Keys go to the window in front; only Ctrl+V does anything there. */
UINT SendInput(UINT n, void *inputs, int size) {
    static int ctrl;
    const INPUT *in = inputs;
    if (size != (int)sizeof(INPUT)) return 0;
    for (UINT i = 0; i < n; i++, in++) {
        int vk = in->u.ki.vk, up = in->u.ki.flags & 2;   /* KEYEVENTF_KEYUP */
        if (in->type != 1) continue;                      /* INPUT_KEYBOARD */
        if (vk == 0x11 || vk == 0xA2 || vk == 0xA3) ctrl = !up;
        else if (vk == 'V' && !up && ctrl) paste_into_front();
    }
    return n;
}

/* A registered key is also grabbed on the X display (its own connection), when there is one: a
   thread waits for the presses and posts WM_HOTKEY to the window, as Mono's X11 driver takes a
   posted message (a ClientMessage "_SWF_PostMessageAtom"). */
static struct { void *hwnd; int id, used, code; UINT mods, vk; } hk[16];
static Display *xd;
static pthread_mutex_t xm = PTHREAD_MUTEX_INITIALIZER;
static int (*x_old)(Display *, XErrorEvent *);
static const unsigned x_locks[4] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };   /* CapsLock, NumLock */

static int x_error(Display *d, XErrorEvent *e) { return d == xd ? 0 : x_old ? x_old(d, e) : 0; }

static unsigned x_mods(UINT m) {   /* MOD_ALT, MOD_CONTROL, MOD_SHIFT, MOD_WIN */
    return (m & 1 ? Mod1Mask : 0) | (m & 2 ? ControlMask : 0) | (m & 4 ? ShiftMask : 0) | (m & 8 ? Mod4Mask : 0);
}

static KeySym x_sym(UINT vk) {
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);   /* VK_F1..VK_F24 */
    return NoSymbol;
}

static void x_post(int i) {
    XEvent e;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = (Window)(uintptr_t)hk[i].hwnd;
    e.xclient.message_type = XInternAtom(xd, "_SWF_PostMessageAtom", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = (long)(uintptr_t)hk[i].hwnd;
    e.xclient.data.l[1] = 0x0312;   /* WM_HOTKEY */
    e.xclient.data.l[2] = hk[i].id;
    e.xclient.data.l[3] = hk[i].mods | hk[i].vk << 16;
    XSendEvent(xd, e.xclient.window, False, NoEventMask, &e);
    XFlush(xd);
}

static void *x_listen(void *arg) {
    struct pollfd p = { ConnectionNumber(xd), POLLIN, 0 };
    XEvent e;
    (void)arg;
    for (;;) {
        pthread_mutex_lock(&xm);
        while (XPending(xd)) {
            XNextEvent(xd, &e);
            for (int i = 0; e.type == KeyPress && i < 16; i++)
                if (hk[i].used && hk[i].code == (int)e.xkey.keycode
                    && x_mods(hk[i].mods) == (e.xkey.state & (Mod1Mask | ControlMask | ShiftMask | Mod4Mask))) x_post(i);
        }
        pthread_mutex_unlock(&xm);
        poll(&p, 1, 200);
    }
    return NULL;
}

/* Called with xm held. */
static void x_grab(int i, int on) {
    KeySym s; pthread_t t;
    if (!xd) {
        if (!on || !getenv("DISPLAY") || !(xd = XOpenDisplay(NULL))) return;
        x_old = XSetErrorHandler(x_error);
        if (!pthread_create(&t, NULL, x_listen, NULL)) pthread_detach(t);
    }
    if (on) hk[i].code = (s = x_sym(hk[i].vk)) == NoSymbol ? 0 : XKeysymToKeycode(xd, s);
    if (!hk[i].code) return;
    for (int k = 0; k < 4; k++)
        if (on) XGrabKey(xd, hk[i].code, x_mods(hk[i].mods) | x_locks[k], DefaultRootWindow(xd), True, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(xd, hk[i].code, x_mods(hk[i].mods) | x_locks[k], DefaultRootWindow(xd));
    XSync(xd, False);
}

BOOL RegisterHotKey(void *hwnd, int id, UINT mods, UINT vk) {
    char p[600]; int i, pid;
    mods &= 0xF;
    pid = read_pid(P(p, "hotkeys/%u_%u", mods, vk));
    if (pid && pid != getpid() && alive(pid)) return 0;
    for (i = 0; i < 16 && hk[i].used; i++);
    if (i == 16 || !write_pid(p)) return 0;
    pthread_mutex_lock(&xm);
    hk[i].hwnd = hwnd; hk[i].id = id; hk[i].used = 1; hk[i].mods = mods; hk[i].vk = vk; hk[i].code = 0;
    x_grab(i, 1);
    pthread_mutex_unlock(&xm);
    return 1;
}

BOOL UnregisterHotKey(void *hwnd, int id) {
    char p[600];
    for (int i = 0; i < 16; i++) {
        if (!hk[i].used || hk[i].hwnd != hwnd || hk[i].id != id) continue;
        if (read_pid(P(p, "hotkeys/%u_%u", hk[i].mods, hk[i].vk)) == getpid()) unlink(p);
        pthread_mutex_lock(&xm);
        x_grab(i, 0);
        hk[i].used = 0;
        pthread_mutex_unlock(&xm);
        return 1;
    }
    return 0;
}
