/*
 * Stand-in for a serial port's modem lines and serial info on a pseudo-terminal.
 * Mono's SerialPort.Open sets DTR and RTS (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) and, for a
 * speed with no termios constant, the serial info (TIOCGSERIAL, TIOCSSERIAL); a pseudo-terminal
 * refuses them all. Put in LD_PRELOAD, this wraps ioctl: for just those requests, when the real
 * call fails, it answers success (no modem lines set, a zeroed serial info).
 * Build: gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <linux/serial.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result != -1)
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
