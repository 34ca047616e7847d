/* Stand-in for the modem-control lines of a real serial port: LD_PRELOAD shim for Mono's
   System.IO.Ports on a pty. libMonoPosixHelper's set_signal/get_signals use TIOCMGET and
   TIOCMSET, which fail (ENOTTY/EINVAL) on a pty; when one of the TIOCM* requests fails on a
   terminal it returns 0 instead (TIOCMGET answers DTR|RTS|CTS|DSR|CD). An output flush on a
   pty leaves the written bytes for the phone (tcflush below). All else passes through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>
#include <stdio.h>
#include <string.h>
#include <termios.h>

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int r, e;

    va_start(ap, req);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    if (!real) {
        errno = ENOSYS;
        return -1;
    }
    r = real(fd, req, arg);
    if (r != -1 || (req != TIOCMGET && req != TIOCMSET && req != TIOCMBIS && req != TIOCMBIC))
        return r;
    e = errno;
    if (!isatty(fd)) {
        errno = e;
        return r;
    }
    if (req == TIOCMGET && arg)
        *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
    errno = e;
    return 0;
}

/* A USB serial link has sent what was written by the time the app discards its output buffer;
   on a pty those bytes still wait for the phone to read them, so an output flush leaves them. */
int tcflush(int fd, int queue)
{
    static int (*real)(int, int);
    char link[32], path[64];
    ssize_t n;

    if (!real)
        real = (int (*)(int, int))dlsym(RTLD_NEXT, "tcflush");
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    n = readlink(link, path, sizeof path - 1);
    if (n > 0 && (path[n] = 0, strncmp(path, "/dev/pts/", 9) == 0) && (queue == TCOFLUSH || queue == TCIOFLUSH)) {
        if (queue == TCOFLUSH)
            return 0;
        queue = TCIFLUSH;
    }
    return real(fd, queue);
}
