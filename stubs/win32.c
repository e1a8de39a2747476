/*
 * win32.c - a small stand-in for the Win32 DLLs user32, gdi32, dwmapi and winmm on X11, so that
 * TelvoVex and its installer (Windows Forms programs that call those DLLs through DllImport) run
 * under Mono on Linux. The build makes one library of it and installs it as libuser32.so,
 * libgdi32.so, libdwmapi.so and libwinmm.so (see Stubs.targets), so each copy is loaded on its
 * own and none may rely on another's static data.
 *
 * user32 works on the X display named by $DISPLAY through a connection of its own, opened when a
 * function first needs it. A window handle is an X window id, as Form.Handle is under Mono's X11
 * driver: a form is a top-level X window (which carries the title) with one child window, and
 * Form.Handle is that child. Every function takes either window and works on the top-level.
 * There is no window manager: the X stacking order is the Z order, and the topmost band is kept
 * as _NET_WM_STATE_ABOVE in the top-level's _NET_WM_STATE, where other processes can read it.
 *
 * gdi32 keeps device contexts as small structs; the bitmaps are the GDI+ bitmaps that Mono's
 * Bitmap.GetHbitmap hands out (libgdiplus). dwmapi reports that there is no desktop compositor.
 * winmm's output device is a plain stand-in that plays nothing: it marks each buffer done once
 * the buffer would have finished playing.
 *
 * Nothing here prints: output from this code can crash Mono at exit.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef uintptr_t HWND;
typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;
typedef struct { int left, top, right, bottom; } RECT;

/* ---- X display ---------------------------------------------------------------------------- */

static Display *dpy;
static int x_failed;
static XErrorHandler other_handler;

/* Errors on our connection (BadWindow for a window that has gone) only mark the call failed;
   errors on any other connection (Mono's) go to the handler that was there before. */
static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { x_failed = 1; return 0; }
    return other_handler ? other_handler(d, e) : 0;
}

/* Xlib's error handler is global to the process and Mono sets its own, so ours is put in place
   only for the duration of each call (all of them run on the UI thread). */
static Display *begin(void)
{
    if (!dpy && !(dpy = XOpenDisplay(NULL))) return NULL;
    other_handler = XSetErrorHandler(on_x_error);
    x_failed = 0;
    return dpy;
}

static BOOL end(BOOL ok)
{
    XSync(dpy, False);
    ok = ok && !x_failed;
    XSetErrorHandler(other_handler);
    return ok;
}

static Atom atom(const char *name) { return XInternAtom(dpy, name, False); }

/* The top-level (child of the root) that holds the window, or 0. */
static Window top_of(Window w)
{
    Window root, parent, *kids;
    unsigned n;
    for (;;) {
        if (!w || !XQueryTree(dpy, w, &root, &parent, &kids, &n)) return 0;
        if (kids) XFree(kids);
        if (parent == root) return w;
        if (!parent) return 0;
        w = parent;
    }
}

/* The handle Windows Forms gives a top-level window: a form's only child; otherwise the window. */
static HWND handle_of(Window top)
{
    Window root, parent, *kids, handle = top;
    unsigned n;
    if (XQueryTree(dpy, top, &root, &parent, &kids, &n) && kids) {
        if (n == 1) handle = kids[0];
        XFree(kids);
    }
    return handle;
}

/* The top-levels, bottom first (X stacking order); free with XFree. */
static Window *top_levels(unsigned *n)
{
    Window root, parent, *kids = NULL;
    if (!XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, n) || !kids) *n = 0;
    return kids;
}

/* A property of format 32 (atoms, cardinals) as longs; free with XFree. */
static unsigned long *property(Window w, Atom name, Atom type, unsigned long *count)
{
    Atom actual;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    *count = 0;
    if (XGetWindowProperty(dpy, w, name, 0, 1024, False, type, &actual, &format, count, &after, &data)
        != Success || !data) return NULL;
    if (format != 32) { XFree(data); *count = 0; return NULL; }
    return (unsigned long *)data;
}

