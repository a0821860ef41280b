/*
 * Stand-in for the modem-control lines (DTR, RTS, ...) of a real serial port.
 * .NET's SerialPort on Linux sets DTR and RTS with TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC,
 * which a pseudo-terminal refuses with ENOTTY. Loaded with LD_PRELOAD, this library keeps
 * the line bits in a variable where the real ioctl fails so; every other call passes through.
 * Build: gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_bits = 0;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...) = 0;
	va_list ap;
	int *arg;
	int ret;

	va_start(ap, request);
	arg = va_arg(ap, int *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	ret = real_ioctl(fd, request, arg);
	if (ret == -1 && errno == ENOTTY) {
		switch (request) {
		case TIOCMGET: *arg = modem_bits; return (0);
		case TIOCMSET: modem_bits = *arg; return (0);
		case TIOCMBIS: modem_bits |= *arg; return (0);
		case TIOCMBIC: modem_bits &= ~*arg; return (0);
		}
	}
	return (ret);
}
