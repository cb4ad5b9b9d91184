/*
 * Stand-in for the modem-control lines of a real serial port, preloaded (LD_PRELOAD) into the till
 * and the tests. The serial devices' stand-ins are socat pseudo-terminals, which have no modem
 * lines: Linux refuses their ioctls with ENOTTY, and Mono's SerialPort.Open, which always sets RTS,
 * then fails. On a terminal they are taken as done, with every line reading low.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);
    int result = real(fd, request, argument);
    if (result == -1 && errno == ENOTTY
            && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET) *(int *)argument = 0;
        return 0;
    }
    return result;
}
