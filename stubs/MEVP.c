/*
 * Stand-in for MEVP.dll, the library that drives the Magic 3D Easy View visualizer, which can't
 * be had here. It starts no program: what the visualizer is told (started, the language, each
 * changed channel of a universe, closed) is appended, a line each, to EasyView.log in the folder
 * that it was started from. It checks no password.
 */
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define MEVP_VERSION 12
#define MEVP_NB_UNIVERSES 4
#define MEVP_DMX_MAX_CHANNEL 512
#define MEVP_CLOSE_VISUALIZER 0
#define MEVP_SET_LANGUAGE 1

static int running;
static int language;
static char folder[PATH_MAX];
static unsigned char universes[MEVP_NB_UNIVERSES][MEVP_DMX_MAX_CHANNEL];

static void tell(const char *format, ...)
{
	char path[PATH_MAX + 16];
	FILE *log;
	va_list args;

	snprintf(path, sizeof path, "%s/EasyView.log", folder);
	if (!(log = fopen(path, "a")))
		return;
	va_start(args, format);
	vfprintf(log, format, args);
	va_end(args);
	fclose(log);
}

int DasMevGetVersion(void)
{
	return MEVP_VERSION;
}

int DasMevStart(const char *controller, const char *password)
{
	if (!getcwd(folder, sizeof folder))
		return 0;
	running = 1;
	memset(universes, 0, sizeof universes);
	tell("started by %s\n", controller);
	return 1;
}

int DasMevIsOpened(void)
{
	return running;
}

int DasMevClose(void)
{
	int was_running = running;
	if (running)
		tell("closed\n");
	running = 0;
	return was_running;
}

int DasMevCommand(int type, int param)
{
	if (!running)
		return 0;
	if (type == MEVP_CLOSE_VISUALIZER)
		return DasMevClose();
	if (type == MEVP_SET_LANGUAGE) {
		language = param;
		tell("language %d\n", language);
		return 1;
	}
	return 0;
}

int DasMevWriteDmx(int universe, const unsigned char *frame)
{
	char line[MEVP_DMX_MAX_CHANNEL * 8 + 32];
	int length = 0;
	if (!running || universe < 0 || universe >= MEVP_NB_UNIVERSES)
		return 0;
	for (int chan = 0; chan < MEVP_DMX_MAX_CHANNEL; chan++) {
		if (frame[chan] != universes[universe][chan])
			length += sprintf(line + length, " %d=%d", chan, frame[chan]);
	}
	if (length)
		tell("universe %d:%s\n", universe, line);
	memcpy(universes[universe], frame, MEVP_DMX_MAX_CHANNEL);
	return 1;
}
