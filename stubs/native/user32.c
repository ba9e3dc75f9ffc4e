/* Stand-in for Windows user32: window classes, a message-only window with a message loop, and raw input
   (keyboards and mice) fed by the host's input script through StandInRawInput. */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

typedef intptr_t (*WindowProc)(intptr_t window, uint32_t message, intptr_t wparam, intptr_t lparam);
typedef struct { uint32_t style; WindowProc proc; int32_t class_extra, window_extra; intptr_t instance, icon, cursor, background; const uint16_t *menu, *name; } WindowClass;
typedef struct { intptr_t window; uint32_t id; uintptr_t wparam; intptr_t lparam; uint32_t time; int32_t x, y; uint32_t priv; } Message;
typedef struct { uint16_t page, usage; uint32_t flags; intptr_t window; } Registration;

#define MAX 64
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posted = PTHREAD_COND_INITIALIZER;
static struct { uint16_t name[64]; WindowProc proc; } classes[MAX];
static struct { intptr_t handle; WindowProc proc; pthread_t thread; } windows[MAX];
static Registration registrations[MAX];
static int class_count, window_count, registration_count;
/* One message queue per thread, as Windows keeps them: a window's messages go to the thread that made it. */
static struct { pthread_t thread; int used, head, tail; Message items[1024]; } queues[16];
static intptr_t next_window = 0x100;
static unsigned char packets[256][64];
static uint32_t packet_sizes[256];
static int next_packet;

static int same(const uint16_t *a, const uint16_t *b) { while (*a && *a == *b) { a++; b++; } return *a == *b; }
static void copy_name(uint16_t *to, const uint16_t *from) { int i = 0; for (; from[i] && i < 63; i++) to[i] = from[i]; to[i] = 0; }
static WindowProc proc_of(intptr_t window) { for (int i = 0; i < window_count; i++) if (windows[i].handle == window) return windows[i].proc; return 0; }

static pthread_key_t queue_key;
static pthread_once_t queue_key_once = PTHREAD_ONCE_INIT;
/* A thread's queue ends with the thread (a quit message left in it must not reach a later thread that gets the same id). */
static void queue_end(void *mark)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 16; i++) if (queues[i].used && pthread_equal(queues[i].thread, pthread_self())) queues[i].used = 0;
    pthread_mutex_unlock(&lock);
}
static void queue_key_make(void) { pthread_key_create(&queue_key, queue_end); }
/* The queue of a thread; call with the lock held. */
static int queue_of(pthread_t thread)
{
    int free_slot = -1;
    pthread_once(&queue_key_once, queue_key_make);
    if (pthread_equal(thread, pthread_self())) pthread_setspecific(queue_key, (void *)1);
    for (int i = 0; i < 16; i++)
    {
        if (queues[i].used && pthread_equal(queues[i].thread, thread)) return i;
        if (!queues[i].used && free_slot < 0) free_slot = i;
    }
    if (free_slot >= 0) { queues[free_slot].used = 1; queues[free_slot].thread = thread; queues[free_slot].head = queues[free_slot].tail = 0; }
    return free_slot;
}

static void post_to(pthread_t thread, intptr_t window, uint32_t id, uintptr_t wparam, intptr_t lparam)
{
    int q = queue_of(thread);
    if (q >= 0 && (queues[q].tail + 1) % 1024 != queues[q].head)
    {
        queues[q].items[queues[q].tail] = (Message){ window, id, wparam, lparam, 0, 0, 0, 0 };
        queues[q].tail = (queues[q].tail + 1) % 1024;
    }
    pthread_cond_broadcast(&posted);
}

static void post(intptr_t window, uint32_t id, uintptr_t wparam, intptr_t lparam)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < window_count; i++)
        if (windows[i].handle == window) post_to(windows[i].thread, window, id, wparam, lparam);
    pthread_mutex_unlock(&lock);
}

