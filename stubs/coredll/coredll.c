/*
 * Stand-in for the Windows CE calls of coredll.dll that src/ makes, built into libcoredll.so,
 * which Mono loads for DllImport("coredll.dll"). Each call does the plain file or console work:
 * a device such as "DIO1:" is the file DIO1 in the working folder, the display's escapes are
 * printed to standard error.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

/* The DIO driver's read-pin control code: device 0x8007, function 0x3D, buffered, any access. */
#define IOCTL_DIO_READ_PIN 0x800700F4u

void *GetDC(void *hwnd)
{
	(void)hwnd;
	return (void *)1;
}

int ReleaseDC(void *hwnd, void *hdc)
{
	(void)hwnd; (void)hdc;
	return 1;
}

int ExtEscape(void *hdc, unsigned int escape, unsigned int inputSize, const unsigned char *input,
		int outputSize, void *output)
{
	unsigned int i;
	(void)hdc; (void)outputSize; (void)output;
	fprintf(stderr, "ExtEscape 0x%X:", escape);
	for (i = 0; i < inputSize; i++)
		fprintf(stderr, " %02X", input[i]);
	fprintf(stderr, "\n");
	return 1;
}

int AddFontResource(const char *path)
{
	if (access(path, F_OK) != 0)
		return 0;
	errno = 0;
	return 1;
}

/* The device name without its colon is opened in the working folder; -1 when it is missing. */
intptr_t CreateFileW(const char *name, unsigned int access, unsigned int share, void *security,
		unsigned int disposition, unsigned int flags, void *template)
{
	char file[256];
	size_t length = strlen(name);
	(void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template;
	if (length >= sizeof(file)) {
		errno = ENAMETOOLONG;
		return -1;
	}
	strcpy(file, name);
	if (length > 0 && file[length - 1] == ':')
		file[length - 1] = '\0';
	return open(file, O_RDONLY);
}

unsigned int SetFilePointer(intptr_t handle, int distance, int *distanceHigh, unsigned int method)
{
	(void)distanceHigh;
	return (unsigned int)lseek((int)handle, distance, (int)method);
}

unsigned int ReadFile(intptr_t handle, void *buffer, unsigned int size, unsigned int *bytesRead,
		void *overlapped)
{
	ssize_t count = read((int)handle, buffer, size);
	(void)overlapped;
	if (count < 0)
		return 0;
	*bytesRead = (unsigned int)count;
	return 1;
}

unsigned int GetLastError(void)
{
	return (unsigned int)errno;
}

/* Only the read-pin code is known: the pin's level is the byte at offset pin of the device file. */
unsigned int DeviceIoControl(intptr_t handle, unsigned int code, const unsigned char *input,
		unsigned int inputSize, unsigned char *output, unsigned int outputSize,
		unsigned int *bytesReturned, void *overlapped)
{
	(void)overlapped;
	if (code != IOCTL_DIO_READ_PIN || inputSize < 1 || outputSize < 1) {
		errno = EINVAL;
		return 0;
	}
	if (pread((int)handle, output, 1, input[0]) != 1)
		return 0;
	*bytesReturned = 1;
	return 1;
}
