/* Stand-in for Windows' user32.dll and gdi32.dll, built as libuser32.so for running MouseWalk under
 * Mono and X11. It holds exactly the entry points that Native and SiteRabbit import:
 * - the taskbar is a 40 px strip along the bottom of the X screen ("Shell_TrayWnd"), with the
 *   notification area ("TrayNotifyWnd") as its right 200 px;
 * - the cursor is the X pointer; RegisterRawInputDevices starts a thread that posts WM_INPUT to the
 *   registered window whenever the pointer moves, through Mono's _SWF_PostMessageAtom;
 * - UpdateLayeredWindow paints the bitmap selected into the source DC (a libgdiplus GpBitmap, which
 *   is what Mono's GetHbitmap hands back) onto the X window, blended over a plain taskbar colour.
 * setup.sh links it with -z nodelete, since Mono may unload it at exit while the pointer thread runs. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define TASKBAR ((void *)0x7a5b01)
#define NOTIFY ((void *)0x7a5b02)
#define TASKBAR_HEIGHT 40
#define NOTIFY_WIDTH 200
#define WM_INPUT 0x00FF

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { uint16_t page, usage; uint32_t flags; void *target; } RAWINPUTDEVICE;
typedef struct { uint32_t type, size; void *device; uintptr_t wparam; } RAWINPUTHEADER;
typedef struct { void *bitmap; } DC;

static Display *display, *watcher;
static XErrorHandler mono_errors;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Window target;
static int watching;

static Display *shared_display(void) {
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

static void screen_size(int *width, int *height) {
    Display *d = shared_display();
    *width = d ? DisplayWidth(d, DefaultScreen(d)) : 1920;
    *height = d ? DisplayHeight(d, DefaultScreen(d)) : 1080;
}

void *FindWindowA(const char *class_name, const char *window_name) {
    return class_name && strcmp(class_name, "Shell_TrayWnd") == 0 ? TASKBAR : NULL;
}
void *FindWindow(const char *class_name, const char *window_name) { return FindWindowA(class_name, window_name); }

void *FindWindowExA(void *parent, void *after, const char *class_name, const char *window_name) {
    return parent == TASKBAR && class_name && strcmp(class_name, "TrayNotifyWnd") == 0 ? NOTIFY : NULL;
}
void *FindWindowEx(void *parent, void *after, const char *class_name, const char *window_name) { return FindWindowExA(parent, after, class_name, window_name); }

int IsWindowVisible(void *window) { return window == TASKBAR || window == NOTIFY; }

int GetWindowRect(void *window, RECT *rect) {
    int width, height;
    if (window != TASKBAR && window != NOTIFY) return 0;
    pthread_mutex_lock(&lock);
    screen_size(&width, &height);
    pthread_mutex_unlock(&lock);
    rect->left = window == NOTIFY ? width - NOTIFY_WIDTH : 0;
    rect->top = height - TASKBAR_HEIGHT;
    rect->right = width;
    rect->bottom = height;
    return 1;
}

unsigned int GetDpiForWindow(void *window) { return 96; }
void *GetForegroundWindow(void) { return NULL; }
void *GetShellWindow(void) { return NULL; }
int SetWindowPos(void *window, void *after, int x, int y, int cx, int cy, unsigned int flags) { return 1; }
int DestroyIcon(void *icon) { return 1; }

int GetCursorPos(POINT *point) {
    Window root, child;
    int x, y, wx, wy, ok = 0;
    unsigned int mask;
    pthread_mutex_lock(&lock);
    Display *d = shared_display();
    if (d && XQueryPointer(d, DefaultRootWindow(d), &root, &child, &x, &y, &wx, &wy, &mask)) {
        point->x = x; point->y = y; ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Errors on this file's own connections (a window that closed meanwhile) are ignored here; others
 * go on to Mono's handler, which must not be entered from the watcher thread. */
static int ignore_own_errors(Display *d, XErrorEvent *error) {
    return d == display || d == watcher || !mono_errors ? 0 : mono_errors(d, error);
}