uint16_t RegisterClassW(const WindowClass *wc)
{
    pthread_mutex_lock(&lock);
    uint16_t atom = 0;
    if (class_count < MAX) { copy_name(classes[class_count].name, wc->name); classes[class_count].proc = wc->proc; atom = (uint16_t)(0xC000 + class_count++); }
    pthread_mutex_unlock(&lock);
    return atom;
}
uint16_t RegisterClass(const WindowClass *wc) { return RegisterClassW(wc); }

int UnregisterClassW(const uint16_t *name, intptr_t instance)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < class_count; i++) if (same(classes[i].name, name)) { classes[i] = classes[--class_count]; pthread_mutex_unlock(&lock); return 1; }
    pthread_mutex_unlock(&lock);
    return 0;
}
int UnregisterClass(const uint16_t *name, intptr_t instance) { return UnregisterClassW(name, instance); }

intptr_t CreateWindowExW(uint32_t ex, const uint16_t *cls, const uint16_t *name, uint32_t style, int x, int y, int w, int h, intptr_t parent, intptr_t menu, intptr_t instance, intptr_t param)
{
    pthread_mutex_lock(&lock);
    intptr_t handle = 0;
    for (int i = 0; i < class_count; i++)
        if (same(classes[i].name, cls) && window_count < MAX) { handle = next_window++; windows[window_count].handle = handle; windows[window_count].thread = pthread_self(); windows[window_count++].proc = classes[i].proc; break; }
    pthread_mutex_unlock(&lock);
    return handle;
}
intptr_t CreateWindowEx(uint32_t ex, const uint16_t *cls, const uint16_t *name, uint32_t style, int x, int y, int w, int h, intptr_t parent, intptr_t menu, intptr_t instance, intptr_t param)
{ return CreateWindowExW(ex, cls, name, style, x, y, w, h, parent, menu, instance, param); }

int DestroyWindow(intptr_t window)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < window_count; i++) if (windows[i].handle == window) { windows[i] = windows[--window_count]; pthread_mutex_unlock(&lock); return 1; }
    pthread_mutex_unlock(&lock);
    return 0;
}

int GetMessageW(Message *message, intptr_t window, uint32_t min, uint32_t max)
{
    pthread_mutex_lock(&lock);
    int q = queue_of(pthread_self());
    while (queues[q].head == queues[q].tail) pthread_cond_wait(&posted, &lock);
    *message = queues[q].items[queues[q].head];
    queues[q].head = (queues[q].head + 1) % 1024;
    if (message->id == 0x12) queues[q].used = 0; /* the thread's loop ends: its queue is free again */
    pthread_mutex_unlock(&lock);
    return message->id == 0x12 ? 0 : 1; /* WM_QUIT ends the loop */
}
int GetMessage(Message *message, intptr_t window, uint32_t min, uint32_t max) { return GetMessageW(message, window, min, max); }
int TranslateMessage(const Message *message) { return 0; }
intptr_t DispatchMessageW(const Message *message)
{
    WindowProc proc = proc_of(message->window);
    return proc ? proc(message->window, message->id, (intptr_t)message->wparam, message->lparam) : 0;
}
intptr_t DispatchMessage(const Message *message) { return DispatchMessageW(message); }
intptr_t DefWindowProcW(intptr_t window, uint32_t message, intptr_t wparam, intptr_t lparam) { return 0; }
intptr_t DefWindowProc(intptr_t window, uint32_t message, intptr_t wparam, intptr_t lparam) { return 0; }
int PostMessageW(intptr_t window, uint32_t message, intptr_t wparam, intptr_t lparam) { post(window, message, (uintptr_t)wparam, lparam); return 1; }
int PostMessage(intptr_t window, uint32_t message, intptr_t wparam, intptr_t lparam) { return PostMessageW(window, message, wparam, lparam); }
void PostQuitMessage(int code)
{
    pthread_mutex_lock(&lock);
    post_to(pthread_self(), 0, 0x12, (uintptr_t)code, 0);
    pthread_mutex_unlock(&lock);
}

