/* Stand-in for the maker's camera library CamKitNeo: webcam capture, recording cameras to video
   files and playing such files back in step. No webcam can be had here: the devices are synthetic
   cameras whose BGR24 frames show a moving bright patch and the frame number, delivered on a thread
   per started device. Recording writes uncompressed AVI (RIFF, 24-bit bottom-up DIB rows) and
   playback reads such files back.

   Threads: no call waits on a running callback. A device thread ends by itself once its last
   callback is removed, a stopped playback loop ends by itself after its current round, and a file
   camera is freed when neither its opener nor a loop holds it any more. */
#include "skeleton.h"
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <threads.h>
#include <time.h>
#ifdef _WIN32
#include <windows.h>
#endif

#ifdef _MSC_VER
#define THREAD_LOCAL __declspec(thread)
#else
#define THREAD_LOCAL _Thread_local
#endif

typedef void (*FrameArrivedCallback)(void *camera, GetFrameFunc frameGetter, void *user);
typedef void (*FramesArrivedCallback)(int32_t count, void **cameras, GetFrameFunc frameGetter, void *user);
typedef void (*DeviceWatcherCallback)(void);

#define MAX_LISTENERS 16
#define DEVICE_COUNT 3

typedef struct
{
    FrameArrivedCallback callback;
    void *user;
} Listener;

typedef struct
{
    FILE *file;
    int width, height, fps;
    int committed;
    uint32_t frames, capacity;
    uint32_t *offsets;
} AviWriter;

typedef struct
{
    const char *id;
    const char *capabilities;
    int width, height, fps;
    Listener listeners[MAX_LISTENERS];
    int listenerCount;
    int threadRunning;
    int64_t frame;
    AviWriter *writer;
} Device;

typedef struct
{
    FILE *file;
    int width, height;
    double fps;
    int frameCount, capacity;
    long *offsets;
    int topDown;
    int current, decoded;
    unsigned char *pixels, *row;
    Listener listeners[MAX_LISTENERS];
    int listenerCount;
    int refs;
} Playback;

typedef struct
{
    Playback **cameras;
    int count;
    double fps;
    int stopped, paused, refresh;
} Loop;

#define CAPABILITIES "320x240@30\n640x480@30\n640x480@15"

static Device devices[DEVICE_COUNT] = {
    {.id = "Synthetic Camera@synthetic-0", .capabilities = CAPABILITIES},
    {.id = "Synthetic Camera@synthetic-1", .capabilities = CAPABILITIES},
    {.id = "Synthetic Camera@synthetic-2", .capabilities = CAPABILITIES},
};
static const char *cameraNames = "Synthetic Camera@synthetic-0\nSynthetic Camera@synthetic-1\nSynthetic Camera@synthetic-2";

/* lock guards the devices, listeners, file cameras and the loop; ioLock guards file reads and
   writes. Neither is held while a callback runs; lock may be taken inside ioLock, never the other
   way round. */
static mtx_t lock, ioLock;
static once_flag initOnce = ONCE_FLAG_INIT;
static FramesArrivedCallback framesArrived;
static DeviceWatcherCallback deviceWatcher;
static Loop *activeLoop;
static double position;

/* The frames a thread renders of the live devices: valid until the same thread renders that device
   again, so a callback's frame stays valid while it runs. */
static THREAD_LOCAL unsigned char *threadFrames[DEVICE_COUNT];
static THREAD_LOCAL size_t threadFrameSizes[DEVICE_COUNT];

static void Init(void)
{
    mtx_init(&lock, mtx_plain);
    mtx_init(&ioLock, mtx_plain);
}

