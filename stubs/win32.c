/*
 * A plain stand-in for the Windows system calls (user32.dll, gdi32.dll, shell32.dll) the program
 * imports, so that it runs under Mono on Linux. Mono loads this library in place of the three DLLs
 * through the dllmap entries in App.config (copied to Maneside.exe.config); the library must lie
 * next to Maneside.exe. Build it with
 *
 *     gcc -shared -fPIC -O2 -o libwin32stub.so stubs/win32.c
 *
 * Nothing is drawn and no real window is touched. DIB sections are real pixel buffers the program
 * writes into; device contexts and other handles are plain non-zero numbers. The monitor queries
 * answer one monitor the size of the X screen named by DISPLAY (libX11 is opened with dlopen, so
 * no development headers are needed), or 1920x1080 when there is no display, with a work area of
 * the same size. Window enumeration finds no other windows. The cursor position is a kept value
 * that starts at the screen centre. Window styles are kept per handle, and SetWindowPos updates
 * the topmost bit, so GetWindowLong reads back what was set.
 *
 * Win32 types map as BOOL/int/LONG -> int32_t, UINT/DWORD -> uint32_t, handles, pointers and
 * WPARAM/LPARAM/LRESULT -> intptr_t or pointers, which keeps the layouts right on x86-64 and
 * arm64, where Mono calls with the plain C convention.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef intptr_t HANDLE;

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { int32_t left, top, right, bottom; } RECT;

typedef struct {
    uint32_t biSize;
    int32_t biWidth, biHeight;
    uint16_t biPlanes, biBitCount;
    uint32_t biCompression, biSizeImage;
    int32_t biXPelsPerMeter, biYPelsPerMeter;
    uint32_t biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

typedef struct {
    uint32_t cbSize;
    RECT rcMonitor, rcWork;
    uint32_t dwFlags;
} MONITORINFO;

/* Fixed handle values; real handles from the lists below are heap addresses, never these. */
#define SCREEN_DC     ((HANDLE)0x5C00)
#define STOCK_BITMAP  ((HANDLE)0x5B00)
#define THE_MONITOR   ((HANDLE)0x3E00)
#define CURSOR_BASE   ((HANDLE)0x10000)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* ------------------------------------------------------------------ screen size */

static int screen_w, screen_h, cursor_x, cursor_y, screen_known;

typedef void *(*XOpenDisplay_f)(const char *);
typedef int (*XDefaultScreen_f)(void *);
typedef int (*XDisplayWidth_f)(void *, int);
typedef int (*XDisplayHeight_f)(void *, int);
typedef int (*XCloseDisplay_f)(void *);

/* Called with lock held. Reads the X screen size once; 1920x1080 without a display. */
static void know_screen(void)
{
    if (screen_known) return;
    screen_known = 1;
    screen_w = 1920; screen_h = 1080;
    const char *disp = getenv("DISPLAY");
    if (disp && *disp) {
        void *x11 = dlopen("libX11.so.6", RTLD_LAZY | RTLD_LOCAL);
        if (x11) {
            XOpenDisplay_f open_d = (XOpenDisplay_f)dlsym(x11, "XOpenDisplay");
            XDefaultScreen_f def_s = (XDefaultScreen_f)dlsym(x11, "XDefaultScreen");
            XDisplayWidth_f dw = (XDisplayWidth_f)dlsym(x11, "XDisplayWidth");
            XDisplayHeight_f dh = (XDisplayHeight_f)dlsym(x11, "XDisplayHeight");
            XCloseDisplay_f close_d = (XCloseDisplay_f)dlsym(x11, "XCloseDisplay");
            if (open_d && def_s && dw && dh && close_d) {
                void *d = open_d(NULL);
                if (d) {
                    int s = def_s(d);
                    int w = dw(d, s), h = dh(d, s);
                    if (w > 0 && h > 0) { screen_w = w; screen_h = h; }
                    close_d(d);
                }
            }
            /* libX11 stays loaded: Mono's own forms driver uses it anyway, and unloading a
               library that registered handlers is not worth the risk. */
        }
    }
    cursor_x = screen_w / 2; cursor_y = screen_h / 2;
}

/* ------------------------------------------------------------------ kept window state */

typedef struct Win { HANDLE h; int32_t style, exstyle; intptr_t user; struct Win *next; } Win;
static Win *wins;

/* Called with lock held; creates the record on first use when make is set. */
static Win *win_of(HANDLE h, int make)
{
    for (Win *w = wins; w; w = w->next) if (w->h == h) return w;
    if (!make) return NULL;
    Win *w = (Win *)calloc(1, sizeof(Win));
    if (!w) return NULL;
    w->h = h; w->next = wins; wins = w;
    return w;
}

