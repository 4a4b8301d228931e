//
// stand-in for the Windows calls that Mono lacks on Linux, loaded with LD_PRELOAD when Mono runs the program.
// a) the user32 calls of SingleInstanceApp: RegisterWindowMessage gives the same number for the same string,
//    PostMessage and SetForegroundWindow only report success (there are no Windows windows to reach here).
// b) an ioctl wrapper: the modem-line requests that SerialPort.Open makes (DTR, RTS) succeed on a
//    pseudo-terminal, where the kernel answers ENOTTY; all else goes to the real ioctl.
//
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int RegisterWindowMessage(const char *message)
{
    unsigned int hash = 5381;
    while (*message)
        hash = hash * 33 + (unsigned char)*message++;
    return 0xC000 + hash % 0x4000;
}

int PostMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    return 1;
}

int SetForegroundWindow(void *hwnd)
{
    return 1;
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

    int result = real_ioctl(fd, request, arg);
    if (result < 0 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
