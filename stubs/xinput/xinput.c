/* STAND-IN for an XInput pad (xinput1_4.dll), so that a run here can press buttons. Mono loads
 * this as libxinput1_4.so. XInputGetState answers from the text file named by TMV_XINPUT_FILE,
 * read on every call: one line per connected slot, "slot buttons lx ly rx ry" (buttons in
 * XInput's bits, 0x1000 = A; sticks -32768..32767, up positive). A slot with no line, or no
 * file, is not connected. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct {
    uint32_t packet;
    uint16_t buttons;
    uint8_t lt, rt;
    int16_t lx, ly, rx, ry;
} XState;

#define ERROR_DEVICE_NOT_CONNECTED 1167

int XInputGetState(int index, XState *s) {
    static uint32_t packet;
    const char *name = getenv("TMV_XINPUT_FILE");
    FILE *f = name ? fopen(name, "r") : NULL;
    char line[256];
    int found = 0;
    while (f && !found && fgets(line, sizeof line, f)) {
        long slot, b, lx = 0, ly = 0, rx = 0, ry = 0;
        if (sscanf(line, "%li %li %li %li %li %li", &slot, &b, &lx, &ly, &rx, &ry) >= 2 && slot == index) {
            s->packet = ++packet; s->buttons = b; s->lt = s->rt = 0;
            s->lx = lx; s->ly = ly; s->rx = rx; s->ry = ry;
            found = 1;
        }
    }
    if (f) fclose(f);
    return found ? 0 : ERROR_DEVICE_NOT_CONNECTED;
}
