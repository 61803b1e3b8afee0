/* Stand-in fix for the host, not the project: LD_PRELOAD shim for Mono 6.8's SerialPort on a pty.
 * Mono's Open() sets the modem lines with TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which a pty refuses
 * ("Inappropriate ioctl for device"); on a tty that refuses them this makes them succeed (no lines set).
 * Build: gcc -shared -fPIC -o stubs/PtyShim/libptyshim.so stubs/PtyShim/ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real_ioctl(fd, request, arg);
    if (r < 0 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) && isatty(fd)) {
        if (request == TIOCMGET && arg) *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return r;
}