static int32_t get_long(HANDLE h, int32_t index)
{
    int32_t v = 0;
    pthread_mutex_lock(&lock);
    Win *w = win_of(h, 0);
    if (w) v = index == -16 ? w->style : index == -20 ? w->exstyle : index == -21 ? (int32_t)w->user : 0;
    pthread_mutex_unlock(&lock);
    return v;
}

static int32_t set_long(HANDLE h, int32_t index, int32_t value)
{
    int32_t old = 0;
    pthread_mutex_lock(&lock);
    Win *w = win_of(h, h != 0);
    if (w) {
        if (index == -16) { old = w->style; w->style = value; }
        else if (index == -20) { old = w->exstyle; w->exstyle = value; }
        else if (index == -21) { old = (int32_t)w->user; w->user = value; }
    }
    pthread_mutex_unlock(&lock);
    return old;
}

EXPORT int32_t GetWindowLong(HANDLE h, int32_t i)  { return get_long(h, i); }
EXPORT int32_t GetWindowLongA(HANDLE h, int32_t i) { return get_long(h, i); }
EXPORT int32_t GetWindowLongW(HANDLE h, int32_t i) { return get_long(h, i); }
EXPORT int32_t SetWindowLong(HANDLE h, int32_t i, int32_t v)  { return set_long(h, i, v); }
EXPORT int32_t SetWindowLongA(HANDLE h, int32_t i, int32_t v) { return set_long(h, i, v); }
EXPORT int32_t SetWindowLongW(HANDLE h, int32_t i, int32_t v) { return set_long(h, i, v); }

