/* Stand-in for Windows xinput1_4: four controller slots whose state the host's input script sets (padN lines)
   through StandInPad; a slot that was never connected, or was disconnected, reports no controller. */
#include <pthread.h>
#include <stdint.h>

typedef struct { uint32_t packet; uint16_t buttons; uint8_t lt, rt; int16_t lx, ly, rx, ry; } State;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static State pads[4];
static int connected[4];

uint32_t XInputGetState(uint32_t index, State *state)
{
    if (index > 3) return 160; /* ERROR_BAD_ARGUMENTS */
    pthread_mutex_lock(&lock);
    int on = connected[index];
    if (on) *state = pads[index];
    pthread_mutex_unlock(&lock);
    return on ? 0 : 1167; /* ERROR_DEVICE_NOT_CONNECTED */
}

/* Host side: sets a slot's whole state; each change is a new packet. */
int StandInPad(int index, int on, int buttons, int lt, int rt, int lx, int ly, int rx, int ry)
{
    if (index < 0 || index > 3) return 0;
    pthread_mutex_lock(&lock);
    connected[index] = on;
    State *s = &pads[index];
    *s = (State){ s->packet + 1, (uint16_t)buttons, (uint8_t)lt, (uint8_t)rt, (int16_t)lx, (int16_t)ly, (int16_t)rx, (int16_t)ry };
    pthread_mutex_unlock(&lock);
    return 1;
}
