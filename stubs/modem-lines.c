/*
 * Stand-in for a serial port's modem-control lines. A pseudo-terminal has none, and Mono's
 * SerialPort sets DTR and RTS when it opens a port, so the open fails on the socat bridge.
 * Loaded with LD_PRELOAD, this answers those ioctls from a stored set of lines when the
 * device itself refuses them; every other ioctl goes to the C library unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!next)
        next = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = next(fd, request, arg);
    if (result == -1 && (errno == EINVAL || errno == ENOTTY)) {
        switch (request) {
        case TIOCMGET: *(int *)arg = lines; return 0;
        case TIOCMSET: lines = *(int *)arg; return 0;
        case TIOCMBIS: lines |= *(int *)arg; return 0;
        case TIOCMBIC: lines &= ~*(int *)arg; return 0;
        }
    }
    return result;
}
