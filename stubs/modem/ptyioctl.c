/*
 * LD_PRELOAD stand-in that lets Mono's SerialPort use a pty as a modem's port: setting or reading DTR/RTS
 * (TIOCMBIS, TIOCMBIC, TIOCMGET, TIOCMSET) fails on a pty with ENOTTY; here such a call succeeds doing nothing
 * (TIOCMGET gives no lines set). Every other ioctl, and these on real ports, go to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int rc;
    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (real_ioctl == NULL) real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY &&
        (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET && arg != NULL) *(int *)arg = 0;
        return 0;
    }
    return rc;
}
