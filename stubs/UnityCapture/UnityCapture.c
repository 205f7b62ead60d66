/* Stand-in for the native screen-capture library (the real recorder cannot be had here): it
 * keeps the two callbacks and the screen size, says when its window opens, toggles recording
 * (telling the game its frame rate, 30) and, while recording, writes one line per frame (its
 * number and game time) to capture_frames.txt in the working folder. */
#include <stdio.h>

typedef void (*start_callback)(int fps);
typedef void (*end_callback)(void);

static start_callback on_start;
static end_callback on_end;
static int width, height, recording, frames;
static FILE *file;

void RegisterCaptureStartCallback(start_callback callback) { on_start = callback; }
void RegisterCaptureEndCallback(end_callback callback) { on_end = callback; }

void StartUnityCapture(int w, int h, int openWindow)
{
	width = w;
	height = h;
	if (openWindow) {
		printf("capture: window opened, %dx%d\n", w, h);
		fflush(stdout);
	}
}

void StartStopCapture(void)
{
	recording = !recording;
	if (recording) {
		if (!file) file = fopen("capture_frames.txt", "w");
		frames = 0;
		if (file) fprintf(file, "# recording %dx%d at 30 fps\n", width, height);
		if (on_start) on_start(30);
	} else {
		if (file) fflush(file);
		if (on_end) on_end();
	}
}

void CaptureFrame(float time)
{
	if (recording && file) {
		fprintf(file, "%d %.4f\n", ++frames, time);
		fflush(file);
	}
}

/* Stops and closes without calling back: the game has freed its callbacks by now. */
void CleanUp(void)
{
	recording = 0;
	if (file) fclose(file);
	file = NULL;
}
