/*
 * Stand-in for a real serial port's line controls, for the tests: an LD_PRELOAD library that lets
 * Mono's SerialPort open a pseudo-terminal. SerialPort sets DTR through TIOCMGET/TIOCMSET and sets
 * 250000 baud, not a standard rate, through TIOCGSERIAL/TIOCSSERIAL, and a pty has none of these.
 * Only where the real ioctl fails with ENOTTY, those requests are answered with success: no modem
 * lines set, and a zeroed struct serial_struct.
 * Build: gcc -shared -fPIC -o serial-shim.so serial-shim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <linux/serial.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result != -1 || errno != ENOTTY)
        return result;

    switch (request) {
    case TIOCMGET:
        *(int *)arg = 0;
        return 0;
    case TIOCGSERIAL:
        memset(arg, 0, sizeof(struct serial_struct));
        return 0;
    case TIOCMSET:
    case TIOCMBIS:
    case TIOCMBIC:
    case TIOCSSERIAL:
        return 0;
    }
    return result;
}
