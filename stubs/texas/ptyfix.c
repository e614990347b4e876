/*
 * ptyfix: LD_PRELOAD library, stand-in for the modem-control lines of a real USB serial port
 * (the Texas incubators' COMn). Mono's SerialPort.Open sets DTR/RTS with TIOCMGET/TIOCMSET,
 * which a pseudo-terminal refuses (ENOTTY/EINVAL); on a tty this answers those requests from a
 * per-descriptor line state instead. It also maps '\' to '/' in chdir, because IncubadoraTexas
 * starts wupdater.exe with a Windows-style working directory ("/usr/bin\").
 * Build: make -C stubs  ->  stubs/build/libptyfix.so ; use: LD_PRELOAD=<that path> mono ...
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define MAX_FDS 4096

static int lines[MAX_FDS];   /* DTR/RTS as the program last set them */

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
    {
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }
    int r = real_ioctl(fd, request, arg);
    int err = errno;
    if (r == -1 && (err == ENOTTY || err == EINVAL) && fd >= 0 && fd < MAX_FDS && isatty(fd))
    {
        int *bits = (int *)arg;
        switch (request)
        {
            case TIOCMGET:
                /* the other end of the pty (the stand-in) is always there: CTS, DSR and CD on */
                *bits = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
                return 0;
            case TIOCMSET:
                lines[fd] = *bits & (TIOCM_DTR | TIOCM_RTS);
                return 0;
            case TIOCMBIS:
                lines[fd] |= *bits & (TIOCM_DTR | TIOCM_RTS);
                return 0;
            case TIOCMBIC:
                lines[fd] &= ~*bits;
                return 0;
        }
    }
    errno = err;
    return r;
}

int chdir(const char *path)
{
    static int (*real_chdir)(const char *);
    char fixed[PATH_MAX];
    if (!real_chdir)
    {
        real_chdir = (int (*)(const char *))dlsym(RTLD_NEXT, "chdir");
    }
    if (strchr(path, '\\') && strlen(path) < sizeof(fixed))
    {
        strcpy(fixed, path);
        for (char *p = fixed; *p; p++)
        {
            if (*p == '\\')
            {
                *p = '/';
            }
        }
        path = fixed;
    }
    return real_chdir(path);
}
