/* Stand-in for a real USB serial adapter's modem lines: Mono's SerialPort sets and reads DTR/RTS
 * with TIOCM* ioctls, which a pseudo-terminal refuses. Preloaded with LD_PRELOAD, this library
 * lets those four requests succeed as no-ops where the real call refuses them; every other call
 * goes to the real ioctl unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *argument;
    int result;
    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, argument);
    if (result < 0 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && argument)
            *(int *)argument = 0;
        errno = 0;
        return 0;
    }
    return result;
}
