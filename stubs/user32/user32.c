/* Stand-in for the three user32.dll functions that QuickWindow calls. Windows' desktop is a host
   these machines lack; under Mono, DllImport("user32.dll") loads this library as libuser32.so from
   the launcher's folder. No window on this desktop carries a Win32 class, so FindWindow finds none
   and the other two do nothing. */
#include <stddef.h>

void *FindWindow(const char *class_name, const char *window_name) { return NULL; }
int ShowWindow(void *window, int command) { return 0; }
int SetForegroundWindow(void *window) { return 0; }
