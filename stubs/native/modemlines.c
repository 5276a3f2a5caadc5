/* Stand-in for a serial port's modem lines, loaded with LD_PRELOAD.
 * A pseudo-terminal (socat PTY) has no DTR/RTS lines: its TIOCMBIS, TIOCMBIC, TIOCMSET and TIOCMGET
 * ioctls fail with ENOTTY, and Mono's SerialPort then refuses to open it. Where the real call
 * fails so, this lets it succeed (TIOCMGET reports no line set); every other call is the real one.
 * Build: gcc -shared -fPIC -o libmodemlines.so modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY
        && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return rc;
}
