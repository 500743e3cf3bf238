/* Stand-in for a serial line's modem lines, loaded with LD_PRELOAD by the test and start commands.
 * A pseudo-terminal, which stands in for the serial line, has no RTS, DTR or other modem lines and
 * refuses their ioctls with ENOTTY, so a serial port could not be opened on it. This wraps ioctl()
 * and answers those requests as a line with no signals set would. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}
