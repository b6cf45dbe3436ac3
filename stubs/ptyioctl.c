/*
 * Stand-in for the modem lines a pseudo-terminal lacks. Mono's SerialPort.Open reads and sets
 * the port's modem lines (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC); on a pseudo-terminal those
 * ioctls fail with ENOTTY, so the port can't open. Given in LD_PRELOAD to the process that runs
 * ZYF1Comm, this library lets the four succeed there, keeping the lines' state per process, and
 * passes every other ioctl on unchanged.
 *
 * Build: gcc -shared -fPIC -o stubs/ptyioctl.so stubs/ptyioctl.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*next)(int, unsigned long, ...);
	va_list ap;
	void *arg;
	int r;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!next)
		next = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	r = next(fd, request, arg);
	if (r == 0 || errno != ENOTTY)
		return r;
	switch (request) {
	case TIOCMGET:
		*(int *)arg = lines;
		return 0;
	case TIOCMSET:
		lines = *(int *)arg;
		return 0;
	case TIOCMBIS:
		lines |= *(int *)arg;
		return 0;
	case TIOCMBIC:
		lines &= ~*(int *)arg;
		return 0;
	}
	return r;
}
