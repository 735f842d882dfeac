/* Stand-in for the maker's GltfExporter library (src/DllImports/GltfPlugin.cs binds it under the
   FBX exporter's export names). InitializeFbx takes the bones from the named slots of the
   skeleton (the settings JSON holds nothing it needs); KeyFbx keeps each pose with its time in
   milliseconds; SaveFbx writes a binary glTF 2.0 (.glb): one node per bone with its rest
   translation, rotation and scale, and one animation with each root's translation and every
   bone's rotation, sampled linearly at the key times in seconds. */
#include <stdarg.h>
#include "export_common.h"

typedef struct
{
    Track track;
} GltfExporter;

typedef struct
{
    char *data;
    size_t length, capacity;
} Buffer;

static void put(Buffer *b, const void *data, size_t length)
{
    if (b->length + length > b->capacity)
    {
        size_t capacity = b->capacity ? b->capacity : 4096;
        while (capacity < b->length + length)
            capacity *= 2;
        char *grown = realloc(b->data, capacity);
        if (!grown)
            return;
        b->data = grown;
        b->capacity = capacity;
    }
    memcpy(b->data + b->length, data, length);
    b->length += length;
}

static void putf(Buffer *b, const char *format, ...)
{
    char text[512];
    va_list args;
    va_start(args, format);
    int n = vsnprintf(text, sizeof(text), format, args);
    va_end(args);
    if (n > 0)
        put(b, text, (size_t)n < sizeof(text) ? (size_t)n : sizeof(text) - 1);
}

static void put_json_string(Buffer *b, const char *s)
{
    put(b, "\"", 1);
    for (; *s; s++)
    {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\')
            putf(b, "\\%c", c);
        else if (c < 0x20)
            putf(b, "\\u%04x", c);
        else
            put(b, s, 1);
    }
    put(b, "\"", 1);
}

static void put_u32(Buffer *b, uint32_t v)
{
    unsigned char bytes[4] = {(unsigned char)v, (unsigned char)(v >> 8), (unsigned char)(v >> 16), (unsigned char)(v >> 24)};
    put(b, bytes, 4);
}

static void put_f32(Buffer *b, float v)
{
    uint32_t bits;
    memcpy(&bits, &v, 4);
    put_u32(b, bits);
}

EXPORT void *CreateFbxExporter(void)
{
    return calloc(1, sizeof(GltfExporter));
}

EXPORT void DestroyFbxExporter(void *exporter)
{
    GltfExporter *e = exporter;
    if (!e)
        return;
    track_free(&e->track);
    free(e);
}

EXPORT void InitializeFbx(void *exporter, Skeleton *skeleton, const char *config)
{
    GltfExporter *e = exporter;
    (void)config;
    if (e && skeleton)
        track_reset(&e->track, skeleton);
}

EXPORT void KeyFbx(void *exporter, Skeleton *skeleton, double timecode)
{
    GltfExporter *e = exporter;
    if (e && skeleton)
        track_key(&e->track, skeleton, timecode);
}

/* A bufferView and its accessor over [offset, offset + count * components * 4) of the buffer. */
static void put_view_and_accessor(Buffer *views, Buffer *accessors, int index, size_t offset, int count,
                                  int components, const char *min_max)
{
    static const char *types[] = {"", "SCALAR", "", "VEC3", "VEC4"};
    putf(views, "%s{\"buffer\":0,\"byteOffset\":%zu,\"byteLength\":%zu}", index ? "," : "", offset,
         (size_t)count * components * 4);
    putf(accessors, "%s{\"bufferView\":%d,\"componentType\":5126,\"count\":%d,\"type\":\"%s\"%s}", index ? "," : "",
         index, count, types[components], min_max);
}

