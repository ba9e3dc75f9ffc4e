/* Stand-in for the Steam client library that MelneRen ships in Native/ (flat API, manual callback dispatch, Remote Play
   direct input, Steam Input): Remote Play Together guests, their keyboard and mouse events and the overlay come from
   the host's input script (guestN and steam lines) through StandInGuest, StandInGuestEvent and StandInOverlay. */
#include <pthread.h>
#include <stdint.h>
#include <string.h>

typedef struct { uint32_t session; int32_t type; union { struct { uint8_t absolute; float x, y; int32_t dx, dy; } motion; int32_t button; struct { int32_t direction; float amount; } wheel; struct { int32_t scancode; uint32_t modifiers, keycode; } key; char padding[56]; }; } Event;
_Static_assert(sizeof(Event) == 64, "64-byte events");
typedef struct { int32_t user, id; uint8_t *data; int32_t size; } Callback;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uint32_t guests[16];
static int guest_count, direct_input;
static Event events[4096];
static int head, tail;
static uint8_t overlay[64];
static int overlay_head, overlay_tail, taken = -1;
static char remote_play, steam_input; /* the interfaces' objects: only their addresses matter */

int32_t SteamAPI_InitFlat(char *error) { if (error) error[0] = 0; return 0; }
void SteamAPI_Shutdown(void) {}
int32_t SteamAPI_GetHSteamPipe(void) { return 1; }
int32_t SteamAPI_GetHSteamUser(void) { return 1; }
void SteamAPI_ManualDispatch_Init(void) {}
void SteamAPI_ManualDispatch_RunFrame(int32_t pipe) {}

/* Callbacks: only the overlay's (id 331, one byte: open) are posted. */
uint8_t SteamAPI_ManualDispatch_GetNextCallback(int32_t pipe, Callback *message)
{
    pthread_mutex_lock(&lock);
    int have = overlay_head != overlay_tail;
    if (have) { taken = overlay_head; *message = (Callback){ pipe, 331, &overlay[taken], 1 }; }
    pthread_mutex_unlock(&lock);
    return (uint8_t)have;
}
void SteamAPI_ManualDispatch_FreeLastCallback(int32_t pipe)
{
    pthread_mutex_lock(&lock);
    if (taken >= 0) { overlay_head = (taken + 1) % 64; taken = -1; }
    pthread_mutex_unlock(&lock);
}

void *SteamInternal_FindOrCreateUserInterface(int32_t user, const char *version)
{
    return version && !strcmp(version, "STEAMREMOTEPLAY_INTERFACE_VERSION004") ? &remote_play : 0;
}

static int guest_index(uint32_t session) { for (int i = 0; i < guest_count; i++) if (guests[i] == session) return i; return -1; }

uint32_t SteamAPI_ISteamRemotePlay_GetSessionCount(void *self) { pthread_mutex_lock(&lock); uint32_t n = (uint32_t)guest_count; pthread_mutex_unlock(&lock); return n; }
uint32_t SteamAPI_ISteamRemotePlay_GetSessionID(void *self, int32_t index)
{
    pthread_mutex_lock(&lock);
    uint32_t id = index >= 0 && index < guest_count ? guests[index] : 0;
    pthread_mutex_unlock(&lock);
    return id;
}
uint8_t SteamAPI_ISteamRemotePlay_BSessionRemotePlayTogether(void *self, uint32_t session) { pthread_mutex_lock(&lock); int i = guest_index(session); pthread_mutex_unlock(&lock); return i >= 0; }
uint8_t SteamAPI_ISteamRemotePlay_BEnableRemotePlayTogetherDirectInput(void *self) { pthread_mutex_lock(&lock); direct_input = 1; pthread_mutex_unlock(&lock); return 1; }
void SteamAPI_ISteamRemotePlay_DisableRemotePlayTogetherDirectInput(void *self) { pthread_mutex_lock(&lock); direct_input = 0; head = tail; pthread_mutex_unlock(&lock); }
uint8_t SteamAPI_ISteamRemotePlay_ShowRemotePlayTogetherUI(void *self) { return 1; }

