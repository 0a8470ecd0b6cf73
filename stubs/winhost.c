/* Stand-in for the Win32 desktop off Windows: the user32, gdi32, kernel32, dwmapi and d3d11 functions
   that src/Native.cs and src/Input.cs call, over a desktop read from the file that CAPTURE_DESKTOP names
   (without it, one primary 1920x1080 monitor at 0,0). The file's leading monitor and window lines are the
   layout; the lines after them are a script that GetMessage plays on the mouse hook's thread. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t size; RECT monitor, work; uint32_t flags; uint16_t device[32]; } MONITORINFOEX;
typedef struct { POINT pt; uint32_t mouseData, flags, time; intptr_t extraInfo; } MSLLHOOKSTRUCT;
typedef struct { void *hwnd; uint32_t message; intptr_t wParam, lParam; uint32_t time; POINT pt; } MSG;
typedef struct { int32_t size, flags; void *cursor; POINT position; } CURSORINFO;
typedef struct { int32_t icon, xHotspot, yHotspot; void *mask, *color; } ICONINFO;
typedef struct { int32_t type, width, height, widthBytes; int16_t planes, bitsPixel; void *bits; } BITMAP;
typedef struct { int32_t size, width, height; int16_t planes, bitCount; } BITMAPINFOHEADER;
typedef int (*MONITORENUMPROC)(void *monitor, void *dc, RECT *rect, intptr_t data);
typedef intptr_t (*HOOKPROC)(int code, intptr_t wParam, intptr_t lParam);

enum { MAX_ITEMS = 64, MAX_STEPS = 4096, WH_MOUSE_LL = 14, WM_QUIT = 0x12, WM_MOUSEMOVE = 0x200,
       WM_LBUTTONDOWN = 0x201, WM_RBUTTONDOWN = 0x204, CURSOR_SIZE = 16 };
#define E_HANDLE ((int32_t)0x80070006)
#define E_INVALIDARG ((int32_t)0x80070057)
/* The one cursor shape's handle; its image is drawn by DrawIconEx. */
#define CURSOR ((void *)0x10003)

static RECT monitors[MAX_ITEMS];
static int monitorCount;
static struct { intptr_t id; RECT rect; int alive; } windows[MAX_ITEMS];
static int windowCount;
static struct { char kind[16]; long arg[5]; } steps[MAX_STEPS];
static int stepCount, nextStep;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posted = PTHREAD_COND_INITIALIZER;
static uint32_t quits[16];
static int quitCount;
static HOOKPROC hook;
static struct timespec due;
static POINT cursor;
static char module;

static RECT Rect(long x, long y, long w, long h) { return (RECT){ x, y, x + w, y + h }; }

static int FindWindow(intptr_t id)
{
    for (int i = 0; i < windowCount; i++) if (windows[i].id == id) return i;
    return -1;
}

__attribute__((constructor)) static void Load(void)
{
    const char *path = getenv("CAPTURE_DESKTOP");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!path) { monitors[monitorCount++] = Rect(0, 0, 1920, 1080); return; }
    if (!file) { fprintf(stderr, "CAPTURE_DESKTOP: cannot read %s\n", path); return; }
    char line[256], kind[16];
    long a[5];
    int layout = 1;
    while (fgets(line, sizeof line, file))
    {
        line[strcspn(line, "#\n")] = 0;
        int n = sscanf(line, "%15s %ld %ld %ld %ld %ld", kind, &a[0], &a[1], &a[2], &a[3], &a[4]);
        if (n < 1) continue;
        if (layout && !strcmp(kind, "monitor") && n == 5 && monitorCount < MAX_ITEMS)
            monitors[monitorCount++] = Rect(a[0], a[1], a[2], a[3]);
        else if (layout && !strcmp(kind, "window") && n == 6 && windowCount < MAX_ITEMS)
        {
            windows[windowCount].id = a[0];
            windows[windowCount].rect = Rect(a[1], a[2], a[3], a[4]);
            windows[windowCount++].alive = 1;
        }
        else if (stepCount < MAX_STEPS)
        {
            layout = 0;
            snprintf(steps[stepCount].kind, sizeof steps[0].kind, "%s", kind);
            memcpy(steps[stepCount++].arg, a, sizeof a);
        }
    }
    fclose(file);
}

