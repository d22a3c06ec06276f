/*
 * Stand-in for the Windows user32.dll calls ZalteRio makes, for running under Mono on Linux
 * (X11 has no Win32 window manager API). Mono loads it in place of user32.dll through the
 * <dllmap> in 002_ZalteRio/App.config. Each call answers as a desktop without that facility:
 * no USB arrival notifications, no native cue banners, no native window list.
 */
#include <stdint.h>

typedef void *HANDLE;
typedef int (*EnumProc)(HANDLE, HANDLE);

/* Device arrival notifications: none on this host, so no handle to register. */
HANDLE RegisterDeviceNotification(HANDLE window, void *filter, uint32_t flags) { return 0; }
HANDLE RegisterDeviceNotificationW(HANDLE window, void *filter, uint32_t flags) { return 0; }
int UnregisterDeviceNotification(HANDLE handle) { return 1; }

/* Messages to native edit controls (EM_SETCUEBANNER): there are none, nothing is handled. */
intptr_t SendMessageW(HANDLE window, int msg, intptr_t wparam, const void *lparam) { return 0; }

/* The native window list is empty: Windows Forms under Mono keeps its windows to itself. */
HANDLE GetFocus(void) { return 0; }
int EnumThreadWindows(uint32_t thread, EnumProc proc, HANDLE param) { return 1; }
int IsWindowVisible(HANDLE window) { return 0; }
int GetClassName(HANDLE window, void *name, int max) { return 0; }
int GetClassNameW(HANDLE window, void *name, int max) { return 0; }
int GetWindowLong(HANDLE window, int index) { return 0; }
int GetWindowLongW(HANDLE window, int index) { return 0; }
int GetWindowRect(HANDLE window, int32_t *rect) { return 0; }
