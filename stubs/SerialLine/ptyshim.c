/*
 * Stands for a real serial line's modem control on a pseudo-terminal.
 *
 * A pty has no modem lines, so the kernel answers TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC with
 * ENOTTY, and System.IO.Ports (which sets DTR and RTS when it opens a port) cannot open one end of
 * a socat pair. Preloaded, this library wraps ioctl: when the kernel refuses one of these requests
 * on a terminal, the lines are kept here per descriptor, as a UART keeps them, and the call succeeds.
 *
 *   gcc -shared -fPIC -o stubs/SerialLine/libptyshim.so stubs/SerialLine/ptyshim.c -ldl
 *   LD_PRELOAD=$PWD/stubs/SerialLine/libptyshim.so dotnet run --project stubs/MauiHost
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FD 4096

/* The modem-line bits (TIOCM_DTR, TIOCM_RTS, ...) set on each descriptor. */
static int lines[MAX_FD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int saved_errno = errno;
    int result = real_ioctl(fd, request, arg);
    if (result != -1 || errno != ENOTTY || fd < 0 || fd >= MAX_FD || !isatty(fd))
        return result;
    int *bits = arg;
    switch (request)
    {
    case TIOCMGET: *bits = lines[fd]; break;
    case TIOCMSET: lines[fd] = *bits; break;
    case TIOCMBIS: lines[fd] |= *bits; break;
    case TIOCMBIC: lines[fd] &= ~*bits; break;
    default: return result;
    }
    errno = saved_errno;
    return 0;
}
