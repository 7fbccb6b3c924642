/* Stand-in for a serial port's modem lines, used with the scale stand-in (scale.sh): loaded into the service's
   process with LD_PRELOAD. Mono's SerialPort.Open asks the port for its modem lines (ioctl TIOCMGET), which a pty
   refuses; on a pty this answers with no lines set. Every other call goes to the real ioctl. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    static int (*real_ioctl)(int, unsigned long, void *);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && request == TIOCMGET)
    {
        *(int *)arg = 0;
        return 0;
    }
    return result;
}