/* Polls the pointer on a connection of its own and posts WM_INPUT when it has moved. */
static void *watch_pointer(void *unused) {
    Display *d = watcher;
    Atom post = XInternAtom(d, "_SWF_PostMessageAtom", False);
    int last_x = -1, last_y = -1;
    for (;;) {
        Window root, child;
        int x, y, wx, wy;
        unsigned int mask;
        if (XQueryPointer(d, DefaultRootWindow(d), &root, &child, &x, &y, &wx, &wy, &mask) && (x != last_x || y != last_y)) {
            if (last_x >= 0) {
                XEvent event;
                memset(&event, 0, sizeof event);
                event.xclient.type = ClientMessage;
                event.xclient.window = target;
                event.xclient.message_type = post;
                event.xclient.format = 32;
                event.xclient.data.l[0] = (long)target;
                event.xclient.data.l[1] = WM_INPUT;
                event.xclient.data.l[2] = 0;
                event.xclient.data.l[3] = 1;
                XSendEvent(d, target, False, NoEventMask, &event);
                XFlush(d);
            }
            last_x = x; last_y = y;
        }
        usleep(10000);
    }
    return NULL;
}

int RegisterRawInputDevices(RAWINPUTDEVICE *devices, unsigned int count, unsigned int size) {
    pthread_t thread;
    if (count < 1 || !devices[0].target) return 0;
    target = (Window)(uintptr_t)devices[0].target;
    if (!watching) {
        pthread_mutex_lock(&lock);
        shared_display();
        pthread_mutex_unlock(&lock);
        if (!(watcher = XOpenDisplay(NULL))) return 0;
        mono_errors = XSetErrorHandler(ignore_own_errors);
        if (pthread_create(&thread, NULL, watch_pointer, NULL) != 0) return 0;
        pthread_detach(thread);
        watching = 1;
    }
    return 1;
}

/* Each posted input is a mouse packet: the header and an empty RAWMOUSE of 24 bytes. */
unsigned int GetRawInputData(void *input, unsigned int command, void *data, unsigned int *size, unsigned int header_size) {
    unsigned int needed = header_size + 24;
    if (!data) { *size = needed; return 0; }
    if (*size < needed) return (unsigned int)-1;
    memset(data, 0, needed);
    ((RAWINPUTHEADER *)data)->type = 0;
    ((RAWINPUTHEADER *)data)->size = needed;
    return needed;
}

void *GetDC(void *window) { return (void *)1; }
int ReleaseDC(void *window, void *dc) { return 1; }
void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(DC)); }
int DeleteDC(void *dc) { free(dc); return 1; }

void *SelectObject(void *dc, void *object) {
    void *old = ((DC *)dc)->bitmap;
    ((DC *)dc)->bitmap = object;
    return old;
}

static void *gdiplus(const char *name) {
    static void *library;
    if (!library) library = dlopen("libgdiplus.so.0", RTLD_LAZY);
    return library ? dlsym(library, name) : NULL;
}

int DeleteObject(void *object) {
    int (*dispose)(void *) = gdiplus("GdipDisposeImage");
    return object && dispose && dispose(object) == 0;
}

int UpdateLayeredWindow(void *window, void *screen, POINT *location, POINT *size, void *source, POINT *origin, uint32_t key, void *blend, uint32_t flags) {
    int (*get_pixel)(void *, int, int, uint32_t *) = gdiplus("GdipBitmapGetPixel");
    void *bitmap = source ? ((DC *)source)->bitmap : NULL;
    const uint32_t taskbar = 0x202830;
    if (!get_pixel || !bitmap || !size || size->x <= 0 || size->y <= 0) return 0;
    pthread_mutex_lock(&lock);
    Display *d = shared_display();
    if (!d) { pthread_mutex_unlock(&lock); return 0; }
    int width = size->x, height = size->y;
    uint32_t *pixels = malloc((size_t)width * height * 4);
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) {
            uint32_t argb = 0, out = 0;
            get_pixel(bitmap, x, y, &argb);
            unsigned int alpha = argb >> 24;
            for (int shift = 0; shift < 24; shift += 8) {
                unsigned int over = (argb >> shift) & 255, under = (taskbar >> shift) & 255;
                out |= ((over * alpha + under * (255 - alpha)) / 255) << shift;
            }
            pixels[y * width + x] = out;
        }
    XImage *image = XCreateImage(d, DefaultVisual(d, DefaultScreen(d)), 24, ZPixmap, 0, (char *)pixels, width, height, 32, 0);
    GC gc = XCreateGC(d, (Window)(uintptr_t)window, 0, NULL);
    XPutImage(d, (Window)(uintptr_t)window, gc, image, 0, 0, 0, 0, width, height);
    XFreeGC(d, gc);
    XDestroyImage(image);
    XFlush(d);
    pthread_mutex_unlock(&lock);
    return 1;
}