uint32_t GetRegisteredRawInputDevices(Registration *list, uint32_t *count, uint32_t size)
{
    pthread_mutex_lock(&lock);
    uint32_t have = (uint32_t)registration_count, result;
    if (!list || *count < have) { *count = have; result = list ? UINT32_MAX : 0; }
    else { memcpy(list, registrations, have * sizeof(Registration)); result = have; }
    pthread_mutex_unlock(&lock);
    return result;
}

int RegisterRawInputDevices(const Registration *list, uint32_t count, uint32_t size)
{
    if (size != sizeof(Registration)) return 0;
    pthread_mutex_lock(&lock);
    for (uint32_t n = 0; n < count; n++)
    {
        int found = -1;
        for (int i = 0; i < registration_count; i++) if (registrations[i].page == list[n].page && registrations[i].usage == list[n].usage) found = i;
        if (list[n].flags & 1) { if (found >= 0) registrations[found] = registrations[--registration_count]; }
        else if (found >= 0) registrations[found] = list[n];
        else if (registration_count < MAX) registrations[registration_count++] = list[n];
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

uint32_t GetRawInputData(intptr_t input, uint32_t command, void *data, uint32_t *size, uint32_t header)
{
    int index = (int)(input - 1);
    if (command != 0x10000003 || index < 0 || index >= 256 || header != 24) return UINT32_MAX;
    uint32_t need = packet_sizes[index];
    if (!data) { *size = need; return 0; }
    if (*size < need) return UINT32_MAX;
    memcpy(data, packets[index], need);
    return need;
}

intptr_t GetForegroundWindow(void) { return 1; }
uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process) { if (process) *process = window == 1 ? (uint32_t)getpid() : 0; return 1; }
int GetSystemMetrics(int index) { return index == 0 || index == 78 ? 1920 : index == 1 || index == 79 ? 1080 : 0; }
int ShowWindow(intptr_t window, int command) { return 0; }
int IsIconic(intptr_t window) { return 0; }
int GetClassNameW(intptr_t window, uint16_t *text, int capacity) { if (capacity > 0) text[0] = 0; return 0; }
int GetClassName(intptr_t window, uint16_t *text, int capacity) { return GetClassNameW(window, text, capacity); }

/* Host side: queues one raw-input packet (Windows RAWINPUT layout, 64-bit header) for the window registered for
   its usage. kind 0 mouse: flags, button flags, wheel, x, y; kind 1 keyboard: virtual key, down. */
int StandInRawInput(int64_t device, int kind, int flags, int buttons, int wheel, int x, int y, int key, int down)
{
    uint16_t usage = kind == 0 ? 2 : 6;
    intptr_t window = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < registration_count; i++) if (registrations[i].page == 1 && registrations[i].usage == usage) window = registrations[i].window;
    int index = next_packet;
    next_packet = (next_packet + 1) % 256;
    unsigned char *p = packets[index];
    memset(p, 0, 64);
    uint32_t size = kind == 0 ? 24 + 24 : 24 + 16;
    int32_t k = kind;
    memcpy(p, &k, 4); memcpy(p + 4, &size, 4); memcpy(p + 8, &device, 8);
    if (kind == 0)
    {
        uint16_t f = (uint16_t)flags, b = (uint16_t)buttons; int16_t w = (int16_t)wheel;
        memcpy(p + 24, &f, 2); memcpy(p + 28, &b, 2); memcpy(p + 30, &w, 2); memcpy(p + 36, &x, 4); memcpy(p + 40, &y, 4);
    }
    else
    {
        uint16_t f = down ? 0 : 1, v = (uint16_t)key;
        memcpy(p + 26, &f, 2); memcpy(p + 30, &v, 2);
    }
    packet_sizes[index] = size;
    pthread_mutex_unlock(&lock);
    if (!window) return 0;
    post(window, 0xff, 0, index + 1);
    return 1;
}
