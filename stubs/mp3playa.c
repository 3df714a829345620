/* Stand-in for the device's native player library mp3playa.dll, built as libmp3playa.so.
   It plays no sound: it takes the bytes at their playing time (16000 bytes a second, 128 kbit/s)
   as a device with a full queue does, keeps the volume, and, when MP3PLAYA_LOG names a file,
   appends a line for each call to it. */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

static int volume = 100;

static void logCall(const char *format, int value)
{
	const char *path = getenv("MP3PLAYA_LOG");
	FILE *file;
	if (path == NULL || (file = fopen(path, "a")) == NULL)
	{
		return;
	}
	fprintf(file, format, value);
	fclose(file);
}

int mpInit(void)
{
	logCall("init\n", 0);
	return 1;
}

void mpClose(int instance)
{
	logCall("close\n", 0);
}

int mpEnqueue(int instance, const unsigned char *buffer, int size)
{
	logCall("enqueue %d\n", size);
	usleep(size * 1000000LL / 16000);
	return 1;
}

int mpVolume(int instance, int value)
{
	volume = value;
	logCall("volume %d\n", value);
	return volume;
}