EXPORT void SaveFbx(void *exporter, const char *filepath)
{
    GltfExporter *e = exporter;
    if (!e || !filepath)
        return;
    const Track *t = &e->track;
    int n = t->count, frames = t->frames;
    Buffer json = {0}, bin = {0}, views = {0}, accessors = {0}, channels = {0}, samplers = {0};

    putf(&json, "{\"asset\":{\"version\":\"2.0\",\"generator\":\"CalvaVo GltfExporter\"},\"scene\":0,\"scenes\":[{\"nodes\":[");
    int first = 1;
    for (int i = 0; i < n; i++)
    {
        if (t->parent[i] < 0)
        {
            putf(&json, "%s%d", first ? "" : ",", i);
            first = 0;
        }
    }
    putf(&json, "]}],\"nodes\":[");
    for (int i = 0; i < n; i++)
    {
        const float *r = t->rest[i];
        putf(&json, "%s{\"name\":", i ? "," : "");
        put_json_string(&json, t->name[i]);
        putf(&json, ",\"translation\":[%.7g,%.7g,%.7g],\"rotation\":[%.7g,%.7g,%.7g,%.7g],\"scale\":[%.7g,%.7g,%.7g]",
             r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8], r[9]);
        first = 1;
        for (int c = 0; c < n; c++)
        {
            if (t->parent[c] == i)
            {
                putf(&json, "%s%d", first ? ",\"children\":[" : ",", c);
                first = 0;
            }
        }
        putf(&json, "%s}", first ? "" : "]");
    }
    putf(&json, "]");

    if (frames > 0)
    {
        /* Accessor 0: the key times; then per bone its translation (roots) and rotation. */
        char min_max[96];
        float t0 = (float)(t->times[0] / 1000.0), t1 = (float)(t->times[frames - 1] / 1000.0);
        snprintf(min_max, sizeof(min_max), ",\"min\":[%.9g],\"max\":[%.9g]", t0, t1);
        for (int k = 0; k < frames; k++)
            put_f32(&bin, (float)(t->times[k] / 1000.0));
        put_view_and_accessor(&views, &accessors, 0, 0, frames, 1, min_max);
        int accessor = 1, channel = 0;
        for (int i = 0; i < n; i++)
        {
            for (int pass = t->parent[i] < 0 ? 0 : 1; pass < 2; pass++)
            {
                int components = pass == 0 ? 3 : 4;
                size_t offset = bin.length;
                for (int k = 0; k < frames; k++)
                {
                    const float *p = track_pose(t, k, i);
                    for (int c = 0; c < components; c++)
                        put_f32(&bin, p[pass == 0 ? c : 3 + c]);
                }
                put_view_and_accessor(&views, &accessors, accessor, offset, frames, components, "");
                putf(&samplers, "%s{\"input\":0,\"output\":%d,\"interpolation\":\"LINEAR\"}", channel ? "," : "", accessor);
                putf(&channels, "%s{\"sampler\":%d,\"target\":{\"node\":%d,\"path\":\"%s\"}}", channel ? "," : "", channel, i,
                     pass == 0 ? "translation" : "rotation");
                accessor++;
                channel++;
            }
        }
        putf(&json, ",\"animations\":[{\"name\":\"Take\",\"channels\":[");
        put(&json, channels.data, channels.length);
        putf(&json, "],\"samplers\":[");
        put(&json, samplers.data, samplers.length);
        putf(&json, "]}],\"buffers\":[{\"byteLength\":%zu}],\"bufferViews\":[", bin.length);
        put(&json, views.data, views.length);
        putf(&json, "],\"accessors\":[");
        put(&json, accessors.data, accessors.length);
        putf(&json, "]");
    }
    putf(&json, "}");
    while (json.length % 4)
        put(&json, " ", 1);

    /* Header, JSON chunk, BIN chunk (when there is animation). */
    Buffer glb = {0};
    size_t total = 12 + 8 + json.length + (bin.length ? 8 + bin.length : 0);
    put_u32(&glb, 0x46546C67u);
    put_u32(&glb, 2);
    put_u32(&glb, (uint32_t)total);
    put_u32(&glb, (uint32_t)json.length);
    put_u32(&glb, 0x4E4F534Au);
    put(&glb, json.data, json.length);
    if (bin.length)
    {
        put_u32(&glb, (uint32_t)bin.length);
        put_u32(&glb, 0x004E4942u);
        put(&glb, bin.data, bin.length);
    }

    FILE *f = fopen(filepath, "wb");
    if (f)
    {
        if (glb.length == total)
            fwrite(glb.data, 1, glb.length, f);
        fclose(f);
    }
    free(glb.data);
    free(json.data);
    free(bin.data);
    free(views.data);
    free(accessors.data);
    free(channels.data);
    free(samplers.data);
}
