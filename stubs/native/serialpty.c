/* Stand-in for the modem-control lines of a serial port on the ptys that socat makes for the
 * serial instrument stand-ins: preloaded into Mono (LD_PRELOAD), it answers the modem-line
 * ioctls that a pty refuses (DTR, RTS, CTS, DSR, CD) as a port with a cable attached does.
 * Every other ioctl goes to the C library unchanged. Built with gcc as libserialpty.so.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
  static int (*real_ioctl)(int, unsigned long, ...);
  va_list ap;
  void *arg;
  int result;
  va_start(ap, request);
  arg = va_arg(ap, void *);
  va_end(ap);
  if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
  result = real_ioctl(fd, request, arg);
  if (result == -1 && errno == ENOTTY
      && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
  {
    if (request == TIOCMGET) *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
    errno = 0;
    return 0;
  }
  return result;
}