static int has_atom(Window w, const char *list, const char *value)
{
    unsigned long n, i;
    unsigned long *atoms = property(w, atom(list), XA_ATOM, &n);
    Atom wanted = atom(value);
    int found = 0;
    for (i = 0; i < n; i++) found |= atoms[i] == wanted;
    if (atoms) XFree(atoms);
    return found;
}

/* The window's title as UTF-8 (_NET_WM_NAME, else WM_NAME); free with free(). */
static char *title_of(Window w)
{
    Atom actual;
    int format;
    unsigned long n, after;
    unsigned char *data = NULL;
    char *text = NULL;
    if (XGetWindowProperty(dpy, w, atom("_NET_WM_NAME"), 0, 4096, False, atom("UTF8_STRING"), &actual,
                           &format, &n, &after, &data) != Success || !data || format != 8) {
        if (data) XFree(data);
        data = NULL;
        if (XGetWindowProperty(dpy, w, XA_WM_NAME, 0, 4096, False, AnyPropertyType, &actual, &format,
                               &n, &after, &data) != Success || format != 8) n = 0;
    }
    if (data) { text = strndup((char *)data, n); XFree(data); }
    return text;
}

/* UTF-16 (as C# passes strings with CharSet.Unicode) to UTF-8; free with free(). */
static char *utf8(const WCHAR *s)
{
    size_t n = 0, i;
    char *text, *out;
    while (s[n]) n++;
    if (!(text = out = malloc(3 * n + 1))) return NULL;
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *out++ = c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
        else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3F); *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
    }
    *out = 0;
    return text;
}

/* ---- user32: finding and reading windows -------------------------------------------------- */

/* FindWindowW: the topmost top-level whose title is `title` (the callers pass no class). Mono
   looks up the plain name first, so this is exported as FindWindow. */
HWND FindWindow(const WCHAR *class_name, const WCHAR *title)
{
    char *want = title ? utf8(title) : NULL;
    unsigned n;
    Window *tops, found = 0;
    HWND handle = 0;
    if (want && begin()) {
        tops = top_levels(&n);
        while (n-- > 0 && !found) {
            char *name = title_of(tops[n]);
            if (name && strcmp(name, want) == 0) found = tops[n];
            free(name);
        }
        if (tops) XFree(tops);
        if (found) handle = handle_of(found);
        if (!end(1)) handle = 0;
    }
    free(want);
    return handle;
}

/* Calls back with every top-level window, the topmost first, until the callback returns FALSE.
   It hands out the same handles as FindWindow (a form's Form.Handle). */
BOOL EnumWindows(BOOL (*callback)(HWND, intptr_t), intptr_t data)
{
    unsigned n, i;
    Window *tops;
    HWND *handles;
    BOOL ok = 1;
    if (!begin()) return 0;
    tops = top_levels(&n);
    handles = malloc((n + 1) * sizeof *handles);
    for (i = 0; handles && i < n; i++) handles[i] = handle_of(tops[n - 1 - i]);
    if (tops) XFree(tops);
    end(1);
    if (!handles) return 0;
    for (i = 0; i < n && ok; i++) ok = callback(handles[i], data);
    free(handles);
    return ok;
}

/* Mapped, and every window above it up to the root mapped too. */
BOOL IsWindowVisible(HWND hwnd)
{
    XWindowAttributes a;
    if (!hwnd || !begin()) return 0;
    return end(XGetWindowAttributes(dpy, hwnd, &a) && a.map_state == IsViewable);
}

/* Minimised: WM_STATE IconicState or _NET_WM_STATE_HIDDEN on the top-level. */
BOOL IsIconic(HWND hwnd)
{
    Window top;
    unsigned long n, *state;
    BOOL iconic = 0;
    if (!hwnd || !begin()) return 0;
    if ((top = top_of(hwnd))) {
        Atom wm_state = atom("WM_STATE");
        state = property(top, wm_state, wm_state, &n);
        iconic = n > 0 && state[0] == IconicState;
        if (state) XFree(state);
        iconic = iconic || has_atom(top, "_NET_WM_STATE", "_NET_WM_STATE_HIDDEN");
    }
    return end(iconic);
}

