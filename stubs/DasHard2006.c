/*
 * Stand-in for DasHard2006.dll, the native library of the SIUDI USB-DMX boxes, which can't be
 * had here. The boxes plugged in come from the environment variable SIUDI_SERIALS (serials
 * separated by commas, instance 0 first), read at DHC_INIT. A box's output is as if cabled to
 * its inputs: a DMX-in read gives the last frame that the box sent.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define DHC_OPEN 1
#define DHC_CLOSE 2
#define DHC_DMXOUT 4
#define DHC_VERSION 7
#define DHC_DMXIN 8
#define DHC_INIT 9
#define DHC_EXIT 10
#define DHC_DMXSCODE 11
#define DHC_DMX2ENABLE 12
#define DHC_DMX2OUT 13
#define DHC_SERIAL 14
#define DHC_DMXENABLE 16
#define DHC_DMX3ENABLE 17
#define DHC_DMX3OUT 18
#define DHC_DMX2IN 19
#define DHC_DMX3IN 20

#define DHE_OK 1
#define DHE_ERROR_COMMAND -1
#define DHE_ERROR_NOTOPEN -2
#define DHE_ERROR_ALREADY_OPEN -12

#define STUB_VERSION 1
#define INSTANCES 10
#define CHANNELS 512

struct box {
	int serial; /* 0: no box on this instance */
	int open;
	int direction[3]; /* 1 output, 0 input */
	int startcode;
	unsigned char sent[3][CHANNELS]; /* what each line sent last */
	int last; /* the line that sent the box's last frame */
};

static struct box boxes[INSTANCES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void plug_in_boxes(void)
{
	const char *serials = getenv("SIUDI_SERIALS");
	memset(boxes, 0, sizeof boxes);
	for (int inst = 0; serials && *serials && inst < INSTANCES; inst++) {
		char *end;
		boxes[inst].serial = (int)strtol(serials, &end, 10);
		serials = *end == ',' ? end + 1 : end;
	}
}

static int line_of(int code, int line0, int line1, int line2)
{
	return code == line0 ? 0 : code == line1 ? 1 : code == line2 ? 2 : -1;
}

static void send_frame(struct box *b, int line, const unsigned char *frame)
{
	int changed = 0;
	for (int chan = 0; chan < CHANNELS; chan++) {
		if (frame[chan] != b->sent[line][chan]) {
			if (!changed++)
				fprintf(stderr, "SIUDI %d line %d:", b->serial, line);
			fprintf(stderr, " %d=%d", chan, frame[chan]);
		}
	}
	if (changed)
		fprintf(stderr, "\n");
	memcpy(b->sent[line], frame, CHANNELS);
	b->last = line;
}

static int command_locked(int command, int param, unsigned char *bloc)
{
	int inst = command / 100, code = command % 100, line;
	struct box *b;

	if (command == DHC_INIT) {
		plug_in_boxes();
		return DHE_OK;
	}
	if (command == DHC_EXIT) {
		memset(boxes, 0, sizeof boxes);
		return DHE_OK;
	}
	if (command == DHC_VERSION)
		return STUB_VERSION;
	if (command < 0 || inst >= INSTANCES || !boxes[inst].serial)
		return DHE_ERROR_COMMAND;
	b = &boxes[inst];
	if (code == DHC_OPEN) {
		if (b->open)
			return DHE_ERROR_ALREADY_OPEN;
		b->open = 1;
		return DHE_OK;
	}
	if (!b->open)
		return DHE_ERROR_NOTOPEN;
	if (code == DHC_CLOSE) {
		b->open = 0;
		return DHE_OK;
	}
	if (code == DHC_SERIAL)
		return b->serial;
	if (code == DHC_DMXSCODE) {
		b->startcode = param;
		return DHE_OK;
	}
	if ((line = line_of(code, DHC_DMXENABLE, DHC_DMX2ENABLE, DHC_DMX3ENABLE)) >= 0) {
		b->direction[line] = param;
		return DHE_OK;
	}
	if ((line = line_of(code, DHC_DMXOUT, DHC_DMX2OUT, DHC_DMX3OUT)) >= 0) {
		send_frame(b, line, bloc);
		return DHE_OK;
	}
	if (line_of(code, DHC_DMXIN, DHC_DMX2IN, DHC_DMX3IN) >= 0) {
		memcpy(bloc, b->sent[b->last], CHANNELS);
		return CHANNELS;
	}
	return DHE_ERROR_COMMAND;
}

int DasUsbCommand(int command, int param, unsigned char *bloc)
{
	int answer;
	pthread_mutex_lock(&lock);
	answer = command_locked(command, param, bloc);
	pthread_mutex_unlock(&lock);
	return answer;
}