uint32_t SteamAPI_ISteamRemotePlay_GetInput(void *self, Event *out, uint32_t capacity)
{
    uint32_t n = 0;
    pthread_mutex_lock(&lock);
    while (n < capacity && head != tail) { out[n++] = events[head]; head = (head + 1) % 4096; }
    pthread_mutex_unlock(&lock);
    return n;
}

/* Guest cursors are not drawn here, so showing or hiding one changes nothing. */
void SteamAPI_ISteamRemotePlay_SetMouseVisibility(void *self, uint32_t session, uint8_t visible) {}

static void queue(Event e) { if (direct_input && (tail + 1) % 4096 != head) { events[tail] = e; tail = (tail + 1) % 4096; } }

/* Moving a guest's cursor shows up as that guest's next absolute motion. */
void SteamAPI_ISteamRemotePlay_SetMousePosition(void *self, uint32_t session, float x, float y)
{
    pthread_mutex_lock(&lock);
    int i = guest_index(session);
    if (i >= 0) { Event e = { session, 1 }; e.motion.absolute = 1; e.motion.x = x; e.motion.y = y; queue(e); }
    pthread_mutex_unlock(&lock);
}

/* Steam Input: no guest has a Steam controller, so no gamepad slot belongs to a session. */
void *SteamAPI_SteamInput_v007(void) { return &steam_input; }
uint8_t SteamAPI_ISteamInput_Init(void *self, uint8_t explicit_frames) { return 1; }
uint8_t SteamAPI_ISteamInput_Shutdown(void *self) { return 1; }
void SteamAPI_ISteamInput_RunFrame(void *self, uint8_t reserved) {}
uint64_t SteamAPI_ISteamInput_GetControllerForGamepadIndex(void *self, int32_t index) { return 0; }
uint32_t SteamAPI_ISteamInput_GetRemotePlaySessionID(void *self, uint64_t handle) { return 0; }

/* Host side: a guest joins (on 1) or leaves (on 0) the Remote Play Together session. */
int StandInGuest(uint32_t session, int on)
{
    pthread_mutex_lock(&lock);
    int i = guest_index(session), done = 1;
    if (on && i < 0 && guest_count < 16) guests[guest_count++] = session;
    else if (!on && i >= 0) { for (; i < guest_count - 1; i++) guests[i] = guests[i + 1]; guest_count--; }
    else done = 0;
    pthread_mutex_unlock(&lock);
    return done;
}

/* Host side: one input event of a guest. type 1 motion (value: absolute; x, y normalized from the top left, or
   dx, dy), 2/3 mouse button down/up (value 1 left, 2 right), 4 wheel (value 1 up, 2 down; x notches), 5/6 key
   down/up (value: HID usage). Events queue only while direct input is enabled, for connected guests. */
int StandInGuestEvent(uint32_t session, int type, int value, float x, float y, int dx, int dy)
{
    pthread_mutex_lock(&lock);
    int i = guest_index(session), queued = i >= 0 && direct_input;
    Event e = { session, type };
    if (type == 1) { e.motion.absolute = (uint8_t)value; e.motion.x = x; e.motion.y = y; e.motion.dx = dx; e.motion.dy = dy; }
    else if (type == 4) { e.wheel.direction = value; e.wheel.amount = x; }
    else if (type == 5 || type == 6) e.key.scancode = value;
    else e.button = value;
    if (queued) queue(e);
    pthread_mutex_unlock(&lock);
    return queued;
}

/* Host side: the Steam overlay opens (1) or closes (0). */
int StandInOverlay(int open)
{
    pthread_mutex_lock(&lock);
    int next = (overlay_tail + 1) % 64, done = next != overlay_head;
    if (done) { overlay[overlay_tail] = (uint8_t)(open != 0); overlay_tail = next; }
    pthread_mutex_unlock(&lock);
    return done;
}