/* The top-level's outer rectangle in screen coordinates. */
BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    Window top;
    XWindowAttributes a;
    BOOL ok;
    if (!hwnd || !rect || !begin()) return 0;
    ok = (top = top_of(hwnd)) && XGetWindowAttributes(dpy, top, &a);
    if ((ok = end(ok))) {
        rect->left = a.x;
        rect->top = a.y;
        rect->right = a.x + a.width + 2 * a.border_width;
        rect->bottom = a.y + a.height + 2 * a.border_width;
    }
    return ok;
}

/* The pid of the X client that made the window (X-Resource). X knows no threads: the pid, which
   is also the id of the process's main thread, is returned as the thread id; 0 on failure. */
uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *pid)
{
    XResClientIdSpec spec = { hwnd, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    XWindowAttributes a;
    long count = 0, i;
    pid_t found = -1;
    if (pid) *pid = 0;
    if (!hwnd || !begin()) return 0;
    if (XGetWindowAttributes(dpy, hwnd, &a) && XResQueryClientIds(dpy, 1, &spec, &count, &ids) == Success) {
        for (i = 0; i < count && found == -1; i++) found = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(count, ids);
    }
    if (!end(found != -1)) return 0;
    if (pid) *pid = found;
    return found;
}

#define GWL_EXSTYLE (-20)
#define WS_EX_TOPMOST 0x8
#define WS_EX_TOOLWINDOW 0x80

/* Only GWL_EXSTYLE, and of it what X holds: topmost (_NET_WM_STATE_ABOVE) and tool window
   (Mono marks those _NET_WM_WINDOW_TYPE_UTILITY). */
int GetWindowLong(HWND hwnd, int index)
{
    Window top;
    int style = 0;
    if (!hwnd || index != GWL_EXSTYLE || !begin()) return 0;
    if ((top = top_of(hwnd))) {
        if (has_atom(top, "_NET_WM_STATE", "_NET_WM_STATE_ABOVE")) style |= WS_EX_TOPMOST;
        if (has_atom(top, "_NET_WM_WINDOW_TYPE", "_NET_WM_WINDOW_TYPE_UTILITY")) style |= WS_EX_TOOLWINDOW;
    }
    return end(1) ? style : 0;
}

/* ---- user32: changing windows ------------------------------------------------------------- */

/* Puts the window into the topmost band or takes it out, keeping the other states. */
static void set_above(Window top, int above)
{
    Atom state = atom("_NET_WM_STATE"), flag = atom("_NET_WM_STATE_ABOVE");
    unsigned long n, i, kept = 0;
    unsigned long *atoms = property(top, state, XA_ATOM, &n);
    unsigned long *list = malloc((n + 1) * sizeof *list);
    if (list) {
        for (i = 0; i < n; i++) if (atoms[i] != flag) list[kept++] = atoms[i];
        if (above) list[kept++] = flag;
        if (kept != n || above) XChangeProperty(dpy, top, state, XA_ATOM, 32, PropModeReplace, (unsigned char *)list, kept);
        free(list);
    }
    if (atoms) XFree(atoms);
}

#define HWND_TOPMOST ((HWND)-1)
#define HWND_NOTOPMOST ((HWND)-2)

/* As WindowLayers calls it (never moving or sizing): HWND_TOPMOST / HWND_NOTOPMOST move the
   window into (raising it) or out of the topmost band; another window as `after` stacks the
   window's top-level directly below that window's. */
BOOL SetWindowPos(HWND hwnd, HWND after, int x, int y, int cx, int cy, unsigned flags)
{
    Window top;
    BOOL ok = 1;
    if (!hwnd || !begin()) return 0;
    if (!(top = top_of(hwnd))) return end(0);
    if (after == HWND_TOPMOST) { set_above(top, 1); XRaiseWindow(dpy, top); }
    else if (after == HWND_NOTOPMOST) set_above(top, 0);
    else {
        XWindowChanges c;
        c.sibling = top_of(after);
        c.stack_mode = Below;
        if (!c.sibling) ok = 0;
        else if (c.sibling != top) XConfigureWindow(dpy, top, CWSibling | CWStackMode, &c);
    }
    return end(ok);
}

/* PostMessage: Mono's X11 driver takes a _SWF_PostMessageAtom ClientMessage sent to the
   handle's window as a posted Windows message for that handle. */
BOOL PostMessage(HWND hwnd, int message, intptr_t wparam, intptr_t lparam)
{
    XEvent e;
    if (!hwnd || !begin()) return 0;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = hwnd;
    e.xclient.message_type = atom("_SWF_PostMessageAtom");
    e.xclient.format = 32;
    e.xclient.data.l[0] = hwnd;
    e.xclient.data.l[1] = message;
    e.xclient.data.l[2] = wparam;
    e.xclient.data.l[3] = lparam;
    return end(XSendEvent(dpy, hwnd, False, NoEventMask, &e) != 0);
}

/* ---- gdi32 -------------------------------------------------------------------------------- */

/* A device context (GetDC's for the screen or a window, CreateCompatibleDC's in memory) holds
   only the selected bitmap: UpdateLayeredWindow, the one reader, draws straight into X. Plain
   memory, so that the user32 copy of this library can read a DC that the gdi32 copy made. */
#define DC_MAGIC 0x44433332u
typedef struct { unsigned magic; void *bitmap; } DC;

static DC *new_dc(void)
{
    DC *dc = calloc(1, sizeof *dc);
    if (dc) dc->magic = DC_MAGIC;
    return dc;
}

static DC *dc_of(void *handle) { return handle && ((DC *)handle)->magic == DC_MAGIC ? handle : NULL; }

static BOOL free_dc(void *handle)
{
    DC *dc = dc_of(handle);
    if (!dc) return 0;
    dc->magic = 0;
    free(dc);
    return 1;
}

void *GetDC(HWND hwnd) { return new_dc(); }
int ReleaseDC(HWND hwnd, void *dc) { return free_dc(dc); }
void *CreateCompatibleDC(void *dc) { return new_dc(); }
BOOL DeleteDC(void *dc) { return free_dc(dc); }

/* Returns the bitmap that was selected before (none, NULL, in a new DC). */
void *SelectObject(void *handle, void *object)
{
    DC *dc = dc_of(handle);
    void *old;
    if (!dc || !object) return NULL;
    old = dc->bitmap;
    dc->bitmap = object;
    return old;
}

/* libgdiplus, whose GpBitmap is what Mono's Bitmap.GetHbitmap returns as the HBITMAP. */
typedef struct { int x, y, width, height; } GpRect;
typedef struct {
    unsigned width, height;
    int stride, format;
    void *scan0;
    uintptr_t reserved;
    char spare[96]; /* libgdiplus (6.1) writes its longer internal form here: 84 bytes in all */
} GpBitmapData;
int GdipBitmapLockBits(void *bitmap, const GpRect *rect, unsigned flags, int format, GpBitmapData *data);
int GdipBitmapUnlockBits(void *bitmap, GpBitmapData *data);
int GdipDisposeImage(void *image);
#define ImageLockModeRead 1
#define PixelFormat32bppPARGB 0x000E200B

BOOL DeleteObject(void *bitmap) { return bitmap && GdipDisposeImage(bitmap) == 0; }

/* ---- user32: layered windows -------------------------------------------------------------- */

/* The picture goes into a child window of our own that covers the form's window and has the
   picture as its background, so the X server itself redraws it on expose; Mono still paints the
   form's background on expose, but underneath. The child selects no input, so mouse events
   pass through to the form's window. */
typedef struct layer { HWND window; Window child; int width, height; struct layer *next; } LAYER;
static LAYER *layers;

/* Whether our window still exists (it goes with the form's window), keeping the call's error
   state. */
static int alive(Window w)
{
    XWindowAttributes a;
    int failed, ok;
    XSync(dpy, False);
    failed = x_failed;
    ok = XGetWindowAttributes(dpy, w, &a);
    x_failed = failed;
    return ok;
}

static LAYER *layer_of(HWND window, int width, int height)
{
    LAYER **p, *l;
    for (l = layers; l && l->window != window; l = l->next) {}
    if (!l || !alive(l->child)) {
        for (p = &layers; (l = *p);) /* forget the layers of windows that have gone */
            if (l->window == window || !alive(l->child)) { *p = l->next; free(l); } else p = &l->next;
        if (!(l = calloc(1, sizeof *l))) return NULL;
        l->window = window;
        l->child = XCreateSimpleWindow(dpy, window, 0, 0, width, height, 0, 0, 0);
        XSetWindowBackgroundPixmap(dpy, l->child, None);
        XMapWindow(dpy, l->child);
        l->width = width;
        l->height = height;
        l->next = layers;
        layers = l;
    } else if (l->width != width || l->height != height) {
        XMoveResizeWindow(dpy, l->child, 0, 0, width, height);
        l->width = width;
        l->height = height;
    }
    return l;
}

#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_INVALID_PARAMETER 87

/* Shows the bitmap selected into `source` in the window and moves/resizes the window's
   top-level to `destination`/`size` when they are given. There is no compositor: the pixels'
   alpha is dropped, so transparent ones show dark. Mono reads errno as the last Win32 error. */
BOOL UpdateLayeredWindow(HWND hwnd, void *screen, POINT *destination, SIZE *size, void *source,
                         POINT *origin, uint32_t key, void *blend, uint32_t flags)
{
    DC *dc = dc_of(source);
    Window top;
    XWindowAttributes t, w;
    GpBitmapData bits;
    int width, height, ok = 1;
    if (!hwnd || !begin()) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
    if (!(top = top_of(hwnd)) || !XGetWindowAttributes(dpy, top, &t) || !XGetWindowAttributes(dpy, hwnd, &w)) {
        end(0);
        errno = ERROR_INVALID_WINDOW_HANDLE;
        return 0;
    }
    width = size ? size->cx : t.width;
    height = size ? size->cy : t.height;
    if (width <= 0 || height <= 0 || (source && (!dc || !dc->bitmap)) || (w.depth != 24 && w.depth != 32)) {
        end(0);
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if ((destination && (destination->x != t.x || destination->y != t.y)) || width != t.width || height != t.height)
        XMoveResizeWindow(dpy, top, destination ? destination->x : t.x, destination ? destination->y : t.y, width, height);
    if (dc) {
        GpRect r = { origin ? origin->x : 0, origin ? origin->y : 0, width, height };
        LAYER *l = layer_of(hwnd, width, height);
        ok = l && GdipBitmapLockBits(dc->bitmap, &r, ImageLockModeRead, PixelFormat32bppPARGB, &bits) == 0;
        if (ok) {
            /* The PARGB pixels (bytes B, G, R, A) are 32-bit little-endian X pixels of a 24-bit
               visual as they are; X ignores the alpha byte. */
            XImage *image = XCreateImage(dpy, w.visual, w.depth, ZPixmap, 0, bits.scan0, width, height, 32, bits.stride);
            Pixmap picture = XCreatePixmap(dpy, hwnd, width, height, w.depth);
            GC gc = XCreateGC(dpy, picture, 0, NULL);
            ok = image && image->bits_per_pixel == 32;
            if (image) {
                image->byte_order = LSBFirst;
                if (ok) XPutImage(dpy, picture, gc, image, 0, 0, 0, 0, width, height);
                image->data = NULL;
                XDestroyImage(image);
            }
            XFreeGC(dpy, gc);
            XSetWindowBackgroundPixmap(dpy, l->child, picture);
            XFreePixmap(dpy, picture);
            XClearWindow(dpy, l->child);
            GdipBitmapUnlockBits(dc->bitmap, &bits);
        }
    }
    if (!end(ok)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    return 1;
}

/* DPI awareness: X has no scaling for it to switch off, so there is nothing to change. */
BOOL SetProcessDPIAware(void) { return 1; }
BOOL SetProcessDpiAwarenessContext(intptr_t context) { return context >= -5 && context <= -1; }

/* ---- dwmapi ------------------------------------------------------------------------------- */

/* There is no desktop compositor: callers fall back to GetWindowRect. */
#define DWM_E_COMPOSITIONDISABLED ((int)0x80263001)
int DwmGetWindowAttribute(HWND hwnd, unsigned attribute, void *value, unsigned size) { return DWM_E_COMPOSITIONDISABLED; }

/* ---- winmm -------------------------------------------------------------------------------- */

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_NOTSUPPORTED 8
#define MMSYSERR_BADERRNUM 9
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34
#define WAVE_MAPPER 0xFFFFFFFFu
#define CALLBACK_TYPEMASK 0x70000
#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define WHDR_INQUEUE 0x10

typedef struct {
    uint16_t wMid, wPid;
    uint32_t vDriverVersion;
    WCHAR szPname[32];
    uint32_t dwFormats;
    uint16_t wChannels, wReserved1;
    uint32_t dwSupport;
} WAVEOUTCAPSW;

/* WAVEFORMATEX is 18 bytes; only the fields before cbSize are read. */
typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample;
} WAVEFORMAT;

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;   /* the device's queue, as in Windows */
    uintptr_t reserved;       /* while queued: when the buffer is done, CLOCK_MONOTONIC ns */
} WAVEHDR;

#define WAVEOUT_MAGIC 0x57415645u
typedef struct {
    unsigned magic;
    uint32_t bytes_per_second;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t player;
    int closing;
    WAVEHDR *head, *tail;
    uint64_t end;             /* when the last queued buffer is done */
} WAVEOUT;

static const char device_name[] = "Stand-in output (silent)";

static uint64_t now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000000000u + t.tv_nsec;
}

