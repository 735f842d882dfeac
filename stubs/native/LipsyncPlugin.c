/* Stand-in for the maker's lipsync library, which recognises the phonemes of speech with its own
   model and turns them into viseme weights. That model can't be had: this one opens the mouth by
   loudness alone. Each call mixes the interleaved 16-bit stereo PCM it is handed to mono, takes
   its RMS level, maps -50..-10 dBFS to an opening of 0..1 (rising at once, falling with a short
   release) and writes a viseme frame: [0] silence = 1 - opening, [OPEN_VISEME] = opening, the
   rest 0. */
#include <math.h>
#include <stdlib.h>
#include "stub.h"

#define CHANNELS 2
#define FLOOR_DB -50.0
#define CEILING_DB -10.0
/* The open vowel of the common 15-viseme layout (silence first). */
#define OPEN_VISEME 10

typedef struct
{
    double sampleRate;
    double releaseSeconds;
} Lipsync;

typedef struct
{
    double sampleRate;
    double releaseSeconds;
    double opening;
} Processor;

EXPORT void *CreateLipsync(void)
{
    Lipsync *lipsync = calloc(1, sizeof(Lipsync));
    if (lipsync)
    {
        lipsync->sampleRate = 48000.0;
        lipsync->releaseSeconds = 0.08;
    }
    return lipsync;
}

EXPORT void DestroyLipsync(void *lipsync)
{
    free(lipsync);
}

EXPORT void *CreateLipsyncProcessor(void *lipsync)
{
    const Lipsync *owner = lipsync;
    if (!owner)
        return NULL;
    Processor *processor = calloc(1, sizeof(Processor));
    if (processor)
    {
        processor->sampleRate = owner->sampleRate;
        processor->releaseSeconds = owner->releaseSeconds;
    }
    return processor;
}

EXPORT void DestroyLipsyncProcessor(void *processor)
{
    free(processor);
}

/* count is the number of int16 values; returns 1 when a frame of visemeCount floats was written. */
EXPORT int32_t LipsyncProcess(void *processor, const int16_t *pcm, int32_t count, float *visemes, int32_t visemeCount)
{
    Processor *p = processor;
    int32_t frames = count / CHANNELS;
    if (!p || !pcm || !visemes || frames <= 0 || visemeCount <= OPEN_VISEME)
        return 0;

    double sum = 0.0;
    for (int32_t i = 0; i < frames; i++)
    {
        double mono = ((double)pcm[i * CHANNELS] + (double)pcm[i * CHANNELS + 1]) / (2.0 * 32768.0);
        sum += mono * mono;
    }
    double meanSquare = sum / frames;
    double db = meanSquare > 0.0 ? 10.0 * log10(meanSquare) : FLOOR_DB;
    double target = (db - FLOOR_DB) / (CEILING_DB - FLOOR_DB);
    if (target < 0.0)
        target = 0.0;
    if (target > 1.0)
        target = 1.0;

    if (target >= p->opening)
        p->opening = target;
    else
        p->opening = target + (p->opening - target) * exp(-(frames / p->sampleRate) / p->releaseSeconds);

    for (int32_t i = 0; i < visemeCount; i++)
        visemes[i] = 0.0f;
    visemes[0] = (float)(1.0 - p->opening);
    visemes[OPEN_VISEME] = (float)p->opening;
    return 1;
}