static double Now(void)
{
    struct timespec ts;
    timespec_get(&ts, TIME_UTC);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void SleepSeconds(double seconds)
{
    if (seconds <= 0)
        return;
    struct timespec ts;
    ts.tv_sec = (time_t)seconds;
    ts.tv_nsec = (long)((seconds - (double)ts.tv_sec) * 1e9);
    thrd_sleep(&ts, NULL);
}

/* Sleeps until the next tick; a thread that fell more than a tick behind starts again from now. */
static void WaitTick(double *next, double period)
{
    *next += period;
    double now = Now();
    if (*next < now - period)
        *next = now;
    SleepSeconds(*next - now);
}

static FILE *OpenFile(const char *path, const char *mode)
{
#ifdef _WIN32
    wchar_t wpath[MAX_PATH * 4], wmode[8];
    if (!MultiByteToWideChar(CP_UTF8, 0, path, -1, wpath, MAX_PATH * 4) || !MultiByteToWideChar(CP_UTF8, 0, mode, -1, wmode, 8))
        return NULL;
    return _wfopen(wpath, wmode);
#else
    return fopen(path, mode);
#endif
}

static void FreeThreadFrames(void)
{
    for (int i = 0; i < DEVICE_COUNT; i++)
    {
        free(threadFrames[i]);
        threadFrames[i] = NULL;
        threadFrameSizes[i] = 0;
    }
}

static Device *FindDevice(const char *id)
{
    for (int i = 0; id && i < DEVICE_COUNT; i++)
        if (strcmp(devices[i].id, id) == 0)
            return &devices[i];
    return NULL;
}

static int IsDevice(const void *camera)
{
    return (const Device *)camera >= devices && (const Device *)camera < devices + DEVICE_COUNT;
}

/* True when entry is one of the '\n'-separated entries of list. */
static int HasEntry(const char *list, const char *entry)
{
    size_t length = strlen(entry);
    for (const char *p = list; length > 0 && *p;)
    {
        const char *end = strchr(p, '\n');
        size_t n = end ? (size_t)(end - p) : strlen(p);
        if (n == length && strncmp(p, entry, n) == 0)
            return 1;
        p += n + (end ? 1 : 0);
    }
    return 0;
}

static void AddListener(Listener *listeners, int *count, FrameArrivedCallback callback, void *user)
{
    for (int i = 0; i < *count; i++)
        if (listeners[i].callback == callback && listeners[i].user == user)
            return;
    if (*count < MAX_LISTENERS)
        listeners[(*count)++] = (Listener){callback, user};
}

static void RemoveListener(Listener *listeners, int *count, FrameArrivedCallback callback, void *user)
{
    for (int i = 0; i < *count; i++)
        if (listeners[i].callback == callback && listeners[i].user == user)
        {
            listeners[i] = listeners[--*count];
            return;
        }
}

static int HasListener(const Listener *listeners, int count, FrameArrivedCallback callback, void *user)
{
    for (int i = 0; i < count; i++)
        if (listeners[i].callback == callback && listeners[i].user == user)
            return 1;
    return 0;
}

/* ---- Synthetic frames ---- */

/* 3 x 5 digits, the top row in the highest bits. */
static const uint16_t digitFont[10] = {
    0x7B6F, 0x2C97, 0x73E7, 0x73CF, 0x5BC9, 0x79CF, 0x79EF, 0x7249, 0x7BEF, 0x7BCF,
};

static void FillRect(unsigned char *buf, int w, int h, int x0, int y0, int x1, int y1, unsigned char b, unsigned char g, unsigned char r)
{
    x0 = x0 < 0 ? 0 : x0;
    y0 = y0 < 0 ? 0 : y0;
    x1 = x1 > w ? w : x1;
    y1 = y1 > h ? h : y1;
    for (int y = y0; y < y1; y++)
        for (int x = x0; x < x1; x++)
        {
            unsigned char *p = buf + ((size_t)y * w + x) * 3;
            p[0] = b;
            p[1] = g;
            p[2] = r;
        }
}

/* A dark backdrop tinted by camera, a white patch that moves with time and the frame number. */
static void RenderFrame(unsigned char *buf, int w, int h, int camera, int64_t frame, int fps)
{
    for (int y = 0; y < h; y++)
    {
        unsigned char shade = (unsigned char)(20 + 40 * y / h);
        for (int x = 0; x < w; x++)
        {
            unsigned char *p = buf + ((size_t)y * w + x) * 3;
            p[0] = (unsigned char)(shade + 30 * camera);
            p[1] = shade;
            p[2] = (unsigned char)(shade + 30 * (DEVICE_COUNT - 1 - camera));
        }
    }

    double t = (double)frame / fps;
    int size = h / 6;
    int cx = (int)(w / 2 + (w / 2 - size) * sin(t * (0.7 + 0.2 * camera)));
    int cy = (int)(h / 2 + (h / 2 - size) * sin(t * 1.1 + camera));
    FillRect(buf, w, h, cx - size / 2, cy - size / 2, cx + size / 2, cy + size / 2, 255, 255, 255);

    char digits[24];
    int scale = h / 80 > 2 ? h / 80 : 2;
    snprintf(digits, sizeof digits, "%lld", (long long)frame);
    for (int d = 0; digits[d]; d++)
        for (int bit = 0; bit < 15; bit++)
            if (digitFont[digits[d] - '0'] & (0x4000 >> bit))
            {
                int x = 8 + (d * 4 + bit % 3) * scale, y = 8 + (bit / 3) * scale;
                FillRect(buf, w, h, x, y, x + scale, y + scale, 0, 160, 255);
            }
}

/* Renders the device's current frame into this thread's buffer for it. */
static DecodedFrame DeviceFrame(Device *dev)
{
    DecodedFrame frame = {0};
    int index = (int)(dev - devices);
    mtx_lock(&lock);
    int w = dev->width, h = dev->height, fps = dev->fps;
    int64_t number = dev->frame;
    mtx_unlock(&lock);
    if (w <= 0 || h <= 0 || fps <= 0)
        return frame;

    size_t size = (size_t)w * h * 3;
    if (threadFrameSizes[index] < size)
    {
        unsigned char *buf = realloc(threadFrames[index], size);
        if (!buf)
            return frame;
        threadFrames[index] = buf;
        threadFrameSizes[index] = size;
    }
    RenderFrame(threadFrames[index], w, h, index, number, fps);
    frame.buffer = threadFrames[index];
    frame.width = w;
    frame.height = h;
    return frame;
}

/* ---- AVI files ---- */

#define AVI_HEADER_SIZE 224 /* up to the first chunk of the movi list */
#define MOVI_FOURCC_OFFSET 220

static void Put32(unsigned char *p, uint32_t v)
{
    p[0] = (unsigned char)v;
    p[1] = (unsigned char)(v >> 8);
    p[2] = (unsigned char)(v >> 16);
    p[3] = (unsigned char)(v >> 24);
}

static void Put16(unsigned char *p, uint16_t v)
{
    p[0] = (unsigned char)v;
    p[1] = (unsigned char)(v >> 8);
}

static uint32_t Get32(const unsigned char *p)
{
    return p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24;
}

static uint32_t DibStride(int width)
{
    return ((uint32_t)width * 3 + 3) & ~3u;
}

/* RIFF 'AVI ' with hdrl (avih, strl: strh vids + strf BITMAPINFOHEADER 24-bit BI_RGB) and the head
   of the movi list. */
static void WriteAviHeader(AviWriter *writer, uint32_t riffSize, uint32_t moviSize)
{
    unsigned char h[AVI_HEADER_SIZE] = {0};
    uint32_t frameSize = DibStride(writer->width) * writer->height;

    memcpy(h, "RIFF", 4);
    Put32(h + 4, riffSize);
    memcpy(h + 8, "AVI LIST", 8);
    Put32(h + 16, 192);
    memcpy(h + 20, "hdrlavih", 8);
    Put32(h + 28, 56);
    Put32(h + 32, 1000000u / writer->fps);
    Put32(h + 36, frameSize * writer->fps);
    Put32(h + 44, 0x10); /* AVIF_HASINDEX */
    Put32(h + 48, writer->frames);
    Put32(h + 56, 1);
    Put32(h + 60, frameSize);
    Put32(h + 64, writer->width);
    Put32(h + 68, writer->height);

    memcpy(h + 88, "LIST", 4);
    Put32(h + 92, 116);
    memcpy(h + 96, "strlstrh", 8);
    Put32(h + 104, 56);
    memcpy(h + 108, "vidsDIB ", 8);
    Put32(h + 128, 1);
    Put32(h + 132, writer->fps);
    Put32(h + 140, writer->frames);
    Put32(h + 144, frameSize);
    Put32(h + 148, 0xFFFFFFFFu);
    Put16(h + 160, (uint16_t)writer->width);
    Put16(h + 162, (uint16_t)writer->height);

    memcpy(h + 164, "strf", 4);
    Put32(h + 168, 40);
    Put32(h + 172, 40);
    Put32(h + 176, writer->width);
    Put32(h + 180, writer->height); /* positive: bottom-up rows */
    Put16(h + 184, 1);
    Put16(h + 186, 24);
    Put32(h + 192, frameSize);

    memcpy(h + 212, "LIST", 4);
    Put32(h + 216, moviSize);
    memcpy(h + 220, "movi", 4);

    fseek(writer->file, 0, SEEK_SET);
    fwrite(h, 1, sizeof h, writer->file);
}

/* Writes a top-down BGR24 frame as one '00db' chunk of bottom-up, 4-byte aligned rows. */
static void WriteAviFrame(AviWriter *writer, const unsigned char *pixels)
{
    uint32_t stride = DibStride(writer->width), rowBytes = (uint32_t)writer->width * 3;
    unsigned char chunk[8], pad[3] = {0};

    if (writer->frames == writer->capacity)
    {
        uint32_t capacity = writer->capacity ? writer->capacity * 2 : 256;
        uint32_t *offsets = realloc(writer->offsets, capacity * sizeof *offsets);
        if (!offsets)
            return;
        writer->offsets = offsets;
        writer->capacity = capacity;
    }

    fseek(writer->file, 0, SEEK_END);
    writer->offsets[writer->frames++] = (uint32_t)ftell(writer->file) - MOVI_FOURCC_OFFSET;
    memcpy(chunk, "00db", 4);
    Put32(chunk + 4, stride * writer->height);
    fwrite(chunk, 1, 8, writer->file);
    for (int y = writer->height - 1; y >= 0; y--)
    {
        fwrite(pixels + (size_t)y * rowBytes, 1, rowBytes, writer->file);
        fwrite(pad, 1, stride - rowBytes, writer->file);
    }
}

/* Appends the idx1 index, fills in the sizes and counts and closes the file. */
static void CloseAviWriter(AviWriter *writer)
{
    fseek(writer->file, 0, SEEK_END);
    uint32_t moviEnd = (uint32_t)ftell(writer->file);
    uint32_t frameSize = DibStride(writer->width) * writer->height;
    unsigned char entry[16];

    memcpy(entry, "idx1", 4);
    Put32(entry + 4, writer->frames * 16);
    fwrite(entry, 1, 8, writer->file);
    for (uint32_t i = 0; i < writer->frames; i++)
    {
        memcpy(entry, "00db", 4);
        Put32(entry + 4, 0x10); /* AVIIF_KEYFRAME */
        Put32(entry + 8, writer->offsets[i]);
        Put32(entry + 12, frameSize);
        fwrite(entry, 1, 16, writer->file);
    }
    uint32_t fileEnd = (uint32_t)ftell(writer->file);
    WriteAviHeader(writer, fileEnd - 8, moviEnd - MOVI_FOURCC_OFFSET);
    fclose(writer->file);
    free(writer->offsets);
    free(writer);
}

static void AddFrameOffset(Playback *pb, long offset)
{
    if (pb->frameCount == pb->capacity)
    {
        int capacity = pb->capacity ? pb->capacity * 2 : 256;
        long *offsets = realloc(pb->offsets, capacity * sizeof *offsets);
        if (!offsets)
            return;
        pb->offsets = offsets;
        pb->capacity = capacity;
    }
    pb->offsets[pb->frameCount++] = offset;
}

/* Walks the chunks in [start, end): the header lists and the first video stream's frames. */
static void ReadAviChunks(Playback *pb, long start, long end, int inMovi, uint32_t *microSecPerFrame, uint32_t *scale, uint32_t *rate, int *bitCount, int *compression)
{
    unsigned char h[40];
    for (long pos = start; pos + 8 <= end;)
    {
        fseek(pb->file, pos, SEEK_SET);
        if (fread(h, 1, 8, pb->file) != 8)
            return;
        uint32_t size = Get32(h + 4);
        long body = pos + 8;
        if (memcmp(h, "LIST", 4) == 0)
        {
            if (fread(h, 1, 4, pb->file) != 4)
                return;
            ReadAviChunks(pb, body + 4, body + size, inMovi || memcmp(h, "movi", 4) == 0, microSecPerFrame, scale, rate, bitCount, compression);
        }
        else if (inMovi)
        {
            if (memcmp(h, "00db", 4) == 0 || memcmp(h, "00dc", 4) == 0)
                AddFrameOffset(pb, body);
        }
        else if (memcmp(h, "avih", 4) == 0 && size >= 4 && fread(h, 1, 4, pb->file) == 4)
            *microSecPerFrame = Get32(h);
        else if (memcmp(h, "strh", 4) == 0 && size >= 32 && *rate == 0 && fread(h, 1, 32, pb->file) == 32 && memcmp(h, "vids", 4) == 0)
        {
            *scale = Get32(h + 20);
            *rate = Get32(h + 24);
        }
        else if (memcmp(h, "strf", 4) == 0 && size >= 40 && pb->width == 0 && fread(h, 1, 40, pb->file) == 40)
        {
            pb->width = (int32_t)Get32(h + 4);
            int32_t height = (int32_t)Get32(h + 8);
            pb->topDown = height < 0;
            pb->height = height < 0 ? -height : height;
            *bitCount = h[14] | h[15] << 8;
            *compression = (int)Get32(h + 16);
        }
        pos = body + size + (size & 1);
    }
}

static void FreePlayback(Playback *pb)
{
    fclose(pb->file);
    free(pb->offsets);
    free(pb->pixels);
    free(pb->row);
    free(pb);
}

/* Called with lock held. */
static void ReleasePlayback(Playback *pb)
{
    if (--pb->refs == 0)
        FreePlayback(pb);
}

static int FrameAt(const Playback *pb, double seconds)
{
    int index = (int)floor(seconds * pb->fps + 1e-6);
    return index < 0 ? 0 : index >= pb->frameCount ? pb->frameCount - 1 : index;
}

static DecodedFrame PlaybackFrame(Playback *pb)
{
    DecodedFrame frame = {0};
    mtx_lock(&lock);
    int current = pb->current;
    mtx_unlock(&lock);

    uint32_t stride = DibStride(pb->width), rowBytes = (uint32_t)pb->width * 3;
    mtx_lock(&ioLock);
    if (pb->decoded != current)
    {
        pb->decoded = -1;
        fseek(pb->file, pb->offsets[current], SEEK_SET);
        int ok = 1;
        for (int r = 0; r < pb->height && ok; r++)
        {
            int y = pb->topDown ? r : pb->height - 1 - r;
            ok = fread(pb->row, 1, stride, pb->file) == stride;
            memcpy(pb->pixels + (size_t)y * rowBytes, pb->row, rowBytes);
        }
        if (ok)
            pb->decoded = current;
    }
    if (pb->decoded == current)
    {
        frame.buffer = pb->pixels;
        frame.width = pb->width;
        frame.height = pb->height;
    }
    mtx_unlock(&ioLock);
    return frame;
}

/* The one frame getter for live devices and file cameras; index names the stream, and each camera
   here has one. */
static DecodedFrame GetFrame(void *camera, int32_t index)
{
    (void)index;
    if (!camera)
        return (DecodedFrame){0};
    return IsDevice(camera) ? DeviceFrame(camera) : PlaybackFrame(camera);
}

/* ---- Live devices ---- */

static int DeviceThread(void *arg)
{
    Device *dev = arg;
    double next = Now();

    mtx_lock(&lock);
    while (dev->listenerCount > 0)
    {
        Listener listeners[MAX_LISTENERS];
        int count = dev->listenerCount;
        memcpy(listeners, dev->listeners, sizeof listeners);
        dev->frame++;
        int fps = dev->fps, width = dev->width, height = dev->height;

        /* The first running device clocks the frames-arrived rounds while no playback loop runs. */
        void *running[DEVICE_COUNT];
        int runningCount = 0;
        for (int i = 0; i < DEVICE_COUNT; i++)
            if (devices[i].listenerCount > 0)
                running[runningCount++] = &devices[i];
        FramesArrivedCallback round = running[0] == dev && !activeLoop ? framesArrived : NULL;
        mtx_unlock(&lock);

        mtx_lock(&ioLock);
        AviWriter *writer = dev->writer;
        if (writer && writer->committed && writer->width == width && writer->height == height)
        {
            DecodedFrame frame = DeviceFrame(dev);
            if (frame.buffer)
                WriteAviFrame(writer, frame.buffer);
        }
        mtx_unlock(&ioLock);

        for (int i = 0; i < count; i++)
        {
            mtx_lock(&lock);
            int registered = HasListener(dev->listeners, dev->listenerCount, listeners[i].callback, listeners[i].user);
            mtx_unlock(&lock);
            if (registered)
                listeners[i].callback(dev, GetFrame, listeners[i].user);
        }
        if (round)
            round(runningCount, running, GetFrame, NULL);

        WaitTick(&next, 1.0 / fps);
        mtx_lock(&lock);
    }
    dev->threadRunning = 0;
    mtx_unlock(&lock);
    FreeThreadFrames();
    return 0;
}

EXPORT void InitializeCamKit(void)
{
    call_once(&initOnce, Init);
}

EXPORT void SetFramesArrivedCallback(FramesArrivedCallback callback)
{
    call_once(&initOnce, Init);
    mtx_lock(&lock);
    framesArrived = callback;
    mtx_unlock(&lock);
}

/* The synthetic devices never come or go, so the watcher is kept but has nothing to report. */
EXPORT void SetDeviceWatcherCallback(DeviceWatcherCallback callback)
{
    call_once(&initOnce, Init);
    mtx_lock(&lock);
    deviceWatcher = callback;
    mtx_unlock(&lock);
}

EXPORT const char *GetCameraNames(void)
{
    return cameraNames;
}

EXPORT const char *GetCameraCapabilities(const char *camera)
{
    Device *dev = FindDevice(camera);
    return dev ? dev->capabilities : "";
}

/* A device runs at one capability: starting it with another switches it for every callback. */
EXPORT void *StartCamera(const char *camera, const char *capability, FrameArrivedCallback callback, void *user)
{
    call_once(&initOnce, Init);
    Device *dev = FindDevice(camera);
    int width, height, fps;
    if (!dev || !callback || !capability || !HasEntry(dev->capabilities, capability) ||
        sscanf(capability, "%dx%d@%d", &width, &height, &fps) != 3)
        return NULL;

    mtx_lock(&lock);
    AddListener(dev->listeners, &dev->listenerCount, callback, user);
    int added = HasListener(dev->listeners, dev->listenerCount, callback, user);
    if (added)
    {
        dev->width = width;
        dev->height = height;
        dev->fps = fps;
    }
    if (added && !dev->threadRunning)
    {
        thrd_t thread;
        if (thrd_create(&thread, DeviceThread, dev) == thrd_success)
        {
            thrd_detach(thread);
            dev->threadRunning = 1;
        }
        else
        {
            RemoveListener(dev->listeners, &dev->listenerCount, callback, user);
            added = 0;
        }
    }
    mtx_unlock(&lock);
    return added ? dev : NULL;
}

/* Removes the callback; the device's thread ends by itself once no callback is left. */
EXPORT void StopCamera(const char *camera, FrameArrivedCallback callback, void *user)
{
    call_once(&initOnce, Init);
    Device *dev = FindDevice(camera);
    if (!dev)
        return;
    mtx_lock(&lock);
    RemoveListener(dev->listeners, &dev->listenerCount, callback, user);
    mtx_unlock(&lock);
}

/* ---- Recording ---- */

/* Creates the file of a running device; it gets frames from CommitAllRecordings on. */
EXPORT int32_t PrepareRecordingToFile(const char *cameraId, const char *path)
{
    call_once(&initOnce, Init);
    Device *dev = FindDevice(cameraId);
    if (!dev || !path)
        return 0;

    mtx_lock(&lock);
    int running = dev->listenerCount > 0;
    int width = dev->width, height = dev->height, fps = dev->fps;
    mtx_unlock(&lock);
    if (!running)
        return 0;

    mtx_lock(&ioLock);
    AviWriter *writer = NULL;
    if (!dev->writer && (writer = calloc(1, sizeof *writer)) != NULL)
    {
        writer->width = width;
        writer->height = height;
        writer->fps = fps;
        writer->file = OpenFile(path, "w+b");
        if (writer->file)
        {
            WriteAviHeader(writer, AVI_HEADER_SIZE - 8, 4);
            dev->writer = writer;
        }
        else
        {
            free(writer);
            writer = NULL;
        }
    }
    mtx_unlock(&ioLock);
    return writer != NULL;
}

EXPORT void CommitAllRecordings(void)
{
    call_once(&initOnce, Init);
    mtx_lock(&ioLock);
    for (int i = 0; i < DEVICE_COUNT; i++)
        if (devices[i].writer)
            devices[i].writer->committed = 1;
    mtx_unlock(&ioLock);
}

/* The file is complete when this returns. */
EXPORT void StopRecordingToFile(const char *cameraId)
{
    call_once(&initOnce, Init);
    Device *dev = FindDevice(cameraId);
    if (!dev)
        return;
    mtx_lock(&ioLock);
    if (dev->writer)
    {
        CloseAviWriter(dev->writer);
        dev->writer = NULL;
    }
    mtx_unlock(&ioLock);
}

/* ---- File cameras ---- */

/* Opens an uncompressed 24-bit AVI, whatever the file is named. The logical name is the caller's
   and not needed here. */
EXPORT void *OpenVideoFile(const char *path, const char *logicalName)
{
    (void)logicalName;
    call_once(&initOnce, Init);
    unsigned char h[12];
    Playback *pb = path ? calloc(1, sizeof *pb) : NULL;
    if (!pb)
        return NULL;
    pb->file = OpenFile(path, "rb");
    if (!pb->file || fread(h, 1, 12, pb->file) != 12 || memcmp(h, "RIFF", 4) != 0 || memcmp(h + 8, "AVI ", 4) != 0)
    {
        if (pb->file)
            fclose(pb->file);
        free(pb);
        return NULL;
    }

    fseek(pb->file, 0, SEEK_END);
    long fileEnd = ftell(pb->file);
    long riffEnd = 8 + (long)Get32(h + 4);
    uint32_t microSecPerFrame = 0, scale = 0, rate = 0;
    int bitCount = 0, compression = -1;
    ReadAviChunks(pb, 12, riffEnd < fileEnd ? riffEnd : fileEnd, 0, &microSecPerFrame, &scale, &rate, &bitCount, &compression);

    pb->fps = scale && rate ? (double)rate / scale : microSecPerFrame ? 1e6 / microSecPerFrame : 0;
    pb->decoded = -1;
    pb->refs = 1;
    if (pb->width > 0 && pb->height > 0 && bitCount == 24 && compression == 0 && pb->fps > 0 && pb->frameCount > 0)
    {
        pb->pixels = malloc((size_t)pb->width * pb->height * 3);
        pb->row = malloc(DibStride(pb->width));
    }
    if (!pb->pixels || !pb->row)
    {
        FreePlayback(pb);
        return NULL;
    }
    return pb;
}

/* The camera goes once no playback loop holds it any more. */
EXPORT void CloseVideoFile(void *camera)
{
    if (!camera)
        return;
    mtx_lock(&lock);
    Playback *pb = camera;
    pb->listenerCount = 0;
    ReleasePlayback(pb);
    mtx_unlock(&lock);
}

EXPORT double GetPlaybackCameraDuration(void *camera)
{
    Playback *pb = camera;
    return pb ? pb->frameCount / pb->fps : 0;
}

EXPORT double GetPlaybackCameraFPS(void *camera)
{
    Playback *pb = camera;
    return pb ? pb->fps : 0;
}

EXPORT void SeekPlaybackCamera(void *camera, double seconds)
{
    if (!camera)
        return;
    mtx_lock(&lock);
    ((Playback *)camera)->current = FrameAt(camera, seconds);
    mtx_unlock(&lock);
}

/* The frame at the camera's position, valid until its next decode. */
EXPORT DecodedFrame GetPlaybackCurrentFrame(void *camera, int32_t index)
{
    return camera ? GetFrame(camera, index) : (DecodedFrame){0};
}

EXPORT void AddPlaybackCameraCallback(void *camera, FrameArrivedCallback callback, void *user)
{
    if (!camera || !callback)
        return;
    mtx_lock(&lock);
    Playback *pb = camera;
    AddListener(pb->listeners, &pb->listenerCount, callback, user);
    mtx_unlock(&lock);
}

EXPORT void RemovePlaybackCameraCallback(void *camera, FrameArrivedCallback callback, void *user)
{
    if (!camera)
        return;
    mtx_lock(&lock);
    Playback *pb = camera;
    RemoveListener(pb->listeners, &pb->listenerCount, callback, user);
    mtx_unlock(&lock);
}

/* ---- The playback loop ---- */

/* Each round moves every file camera to the loop's position, calls its callbacks and then the
   frames-arrived callback with the loop's cameras; after the tick the position advances one frame
   and stops at the end of the longest file. A paused loop only delivers the round a seek asks
   for. While a loop runs, its rounds are the frames-arrived rounds. */
static int LoopThread(void *arg)
{
    Loop *loop = arg;
    double next = Now();
    Playback **cameras = loop->cameras;
    Listener *listeners = malloc(sizeof *listeners * MAX_LISTENERS * loop->count);
    void **targets = malloc(sizeof *targets * MAX_LISTENERS * loop->count);

    mtx_lock(&lock);
    while (!loop->stopped && listeners && targets)
    {
        if (loop->paused && !loop->refresh)
        {
            mtx_unlock(&lock);
            SleepSeconds(0.01);
            next = Now();
            mtx_lock(&lock);
            continue;
        }
        int paused = loop->paused;
        loop->refresh = 0;

        double duration = 0;
        int count = 0, delivered = 0;
        for (int i = 0; i < loop->count; i++)
        {
            Playback *pb = cameras[i];
            double length = pb->frameCount / pb->fps;
            duration = length > duration ? length : duration;
            if (position >= length)
                continue;
            pb->current = FrameAt(pb, position);
            delivered = 1;
            for (int j = 0; j < pb->listenerCount; j++)
            {
                targets[count] = pb;
                listeners[count++] = pb->listeners[j];
            }
        }
        FramesArrivedCallback round = delivered ? framesArrived : NULL;
        mtx_unlock(&lock);

        for (int i = 0; i < count; i++)
        {
            Playback *pb = targets[i];
            mtx_lock(&lock);
            int registered = HasListener(pb->listeners, pb->listenerCount, listeners[i].callback, listeners[i].user);
            mtx_unlock(&lock);
            if (registered)
                listeners[i].callback(pb, GetFrame, listeners[i].user);
        }
        if (round)
            round(loop->count, (void **)cameras, GetFrame, NULL);

        if (!paused)
            WaitTick(&next, 1.0 / loop->fps);
        mtx_lock(&lock);
        /* The position stays at the delivered frame until its tick ends, unless a pause or seek
           came in meanwhile. */
        if (!loop->paused && !loop->refresh)
            position = position + 1.0 / loop->fps < duration ? position + 1.0 / loop->fps : duration;
    }
    if (activeLoop == loop)
        activeLoop = NULL;
    for (int i = 0; i < loop->count; i++)
        ReleasePlayback(cameras[i]);
    mtx_unlock(&lock);

    free(listeners);
    free(targets);
    free(cameras);
    free(loop);
    return 0;
}

/* Stops the loop in place, if any, without waiting for its round. Called with lock held. */
static void EndActiveLoop(void)
{
    if (activeLoop)
        activeLoop->stopped = 1;
    activeLoop = NULL;
}

EXPORT void StartPlaybackLoop(int32_t count, void **cameras, double fps, double startSeconds)
{
    call_once(&initOnce, Init);
    if (count <= 0 || !cameras)
        return;
    Loop *loop = calloc(1, sizeof *loop);
    Playback **held = calloc(count, sizeof *held);
    if (!loop || !held)
    {
        free(loop);
        free(held);
        return;
    }
    memcpy(held, cameras, sizeof *held * count);
    loop->cameras = held;
    loop->count = count;
    loop->fps = fps > 0 ? fps : held[0]->fps;

    mtx_lock(&lock);
    EndActiveLoop();
    for (int i = 0; i < count; i++)
        held[i]->refs++;
    position = startSeconds > 0 ? startSeconds : 0;
    thrd_t thread;
    if (thrd_create(&thread, LoopThread, loop) == thrd_success)
    {
        thrd_detach(thread);
        activeLoop = loop;
    }
    else
    {
        for (int i = 0; i < count; i++)
            held[i]->refs--;
        free(held);
        free(loop);
    }
    mtx_unlock(&lock);
}

EXPORT void PausePlaybackLoop(void)
{
    call_once(&initOnce, Init);
    mtx_lock(&lock);
    if (activeLoop)
        activeLoop->paused = 1;
    mtx_unlock(&lock);
}

EXPORT void ResumePlaybackLoop(void)
{
    call_once(&initOnce, Init);
    mtx_lock(&lock);
    if (activeLoop)
        activeLoop->paused = 0;
    mtx_unlock(&lock);
}

EXPORT void StopPlaybackLoop(void)
{
    call_once(&initOnce, Init);
    mtx_lock(&lock);
    EndActiveLoop();
    mtx_unlock(&lock);
}

EXPORT double GetPlaybackPosition(void)
{
    call_once(&initOnce, Init);
    mtx_lock(&lock);
    double seconds = position;
    mtx_unlock(&lock);
    return seconds;
}

EXPORT void SetPlaybackPosition(double seconds)
{
    call_once(&initOnce, Init);
    mtx_lock(&lock);
    position = seconds > 0 ? seconds : 0;
    if (activeLoop)
        activeLoop->refresh = 1;
    mtx_unlock(&lock);
}
