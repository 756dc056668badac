/*
 * Stand-in for a serial port's modem lines, loaded with LD_PRELOAD. Mono's SerialPort.Open
 * sets DTR and RTS with ioctl, and a pseudo-terminal, which has no modem lines, refuses that
 * with ENOTTY. This ioctl lets TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed there
 * (TIOCMGET reads no line set) and passes every other call through unchanged.
 * Build: gcc -shared -fPIC -o stubs/modem-lines.so stubs/modem-lines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	void *arg;
	int result;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);
	if (real_ioctl == NULL)
	{
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	}
	result = real_ioctl(fd, request, arg);
	if (result == -1 && errno == ENOTTY &&
		(request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
	{
		if (request == TIOCMGET)
		{
			*(int *)arg = 0;
		}
		return 0;
	}
	return result;
}
