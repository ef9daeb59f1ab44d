/* Stand-in for the Windows user32 functions that WindowTitle.cs calls: the Player has no window, so this keeps the one
   window's title that the game sets, and the Player reads it back (PlayerWindow.cs). Player.csproj builds it with the
   machine's C compiler as libuser32.dll.so, the name .NET probes for "user32.dll" on Linux. */
#include <stdint.h>

static int window;
static uint16_t title[256];

void *GetActiveWindow(void) { return &window; }

int SetWindowTextW(void *hwnd, const uint16_t *text)
{
    int i = 0;
    if (hwnd != &window) return 0;
    for (; text && text[i] && i < 255; i++) title[i] = text[i];
    title[i] = 0;
    return 1;
}

int GetWindowTextW(void *hwnd, uint16_t *buffer, int max)
{
    int i = 0;
    if (hwnd != &window || max <= 0) return 0;
    for (; title[i] && i < max - 1; i++) buffer[i] = title[i];
    buffer[i] = 0;
    return i;
}
