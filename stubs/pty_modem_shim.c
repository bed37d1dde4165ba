/*
 * Stand-in for the modem-control lines of a real serial port: not part of TelvaDex.
 *
 * Mono's SerialPort.Open sets DTR and RTS through the ioctls TIOCMGET, TIOCMSET, TIOCMBIS
 * and TIOCMBIC, which a pseudo-terminal refuses with ENOTTY. Loaded with LD_PRELOAD, this
 * answers just those four with success when the real call fails that way (TIOCMGET gives 0,
 * no lines set), so the unchanged library code can open one end of a socat pty pair.
 * Every other call, and every other outcome, is the real ioctl's.
 *
 *     gcc -shared -fPIC -o pty_modem_shim.so pty_modem_shim.c -ldl
 */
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
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)argument = 0;
        return 0;
    }
    return result;
}
