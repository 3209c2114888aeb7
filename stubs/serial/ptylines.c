/*
 * Stand-in for a serial line's modem-control signals (DTR, RTS, ...) and transmitter, for running
 * and testing the terminal here over a socat pty pair, which stands in for the serial cable.
 *
 * Mono's SerialPort sets DTR and RTS when it opens a port, through the TIOCMGET/TIOCMSET
 * (and TIOCMBIS/TIOCMBIC) ioctls. A pty has no such lines and answers ENOTTY, so Open fails with
 * "Inappropriate ioctl for device". Preloaded (LD_PRELOAD) into mono, this library answers those
 * ioctls on a pty from a signal word kept per file descriptor: what was set is what is read back.
 *
 * A pty also has no transmitter: what the terminal writes waits in the pty until socat reads it,
 * where a UART would already be shifting it out. SerialComm discards its output buffer
 * (SerialPort.DiscardOutBuffer, i.e. tcflush TCOFLUSH) as each operation completes, right after
 * the last byte (a typed line's CR) was written, so on a pty that byte was sometimes lost. On a pty
 * the output flush leaves what was already written; an input flush still flushes.
 *
 * Every other call, and these on any other device, go to the C library unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

#define MAX_FDS 4096

/* The modem-control signal word of each pty file descriptor. */
static int signals[MAX_FDS];

/* True for the pty ends socat makes (Unix 98 pty slaves, majors 136 to 143). */
static int is_pty(int fd)
{
    struct stat st;
    return fd >= 0 && fd < MAX_FDS && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        && is_pty(fd)) {
        int *bits = arg;
        switch (request) {
        case TIOCMGET: *bits = signals[fd]; break;
        case TIOCMSET: signals[fd] = *bits; break;
        case TIOCMBIS: signals[fd] |= *bits; break;
        case TIOCMBIC: signals[fd] &= ~*bits; break;
        }
        return 0;
    }
    return real_ioctl(fd, request, arg);
}

int tcflush(int fd, int queue)
{
    static int (*real_tcflush)(int, int);
    if (!real_tcflush)
        real_tcflush = (int (*)(int, int))dlsym(RTLD_NEXT, "tcflush");

    if (queue != TCIFLUSH && is_pty(fd)) {
        if (queue == TCOFLUSH)
            return 0;
        queue = TCIFLUSH;
    }
    return real_tcflush(fd, queue);
}
