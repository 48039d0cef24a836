/*
 * Stand-in for the scale's serial cable: an LD_PRELOAD library for tests only.
 * The scale is stood in for by a pseudo-terminal pair (socat). A pseudo-terminal has no
 * modem lines, so the DTR/RTS calls that Mono's SerialPort.Open makes fail on it with
 * "Inappropriate ioctl for device". This library lets only those calls (TIOCMGET,
 * TIOCMSET, TIOCMBIS, TIOCMBIC) succeed on a pseudo-terminal, keeping the lines' state
 * in memory; every other call, and every call on another device, goes on as it is.
 * Build: gcc -shared -fPIC -o libptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int modem_lines;

/* UNIX98 pseudo-terminal slaves (/dev/pts/N) have majors 136 to 143. */
static int is_pty(int fd)
{
    struct stat st;
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int modem = request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;
    if (!modem || !is_pty(fd))
        return real_ioctl(fd, request, arg);

    int *lines = arg;
    switch (request) {
    case TIOCMGET: *lines = modem_lines; break;
    case TIOCMSET: modem_lines = *lines; break;
    case TIOCMBIS: modem_lines |= *lines; break;
    case TIOCMBIC: modem_lines &= ~*lines; break;
    }
    return 0;
}
