/* Stand-in for Windows xinput1_4: no controller is connected. */
#include <stdint.h>

uint32_t XInputGetState(uint32_t index, void *state) { return 1167; /* ERROR_DEVICE_NOT_CONNECTED */ }
