/* Stand-in for the modem-control lines of a real serial port: LD_PRELOAD shim for Mono's
   System.IO.Ports on a pty. libMonoPosixHelper's set_signal/get_signals use TIOCMGET and
   TIOCMSET, which fail (ENOTTY/EINVAL) on a pty; when one of the TIOCM* requests fails on a
   terminal it returns 0 instead (TIOCMGET answers DTR|RTS|CTS|DSR|CD). All else passes through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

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
