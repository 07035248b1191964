/*
 * Part of the serial-scale stand-in (see bascula.sh). A pseudo-terminal has no modem lines, and
 * Mono's SerialPort sets DTR/RTS when it opens a port, which a pty refuses (ENOTTY). Loaded into the
 * POS with LD_PRELOAD, this answers those requests on a pty as a port with DSR, CTS and CD up would;
 * every other ioctl goes to the C library unchanged.
 * Build: gcc -shared -fPIC -o libttymodem.so ttymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long peticion, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, peticion);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, peticion, arg);
    if (r == -1 && errno == ENOTTY &&
        (peticion == TIOCMGET || peticion == TIOCMSET || peticion == TIOCMBIS || peticion == TIOCMBIC)) {
        if (peticion == TIOCMGET) *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        return 0;
    }
    return r;
}
