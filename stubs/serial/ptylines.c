/*
 * Stand-in for a serial port's modem-control lines (DTR, RTS, CTS, DSR, CD, RI) on a
 * pseudo-terminal, for the tests under Mono on Linux. A pty carries bytes but has no modem
 * lines, so the TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC ioctls that Mono's SerialPort makes when it
 * opens a port or sets DtrEnable/RtsEnable fail there with ENOTTY. Loaded with LD_PRELOAD into
 * the test host only: on a pty those ioctls keep the line state here, one state per pty (by
 * device number); every other ioctl, and every ioctl on anything else, goes to the real one.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

#define SLOTS 64
static dev_t dev_of[SLOTS];
static int lines_of[SLOTS];
static int used;
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;

static int is_pty(int fd, dev_t *d)
{
    struct stat st;
    if (fstat(fd, &st) != 0 || !S_ISCHR(st.st_mode)) return 0;
    unsigned int m = major(st.st_rdev);
    *d = st.st_rdev;
    return (m >= 136 && m <= 143) || st.st_rdev == makedev(5, 2);   /* /dev/pts/N or /dev/ptmx */
}

static int *slot(dev_t d)
{
    for (int i = 0; i < used; i++) if (dev_of[i] == d) return &lines_of[i];
    if (used == SLOTS) return 0;
    dev_of[used] = d;
    lines_of[used] = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;                /* a device on the far end */
    return &lines_of[used++];
}

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    dev_t d;
    if ((req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC) && is_pty(fd, &d)) {
        pthread_mutex_lock(&gate);
        int *l = slot(d), *v = (int *)arg;
        if (l && v) {
            if (req == TIOCMGET) *v = *l;
            else if (req == TIOCMSET) *l = *v;
            else if (req == TIOCMBIS) *l |= *v;
            else *l &= ~*v;
        }
        pthread_mutex_unlock(&gate);
        if (!l || !v) { errno = EINVAL; return -1; }
        return 0;
    }
    return real(fd, req, arg);
}