int EnumDisplayMonitors(void *dc, void *clip, MONITORENUMPROC proc, intptr_t data)
{
    for (int i = 0; i < monitorCount; i++)
    {
        RECT rect = monitors[i];
        if (!proc((void *)(intptr_t)(i + 1), dc, &rect, data)) break;
    }
    return 1;
}

/* The handle is the monitor's place from 1; the first one is the primary one. */
int GetMonitorInfo(void *monitor, MONITORINFOEX *info)
{
    intptr_t index = (intptr_t)monitor - 1;
    if (index < 0 || index >= monitorCount) return 0;
    info->monitor = info->work = monitors[index];
    info->flags = index == 0;
    return 1;
}

/* The window's place, or -1 where it is unknown or closed; the caller holds the lock. */
static int LiveWindow(void *window)
{
    int i = FindWindow((intptr_t)window);
    return i >= 0 && windows[i].alive ? i : -1;
}

int IsWindow(void *window)
{
    pthread_mutex_lock(&lock);
    int alive = LiveWindow(window) >= 0;
    pthread_mutex_unlock(&lock);
    return alive;
}

int32_t DwmGetWindowAttribute(void *window, int attribute, RECT *value, int size)
{
    if (attribute != 9 || size < (int)sizeof(RECT)) return E_INVALIDARG;
    pthread_mutex_lock(&lock);
    int i = LiveWindow(window);
    if (i >= 0) *value = windows[i].rect;
    pthread_mutex_unlock(&lock);
    return i >= 0 ? 0 : E_HANDLE;
}

/* The WinRT device is the DXGI device itself, so the pointer gains a reference and comes back. */
int32_t CreateDirect3D11DeviceFromDXGIDevice(void *dxgiDevice, void **graphicsDevice)
{
    if (!dxgiDevice) return E_INVALIDARG;
    uint32_t (*addRef)(void *) = (*(uint32_t (***)(void *))dxgiDevice)[1];
    addRef(dxgiDevice);
    *graphicsDevice = dxgiDevice;
    return 0;
}

uint32_t GetCurrentThreadId(void) { return (uint32_t)gettid(); }

void *GetModuleHandle(const uint16_t *name) { return name ? NULL : &module; }

void *SetWindowsHookEx(int id, HOOKPROC proc, void *instance, uint32_t thread)
{
    if (id != WH_MOUSE_LL || !instance || thread) return NULL;
    pthread_mutex_lock(&lock);
    hook = proc;
    /* The script's waits count from the moment the hook is installed. */
    clock_gettime(CLOCK_REALTIME, &due);
    nextStep = 0;
    pthread_mutex_unlock(&lock);
    return &hook;
}

int UnhookWindowsHookEx(void *handle)
{
    if (handle != &hook) return 0;
    pthread_mutex_lock(&lock);
    hook = NULL;
    pthread_mutex_unlock(&lock);
    return 1;
}

intptr_t CallNextHookEx(void *handle, int code, intptr_t wParam, intptr_t lParam) { return 0; }

int PostThreadMessage(uint32_t thread, uint32_t message, intptr_t wParam, intptr_t lParam)
{
    if (message != WM_QUIT) return 0;
    pthread_mutex_lock(&lock);
    if (quitCount < 16) quits[quitCount++] = thread;
    pthread_cond_broadcast(&posted);
    pthread_mutex_unlock(&lock);
    return 1;
}

static int TakeQuit(uint32_t thread)
{
    for (int i = 0; i < quitCount; i++)
        if (quits[i] == thread) { quits[i] = quits[--quitCount]; return 1; }
    return 0;
}

/* Plays the script until WM_QUIT is posted to this thread, then returns 0. Mouse lines reach the hook
   from here, as a low-level hook is called while its thread waits for messages. */
