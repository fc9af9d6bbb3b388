/*
 * Stand-in for the Windows calls of the program (hid, setupapi, kernel32, user32) and for the
 * USB HID programmer behind them. It is not the real hardware: it lets the C# program run here,
 * under Mono, exactly as it does on Windows. Built by the Makefile beside it into one shared
 * library, linked under the names Mono looks for (libhid.so, libsetupapi.so, libkernel32.so,
 * libuser32.so).
 *
 * One programmer is attached, unless HIDSTUB_NONE is set to a non-empty value. It holds a
 * 128 KiB main-chip image and three 64 KiB SPI banks, all 0xFF when new, and a 512-byte block
 * buffer. Reports are 8 bytes each way: request [0] report id, [1] opcode, [2] data length,
 * [3..7] data; reply [0] report id, [1] opcode, [2] state (0, ready, or HIDSTUB_STATE where it is
 * set), [3..7] data.
 * PROGRAM_SUBMCU_FINISHED writes the image, up to its highest programmed block, to the file
 * HIDSTUB_MCU (default mcu-image.bin); PROGRAM_SPI_FINISH writes the three banks to HIDSTUB_SPI
 * (default spi-banks.bin). Each programmed block, each finish and PROGRAM_MCU print a line on
 * stderr, or on the file HIDSTUB_LOG where it is set.
 */
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define REPORT_SIZE 8
#define BLOCK_SIZE 512
#define IMAGE_SIZE 0x20000
#define BANK_SIZE 0x10000
#define BANKS 3

/* The ids CUSB.DEVICE_ID looks for in a device path. */
static const char device_path[] =
	"\\\\?\\hid#vid_0000&pid_0000#stub#{4d1e55b2-f16f-11cf-88cb-001111000030}";

static unsigned char image[IMAGE_SIZE];
static unsigned char spi[BANKS][BANK_SIZE];
static unsigned char block[BLOCK_SIZE];
static unsigned block_index;
static unsigned image_blocks; /* one past the highest programmed block */
static int is_new = 1;
static unsigned char reply[REPORT_SIZE];

typedef struct { unsigned d1; unsigned short d2, d3; unsigned char d4[8]; } GUID;
typedef struct { int cbSize; GUID guid; int flags; void *reserved; } SP_DEVICE_INTERFACE_DATA;

static int attached(void)
{
	const char *none = getenv("HIDSTUB_NONE");
	return none == NULL || *none == '\0';
}

static void say(const char *fmt, ...)
{
	const char *name = getenv("HIDSTUB_LOG");
	FILE *f = name ? fopen(name, "a") : stderr;
	va_list ap;
	if (f == NULL)
		f = stderr;
	va_start(ap, fmt);
	vfprintf(f, fmt, ap);
	va_end(ap);
	fputc('\n', f);
	if (f == stderr)
		fflush(f);
	else
		fclose(f);
}

static void save(const char *var, const char *fallback, const void *data, size_t size)
{
	const char *name = getenv(var);
	FILE *f = fopen(name ? name : fallback, "wb");
	if (f == NULL)
		return;
	fwrite(data, 1, size, f);
	fclose(f);
	say("saved %zu bytes to %s", size, name ? name : fallback);
}

/* hid */
void HidD_GetHidGuid(GUID *guid)
{
	GUID hid = { 0x4d1e55b2, 0xf16f, 0x11cf, { 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
	*guid = hid;
}

/* setupapi: one interface, the programmer's */
void *SetupDiGetClassDevs(const GUID *guid, void *enumerator, void *parent, int flags)
{
	return (void *)1;
}

int SetupDiEnumDeviceInterfaces(void *set, void *info, const GUID *guid, int index,
	SP_DEVICE_INTERFACE_DATA *data)
{
	if (index != 0 || !attached()) {
		errno = ENOENT;
		return 0;
	}
	data->guid = *guid;
	return 1;
}

int SetupDiGetDeviceInterfaceDetail(void *set, SP_DEVICE_INTERFACE_DATA *data, char *detail,
	int size, int *required, void *info)
{
	int need = 4 + (int)sizeof device_path;
	if (required != NULL)
		*required = need;
	if (detail == NULL || size < need) {
		errno = ENOSPC;
		return 0;
	}
	memcpy(detail + 4, device_path, sizeof device_path);
	return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
	return 1;
}

/* user32 */
void *RegisterDeviceNotification(void *window, void *filter, int flags)
{
	return (void *)1;
}

/* kernel32: the programmer's handle and its reports */
void *CreateFile(const char *name, unsigned access, unsigned share, void *security,
	unsigned disposition, unsigned flags, void *tmpl)
{
	if (!attached() || strcmp(name, device_path) != 0) {
		errno = ENOENT;
		return (void *)-1;
	}
	return (void *)1;
}

int CloseHandle(void *handle)
{
	return 1;
}

int WriteFile(void *handle, const unsigned char *req, int size, int *done, void *overlapped)
{
	const unsigned char *data = req + 3;
	const char *state = getenv("HIDSTUB_STATE");
	unsigned len = req[2];
	if (is_new) {
		memset(image, 0xFF, sizeof image);
		memset(spi, 0xFF, sizeof spi);
		is_new = 0;
	}
	memset(reply, 0, sizeof reply);
	reply[1] = req[1];
	reply[2] = state ? (unsigned char)atoi(state) : 0;
	switch (req[1]) {
	case 0x03: /* RESET_BLOCK_INDEX */
	case 0x31: /* RESET_SUBMCU_BLOCK_IDX */
		block_index = 0;
		break;
	case 0x04: /* WRITE_BLOCK_DATA */
	case 0x32: /* WRITE_SUBMCU_BLOCK_DATA */
		if (len <= REPORT_SIZE - 3 && block_index + len <= BLOCK_SIZE) {
			memcpy(block + block_index, data, len);
			block_index += len;
		}
		break;
	case 0x33: /* PROGRAM_SUBMCU_BLOCK n */
		memcpy(image + data[0] * BLOCK_SIZE, block, BLOCK_SIZE);
		if (data[0] + 1u > image_blocks)
			image_blocks = data[0] + 1u;
		say("PROGRAM_SUBMCU_BLOCK %u", data[0]);
		break;
	case 0x34: /* PROGRAM_SUBMCU_FINISHED */
		say("PROGRAM_SUBMCU_FINISHED");
		save("HIDSTUB_MCU", "mcu-image.bin", image, image_blocks * BLOCK_SIZE);
		break;
	case 0x05: /* PROGRAM_SPI_BLOCK page, bank */
		if (data[1] < BANKS) {
			memcpy(spi[data[1]] + data[0] * 256, block, 256);
			say("PROGRAM_SPI_BLOCK page %u bank %u", data[0], data[1]);
		}
		break;
	case 0x06: /* PROGRAM_SPI_FINISH */
		say("PROGRAM_SPI_FINISH");
		save("HIDSTUB_SPI", "spi-banks.bin", spi, sizeof spi);
		break;
	case 0x10: /* COMMAND_VERSION */
		reply[3] = image[0];
		break;
	case 0x40: /* PROGRAM_MCU */
		say("PROGRAM_MCU %.*s", (int)(len <= REPORT_SIZE - 3 ? len : REPORT_SIZE - 3), (const char *)data);
		break;
	}
	*done = size;
	return 1;
}

int ReadFile(void *handle, unsigned char *buf, int size, int *done, void *overlapped)
{
	int n = size < REPORT_SIZE ? size : REPORT_SIZE;
	memcpy(buf, reply, n);
	*done = n;
	return 1;
}
