/* Part of the control-board stand-in: a pseudo-terminal has no modem-control lines, so the
 * TIOCMBIS/TIOCMBIC/TIOCMSET/TIOCMGET calls that a serial port takes (DTR and RTS are raised when
 * the board's port is opened) fail there with ENOTTY. Loaded with LD_PRELOAD by start-board.sh,
 * this answers them for a pty as a serial line with its lines up would. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && arg)
    {
        int *value = (int *)arg;
        switch (request)
        {
            case TIOCMGET: *value = lines; return 0;
            case TIOCMSET: lines = *value; return 0;
            case TIOCMBIS: lines |= *value; return 0;
            case TIOCMBIC: lines &= ~*value; return 0;
        }
    }
    return result;
}
