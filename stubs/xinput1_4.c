/* Stand-in for xinput1_4.dll, the game pad, built into libxinput1_4.so beside Launcher.exe. Pad 0's
 * state is read on each call from the file that LAUNCHER_PAD names: the buttons in hex, then the
 * left stick's X and Y. No variable, no file, or another pad gives 1167, not connected. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    unsigned packet;
    unsigned short buttons;
    unsigned char leftTrigger, rightTrigger;
    short lx, ly, rx, ry;
} State;

int XInputGetState(int user, State *state)
{
    const char *path = getenv("LAUNCHER_PAD");
    FILE *file;
    unsigned buttons = 0;
    int lx = 0, ly = 0;
    if (user != 0 || !path || !(file = fopen(path, "r"))) return 1167;
    if (fscanf(file, "%x %d %d", &buttons, &lx, &ly) < 1) buttons = 0;
    fclose(file);
    memset(state, 0, sizeof *state);
    state->buttons = (unsigned short)buttons;
    state->lx = (short)lx;
    state->ly = (short)ly;
    return 0;
}
