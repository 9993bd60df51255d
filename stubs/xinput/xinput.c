/*
 * Stand-in for the XInput device API (xinput1_4.dll) on machines without Windows or a pad.
 * XInputGetState answers for pad 0 from the state a test sets with XInputStubSetState, and
 * ERROR_DEVICE_NOT_CONNECTED for every pad until a state is set.
 * Built by the test project with gcc into its output folder as xinput1_4.dll.
 */
#include <pthread.h>
#include <stdint.h>

#define ERROR_SUCCESS 0
#define ERROR_DEVICE_NOT_CONNECTED 1167

/* Same layout as GamepadInput.XINPUT_STATE / XINPUT_GAMEPAD */
typedef struct {
    uint16_t wButtons;
    uint8_t bLeftTrigger;
    uint8_t bRightTrigger;
    int16_t sThumbLX;
    int16_t sThumbLY;
    int16_t sThumbRX;
    int16_t sThumbRY;
} XINPUT_GAMEPAD;

typedef struct {
    uint32_t dwPacketNumber;
    XINPUT_GAMEPAD Gamepad;
} XINPUT_STATE;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int connected;
static XINPUT_STATE pad;

/* Connects pad 0 and sets its buttons and left trigger in one step. */
void XInputStubSetState(uint16_t buttons, uint8_t leftTrigger)
{
    pthread_mutex_lock(&lock);
    connected = 1;
    pad.dwPacketNumber++;
    pad.Gamepad.wButtons = buttons;
    pad.Gamepad.bLeftTrigger = leftTrigger;
    pthread_mutex_unlock(&lock);
}

uint32_t XInputGetState(uint32_t userIndex, XINPUT_STATE *state)
{
    uint32_t result = ERROR_DEVICE_NOT_CONNECTED;
    pthread_mutex_lock(&lock);
    if (userIndex == 0 && connected) {
        *state = pad;
        result = ERROR_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return result;
}
