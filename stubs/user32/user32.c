/*
 * Stand-in for the Windows user32.dll calls that the plugin imports, not Windows. The example's
 * build compiles it as libuser32.dll.so, the name .NET looks for on Linux for
 * DllImport("user32.dll"). Keys are down only while the example's key table says so; the game's
 * window is always in front and belongs to this process.
 */
#include <stdint.h>
#include <unistd.h>

static short keys[256];

/* The example's key command: the key is down for one frame, then up. */
void SetKeyDown(int key, int down) { keys[key & 0xFF] = down ? (short)0x8000 : 0; }

short GetAsyncKeyState(int key) { return keys[key & 0xFF]; }

/* The game's window, the only one there is. */
void *GetForegroundWindow(void) { return (void *)1; }

/* The window's thread is this process's main thread, whose id on Linux is the process id. */
uint32_t GetWindowThreadProcessId(void *window, uint32_t *processId)
{
    uint32_t owner = window ? (uint32_t)getpid() : 0;
    if (processId) *processId = owner;
    return owner;
}