/* HWND_TOPMOST (-1) sets WS_EX_TOPMOST (0x8), HWND_NOTOPMOST (-2) clears it; nothing moves. */
EXPORT BOOL SetWindowPos(HANDLE h, HANDLE after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags)
{
    (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    if (after == (HANDLE)-1 || after == (HANDLE)-2) {
        pthread_mutex_lock(&lock);
        Win *w = win_of(h, h != 0);
        if (w) { if (after == (HANDLE)-1) w->exstyle |= 0x8; else w->exstyle &= ~0x8; }
        pthread_mutex_unlock(&lock);
    }
    return 1;
}

EXPORT BOOL ShowWindow(HANDLE h, int32_t cmd)         { (void)h; (void)cmd; return 1; }
EXPORT BOOL SetForegroundWindow(HANDLE h)             { (void)h; return 1; }
EXPORT BOOL IsIconic(HANDLE h)                        { (void)h; return 0; }
EXPORT BOOL IsWindowVisible(HANDLE h)                 { (void)h; return 0; }
EXPORT HANDLE GetForegroundWindow(void)               { return 0; }

/* No other windows exist: the enumeration ends at once and queries about windows fail. */
typedef BOOL (*WNDENUMPROC)(HANDLE, intptr_t);
EXPORT BOOL EnumWindows(WNDENUMPROC proc, intptr_t data) { (void)proc; (void)data; return 1; }
EXPORT BOOL GetWindowRect(HANDLE h, RECT *r)          { (void)h; if (r) memset(r, 0, sizeof *r); return 0; }
EXPORT uint32_t GetWindowThreadProcessId(HANDLE h, uint32_t *pid) { (void)h; if (pid) *pid = 0; return 0; }
EXPORT int32_t GetClassNameW(HANDLE h, uint16_t *buf, int32_t max) { (void)h; if (buf && max > 0) buf[0] = 0; return 0; }
EXPORT int32_t GetClassNameA(HANDLE h, char *buf, int32_t max)     { (void)h; if (buf && max > 0) buf[0] = 0; return 0; }
EXPORT int32_t GetClassName(HANDLE h, uint16_t *buf, int32_t max)  { return GetClassNameW(h, buf, max); }
EXPORT int32_t GetWindowTextW(HANDLE h, uint16_t *buf, int32_t max) { (void)h; if (buf && max > 0) buf[0] = 0; return 0; }
EXPORT int32_t GetWindowTextA(HANDLE h, char *buf, int32_t max)     { (void)h; if (buf && max > 0) buf[0] = 0; return 0; }
EXPORT int32_t GetWindowText(HANDLE h, uint16_t *buf, int32_t max)  { return GetWindowTextW(h, buf, max); }

/* ------------------------------------------------------------------ messages, cursor, mouse */

EXPORT intptr_t SendMessage(HANDLE h, uint32_t msg, intptr_t w, intptr_t l)  { (void)h; (void)msg; (void)w; (void)l; return 0; }
EXPORT intptr_t SendMessageA(HANDLE h, uint32_t msg, intptr_t w, intptr_t l) { return SendMessage(h, msg, w, l); }
EXPORT intptr_t SendMessageW(HANDLE h, uint32_t msg, intptr_t w, intptr_t l) { return SendMessage(h, msg, w, l); }
EXPORT BOOL TranslateMessage(const void *msg)         { (void)msg; return 0; }

typedef struct { uint32_t cbSize, dwFlags; HANDLE hwndTrack; uint32_t dwHoverTime; } TRACKMOUSEEVENT;
EXPORT BOOL TrackMouseEvent(TRACKMOUSEEVENT *t)       { (void)t; return 1; }

/* System cursors are small ids; they become distinct non-zero handles. */
EXPORT HANDLE LoadCursor(HANDLE inst, intptr_t name)  { (void)inst; return CURSOR_BASE + (name & 0xFFFF); }
EXPORT HANDLE LoadCursorA(HANDLE inst, intptr_t name) { return LoadCursor(inst, name); }
EXPORT HANDLE LoadCursorW(HANDLE inst, intptr_t name) { return LoadCursor(inst, name); }

static HANDLE current_cursor = CURSOR_BASE + 32512;
EXPORT HANDLE SetCursor(HANDLE cur)
{
    pthread_mutex_lock(&lock);
    HANDLE old = current_cursor; current_cursor = cur;
    pthread_mutex_unlock(&lock);
    return old;
}

EXPORT BOOL GetCursorPos(POINT *p)
{
    if (!p) return 0;
    pthread_mutex_lock(&lock);
    know_screen();
    p->x = cursor_x; p->y = cursor_y;
    pthread_mutex_unlock(&lock);
    return 1;
}

EXPORT BOOL SetCursorPos(int32_t x, int32_t y)
{
    pthread_mutex_lock(&lock);
    know_screen();
    cursor_x = x; cursor_y = y;
    pthread_mutex_unlock(&lock);
    return 1;
}

static HANDLE capture;
EXPORT HANDLE SetCapture(HANDLE h)
{
    pthread_mutex_lock(&lock);
    HANDLE old = capture; capture = h;
    pthread_mutex_unlock(&lock);
    return old;
}
EXPORT BOOL ReleaseCapture(void)
{
    pthread_mutex_lock(&lock);
    capture = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}
EXPORT HANDLE GetCapture(void) { return capture; }

/* ------------------------------------------------------------------ monitors */

typedef BOOL (*MONITORENUMPROC)(HANDLE, HANDLE, RECT *, intptr_t);

static RECT screen_rect(void)
{
    pthread_mutex_lock(&lock);
    know_screen();
    RECT r = { 0, 0, screen_w, screen_h };
    pthread_mutex_unlock(&lock);
    return r;
}

/* One monitor; the clip rectangle and DC are not looked at. */
EXPORT BOOL EnumDisplayMonitors(HANDLE hdc, const RECT *clip, MONITORENUMPROC proc, intptr_t data)
{
    (void)clip;
    if (!proc) return 0;
    RECT r = screen_rect();
    proc(THE_MONITOR, hdc, &r, data);
    return 1;
}

/* Fills MONITORINFO (40 bytes) or MONITORINFOEX (adds a device name, left empty). */
static BOOL monitor_info(HANDLE mon, MONITORINFO *mi, size_t name_bytes)
{
    if (!mi || mon != THE_MONITOR || mi->cbSize < sizeof(MONITORINFO)) return 0;
    RECT r = screen_rect();
    mi->rcMonitor = r; mi->rcWork = r; mi->dwFlags = 1; /* MONITORINFOF_PRIMARY */
    if (mi->cbSize >= sizeof(MONITORINFO) + name_bytes && name_bytes > 0)
        memset((char *)mi + sizeof(MONITORINFO), 0, name_bytes);
    return 1;
}
EXPORT BOOL GetMonitorInfoW(HANDLE mon, MONITORINFO *mi) { return monitor_info(mon, mi, 32 * 2); }
EXPORT BOOL GetMonitorInfoA(HANDLE mon, MONITORINFO *mi) { return monitor_info(mon, mi, 32); }
EXPORT BOOL GetMonitorInfo(HANDLE mon, MONITORINFO *mi)  { return monitor_info(mon, mi, 32 * 2); }

EXPORT HANDLE MonitorFromPoint(POINT p, uint32_t flags)  { (void)p; (void)flags; return THE_MONITOR; }
EXPORT HANDLE MonitorFromWindow(HANDLE h, uint32_t flags) { (void)h; (void)flags; return THE_MONITOR; }

/* ------------------------------------------------------------------ device contexts and DIBs */

typedef struct Dc { struct Dc *next; HANDLE selected; } Dc;
typedef struct Dib { struct Dib *next; void *bits; } Dib;
static Dc *dcs;
static Dib *dibs;

EXPORT HANDLE GetDC(HANDLE h)                 { (void)h; return SCREEN_DC; }
EXPORT int32_t ReleaseDC(HANDLE h, HANDLE dc) { (void)h; (void)dc; return 1; }

EXPORT HANDLE CreateCompatibleDC(HANDLE dc)
{
    (void)dc;
    Dc *d = (Dc *)calloc(1, sizeof(Dc));
    if (!d) return 0;
    d->selected = STOCK_BITMAP;
    pthread_mutex_lock(&lock);
    d->next = dcs; dcs = d;
    pthread_mutex_unlock(&lock);
    return (HANDLE)d;
}

EXPORT BOOL DeleteDC(HANDLE dc)
{
    BOOL ok = 0;
    pthread_mutex_lock(&lock);
    for (Dc **p = &dcs; *p; p = &(*p)->next)
        if ((HANDLE)*p == dc) { Dc *d = *p; *p = d->next; free(d); ok = 1; break; }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Returns the object the DC held before; DCs that are not ours answer the stock bitmap. */
EXPORT HANDLE SelectObject(HANDLE dc, HANDLE obj)
{
    if (!obj) return 0;
    HANDLE old = STOCK_BITMAP;
    pthread_mutex_lock(&lock);
    for (Dc *d = dcs; d; d = d->next)
        if ((HANDLE)d == dc) { old = d->selected; d->selected = obj; break; }
    pthread_mutex_unlock(&lock);
    return old;
}

/* Allocates zeroed pixel memory of stride * |height| bytes, rows padded to 4 bytes. */
EXPORT HANDLE CreateDIBSection(HANDLE dc, const BITMAPINFOHEADER *bi, uint32_t usage, void **bits, HANDLE section, uint32_t offset)
{
    (void)dc; (void)usage; (void)section; (void)offset;
    if (bits) *bits = NULL;
    if (!bi || bi->biWidth <= 0 || bi->biHeight == 0) return 0;
    uint32_t bpp = bi->biBitCount ? bi->biBitCount : 32;
    if (bpp > 32) return 0;
    uint64_t w = (uint64_t)bi->biWidth;
    uint64_t h = bi->biHeight < 0 ? (uint64_t)(-(int64_t)bi->biHeight) : (uint64_t)bi->biHeight;
    uint64_t stride = ((w * bpp + 31) / 32) * 4;
    uint64_t size = stride * h;
    if (size == 0 || size > ((uint64_t)1 << 32)) return 0;
    Dib *d = (Dib *)calloc(1, sizeof(Dib));
    if (!d) return 0;
    d->bits = calloc(1, (size_t)size);
    if (!d->bits) { free(d); return 0; }
    pthread_mutex_lock(&lock);
    d->next = dibs; dibs = d;
    pthread_mutex_unlock(&lock);
    if (bits) *bits = d->bits;
    return (HANDLE)d;
}

/* Frees a DIB made above; any other object (stock, pens, ...) is simply accepted. */
EXPORT BOOL DeleteObject(HANDLE obj)
{
    if (!obj) return 0;
    Dib *found = NULL;
    pthread_mutex_lock(&lock);
    for (Dib **p = &dibs; *p; p = &(*p)->next)
        if ((HANDLE)*p == obj) { found = *p; *p = found->next; break; }
    pthread_mutex_unlock(&lock);
    if (found) { free(found->bits); free(found); }
    return 1;
}

/* ------------------------------------------------------------------ layered windows */

EXPORT BOOL UpdateLayeredWindow(HANDLE h, HANDLE dst, POINT *pdst, SIZE *psize, HANDLE src, POINT *psrc,
                                uint32_t key, const void *blend, uint32_t flags)
{
    (void)h; (void)dst; (void)pdst; (void)psize; (void)src; (void)psrc; (void)key; (void)blend; (void)flags;
    return 1;
}

EXPORT BOOL UpdateLayeredWindowIndirect(HANDLE h, const void *info) { (void)h; (void)info; return 1; }

/* ------------------------------------------------------------------ shell drag and drop */

EXPORT void DragAcceptFiles(HANDLE h, BOOL accept) { (void)h; (void)accept; }
/* No drop ever carries files: the count is 0 and every name is empty. */
EXPORT uint32_t DragQueryFileW(HANDLE drop, uint32_t i, uint16_t *buf, uint32_t size)
{
    (void)drop; (void)i;
    if (buf && size > 0) buf[0] = 0;
    return 0;
}
EXPORT uint32_t DragQueryFileA(HANDLE drop, uint32_t i, char *buf, uint32_t size)
{
    (void)drop; (void)i;
    if (buf && size > 0) buf[0] = 0;
    return 0;
}
EXPORT uint32_t DragQueryFile(HANDLE drop, uint32_t i, uint16_t *buf, uint32_t size) { return DragQueryFileW(drop, i, buf, size); }
EXPORT void DragFinish(HANDLE drop) { (void)drop; }