static WAVEOUT *device_of(void *handle) { return handle && ((WAVEOUT *)handle)->magic == WAVEOUT_MAGIC ? handle : NULL; }

static void finish(WAVEHDR *h)
{
    h->lpNext = NULL;
    __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
}

/* The device's thread: marks each queued buffer done when its time has come. */
static void *play(void *arg)
{
    WAVEOUT *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->closing) {
        if (!d->head) pthread_cond_wait(&d->wake, &d->lock);
        else if (now_ns() >= d->head->reserved) {
            WAVEHDR *h = d->head;
            if (!(d->head = h->lpNext)) d->tail = NULL;
            finish(h);
        } else {
            struct timespec due = { d->head->reserved / 1000000000u, d->head->reserved % 1000000000u };
            pthread_cond_timedwait(&d->wake, &d->lock, &due);
        }
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

uint32_t waveOutGetNumDevs(void) { return 1; }

uint32_t waveOutGetDevCaps(uintptr_t id, WAVEOUTCAPSW *caps, uint32_t size)
{
    WAVEOUTCAPSW c;
    size_t i;
    if (id != 0 && (uint32_t)id != WAVE_MAPPER) return MMSYSERR_BADDEVICEID;
    if (!caps) return MMSYSERR_INVALPARAM;
    memset(&c, 0, sizeof c);
    c.wMid = c.wPid = 0xFFFF; /* MM_UNMAPPED */
    c.vDriverVersion = 0x0100;
    for (i = 0; i < sizeof device_name; i++) c.szPname[i] = device_name[i];
    c.dwFormats = 0x000FFFFF; /* every WAVE_FORMAT_* from 1M08 to 96S16: it plays nothing anyway */
    c.wChannels = 2;
    memcpy(caps, &c, size < sizeof c ? size : sizeof c);
    return MMSYSERR_NOERROR;
}

/* Opens device 0 (also as WAVE_MAPPER) for PCM. No callbacks: callers poll WHDR_DONE. */
uint32_t waveOutOpen(void **handle, uint32_t id, const WAVEFORMAT *f, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    WAVEOUT *d;
    pthread_condattr_t clock;
    if (id != 0 && id != WAVE_MAPPER) return MMSYSERR_BADDEVICEID;
    if (!f || !handle) return MMSYSERR_INVALPARAM;
    if ((flags & CALLBACK_TYPEMASK) != 0) return MMSYSERR_NOTSUPPORTED;
    if (f->wFormatTag != 1 || f->nChannels == 0 || f->nSamplesPerSec == 0 || f->wBitsPerSample % 8 != 0 ||
        f->wBitsPerSample == 0 || f->wBitsPerSample > 32 || f->nBlockAlign != f->nChannels * f->wBitsPerSample / 8 ||
        f->nAvgBytesPerSec != f->nSamplesPerSec * f->nBlockAlign) return WAVERR_BADFORMAT;
    if (!(d = calloc(1, sizeof *d))) return MMSYSERR_NOMEM;
    d->magic = WAVEOUT_MAGIC;
    d->bytes_per_second = f->nAvgBytesPerSec;
    pthread_mutex_init(&d->lock, NULL);
    pthread_condattr_init(&clock);
    pthread_condattr_setclock(&clock, CLOCK_MONOTONIC);
    pthread_cond_init(&d->wake, &clock);
    pthread_condattr_destroy(&clock);
    if (pthread_create(&d->player, NULL, play, d) != 0) {
        pthread_cond_destroy(&d->wake);
        pthread_mutex_destroy(&d->lock);
        free(d);
        return MMSYSERR_NOMEM;
    }
    *handle = d;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(void *handle, WAVEHDR *h, uint32_t size)
{
    if (!device_of(handle)) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h || !h->lpData) return MMSYSERR_INVALPARAM;
    if (h->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    h->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(void *handle, WAVEHDR *h, uint32_t size)
{
    if (!device_of(handle)) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    if (h->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    h->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

/* Queues the buffer; it is done dwBufferLength / nAvgBytesPerSec seconds after the buffer
   before it. */
uint32_t waveOutWrite(void *handle, WAVEHDR *h, uint32_t size)
{
    WAVEOUT *d = device_of(handle);
    uint64_t start;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    if (h->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    pthread_mutex_lock(&d->lock);
    start = d->head && d->end > now_ns() ? d->end : now_ns();
    d->end = start + (uint64_t)h->dwBufferLength * 1000000000u / d->bytes_per_second;
    h->reserved = d->end;
    h->lpNext = NULL;
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    if (d->tail) d->tail->lpNext = h; else d->head = h;
    d->tail = h;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/* Stops: every queued buffer is marked done at once. */
uint32_t waveOutReset(void *handle)
{
    WAVEOUT *d = device_of(handle);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    while (d->head) {
        WAVEHDR *h = d->head;
        d->head = h->lpNext;
        finish(h);
    }
    d->tail = NULL;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutClose(void *handle)
{
    WAVEOUT *d = device_of(handle);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (d->head) { pthread_mutex_unlock(&d->lock); return WAVERR_STILLPLAYING; }
    d->closing = 1;
    d->magic = 0;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->player, NULL);
    pthread_cond_destroy(&d->wake);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutGetErrorText(uint32_t code, WCHAR *text, uint32_t length)
{
    const char *message;
    uint32_t i;
    switch (code) {
    case MMSYSERR_NOERROR: message = "No error."; break;
    case MMSYSERR_BADDEVICEID: message = "There is no output device with that id."; break;
    case MMSYSERR_INVALHANDLE: message = "That is not an open output device."; break;
    case MMSYSERR_NOMEM: message = "Out of memory."; break;
    case MMSYSERR_NOTSUPPORTED: message = "Callbacks are not supported."; break;
    case MMSYSERR_INVALPARAM: message = "A parameter is not valid."; break;
    case WAVERR_BADFORMAT: message = "Only PCM audio can be played."; break;
    case WAVERR_STILLPLAYING: message = "The buffer is still playing."; break;
    case WAVERR_UNPREPARED: message = "The buffer was not prepared."; break;
    default: return MMSYSERR_BADERRNUM;
    }
    if (!text || length == 0) return MMSYSERR_INVALPARAM;
    for (i = 0; i + 1 < length && message[i]; i++) text[i] = (unsigned char)message[i];
    text[i] = 0;
    return MMSYSERR_NOERROR;
}
