/* STAND-IN for Windows' user32.dll, which Mono can't find on Linux: the window calls of the plug-in's Front.cs.
   There is no Win32 window manager here, so there is no foreground window and the calls only report success.
   Built into libuser32.so beside the program (Win32.targets); Mono finds it by the library's name. */
#include <stdint.h>

void *GetForegroundWindow(void) { return 0; }
uint32_t GetWindowThreadProcessId(void *window, void *pid) { return 0; }
int AttachThreadInput(uint32_t attach, uint32_t attachTo, int doAttach) { return 0; }
int SetForegroundWindow(void *window) { return 1; }
int BringWindowToTop(void *window) { return 1; }
int ShowWindow(void *window, int command) { return 1; }
int SetWindowPos(void *window, void *after, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
intptr_t SetWindowLongPtr(void *window, int index, intptr_t value) { return 0; }
int32_t SetWindowLong(void *window, int index, int32_t value) { return 0; }
void keybd_event(uint8_t key, uint8_t scan, uint32_t flags, uintptr_t extra) { }