int GetMessage(MSG *message, void *window, uint32_t min, uint32_t max)
{
    uint32_t self = GetCurrentThreadId();
    pthread_mutex_lock(&lock);
    while (!TakeQuit(self))
    {
        struct timespec now;
        clock_gettime(CLOCK_REALTIME, &now);
        if (now.tv_sec < due.tv_sec || (now.tv_sec == due.tv_sec && now.tv_nsec < due.tv_nsec))
        {
            pthread_cond_timedwait(&posted, &lock, &due);
            continue;
        }
        if (nextStep >= stepCount) { pthread_cond_wait(&posted, &lock); continue; }
        const char *kind = steps[nextStep].kind;
        long *a = steps[nextStep++].arg;
        if (!strcmp(kind, "wait"))
        {
            due.tv_nsec += a[0] % 1000 * 1000000;
            due.tv_sec += a[0] / 1000 + due.tv_nsec / 1000000000;
            due.tv_nsec %= 1000000000;
        }
        else if (!strcmp(kind, "window") && FindWindow(a[0]) >= 0)
            windows[FindWindow(a[0])].rect = Rect(a[1], a[2], a[3], a[4]);
        else if (!strcmp(kind, "close") && FindWindow(a[0]) >= 0)
            windows[FindWindow(a[0])].alive = 0;
        else if (hook && (!strcmp(kind, "move") || !strcmp(kind, "left") || !strcmp(kind, "right")))
        {
            HOOKPROC proc = hook;
            cursor = (POINT){ a[0], a[1] };
            MSLLHOOKSTRUCT data = { cursor, 0, 0, (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000), 0 };
            /* The hook runs managed code, so the lock is not held while it runs. */
            pthread_mutex_unlock(&lock);
            proc(0, kind[0] == 'm' ? WM_MOUSEMOVE : kind[0] == 'l' ? WM_LBUTTONDOWN : WM_RBUTTONDOWN, (intptr_t)&data);
            pthread_mutex_lock(&lock);
        }
    }
    pthread_mutex_unlock(&lock);
    memset(message, 0, sizeof *message);
    message->message = WM_QUIT;
    return 0;
}

/* GDI: a device context and a bitmap are both a Gdi; a context holds the bitmap selected into it. */
typedef struct Gdi { int32_t width, height; uint32_t *bits; struct Gdi *selected; } Gdi;

static Gdi *Bitmap(int32_t width, int32_t height)
{
    Gdi *bitmap = calloc(1, sizeof(Gdi));
    bitmap->width = width;
    bitmap->height = height;
    bitmap->bits = calloc((size_t)width * height, 4);
    return bitmap;
}

int GetCursorInfo(CURSORINFO *info)
{
    info->flags = 1;
    info->cursor = CURSOR;
    pthread_mutex_lock(&lock);
    info->position = cursor;
    pthread_mutex_unlock(&lock);
    return 1;
}

int GetIconInfo(void *icon, ICONINFO *info)
{
    if (icon != CURSOR) return 0;
    *info = (ICONINFO){ 0, 0, 0, Bitmap(CURSOR_SIZE, CURSOR_SIZE), Bitmap(CURSOR_SIZE, CURSOR_SIZE) };
    return 1;
}

int GetObject(Gdi *object, int size, BITMAP *bitmap)
{
    if (!object || size < (int)sizeof(BITMAP)) return 0;
    *bitmap = (BITMAP){ 0, object->width, object->height, object->width * 4, 1, 32, object->bits };
    return sizeof(BITMAP);
}

void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(Gdi)); }

void *CreateDIBSection(void *dc, const BITMAPINFOHEADER *header, uint32_t usage, void **bits, void *section, uint32_t offset)
{
    if (header->bitCount != 32 || header->width <= 0 || header->height == 0) return NULL;
    Gdi *bitmap = Bitmap(header->width, abs(header->height));
    *bits = bitmap->bits;
    return bitmap;
}

void *SelectObject(Gdi *dc, Gdi *object)
{
    Gdi *old = dc->selected;
    dc->selected = object;
    return old;
}

int DeleteObject(Gdi *object)
{
    if (!object) return 0;
    free(object->bits);
    free(object);
    return 1;
}

int DeleteDC(Gdi *dc) { return DeleteObject(dc); }

/* The cursor is a white triangle, opaque where x <= y and fully transparent elsewhere, drawn into
   the bitmap selected into the context (top-down rows, as the DIB sections here are). */
int DrawIconEx(Gdi *dc, int x, int y, void *icon, int width, int height, int step, void *brush, int flags)
{
    Gdi *target = dc ? dc->selected : NULL;
    if (!target || icon != CURSOR) return 0;
    for (int row = 0; row < CURSOR_SIZE && row < height && y + row < target->height; row++)
        for (int column = 0; column <= row && column < width && x + column < target->width; column++)
            if (x + column >= 0 && y + row >= 0) target->bits[(y + row) * target->width + x + column] = 0xFFFFFFFF;
    return 1;
}
