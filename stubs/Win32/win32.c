/* Stand-in for the Win32 user32.dll and dwmapi.dll entry points that Galrivio imports, which do
 * not exist under Mono. Galrivio.exe.config maps both DLL names to this library, which the Mono
 * build compiles (src/Galrivio.csproj). The X11 window system has no Win32 window list, glass
 * frame or native caption drag, so each call answers as Win32 does when it has nothing to act on. */

typedef int (*enum_windows_proc)(void *hwnd, void *lparam);

int SetProcessDPIAware(void) { return 1; }

/* No Win32 top-level windows exist, so the callback is never called. */
int EnumWindows(enum_windows_proc proc, void *lparam) { return 1; }

unsigned GetWindowThreadProcessId(void *hwnd, unsigned *pid) { if (pid) *pid = 0; return 0; }

int IsWindowVisible(void *hwnd) { return 0; }

int ShowWindow(void *hwnd, int cmd) { return 0; }

int SetForegroundWindow(void *hwnd) { return 0; }

int ReleaseCapture(void) { return 1; }

/* A message to a window this library does not own is not handled: the result is 0. */
void *SendMessageW(void *hwnd, unsigned msg, void *wparam, void *lparam) { return 0; }

/* E_NOTIMPL: no desktop window manager attribute can be set. */
int DwmSetWindowAttribute(void *hwnd, int attribute, const void *value, int size) { return (int)0x80004001; }
