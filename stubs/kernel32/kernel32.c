/*
 * Stand-in for the Windows kernel32.dll call ZalteRio makes to name its own thread
 * (GetCurrentThreadId, handed to user32's EnumThreadWindows), for running under Mono on Linux.
 * Mono loads it for that one entry through the <dllmap> in 002_ZalteRio/App.config; the other
 * kernel32 calls (the machine's identity sources) are not mapped and stay absent.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/syscall.h>
#include <unistd.h>

/* The calling thread's id, as the system numbers it. */
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
