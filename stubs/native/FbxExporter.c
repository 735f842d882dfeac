/* Stand-in for the maker's FbxExporter library (src/DllImports/FbxPlugin.cs), which no package
   serves. InitializeFbx takes the bones from the named slots of the skeleton and reads "Version"
   (7400, 7500 or 7700; FBXVersion of the file) and "actor" (the animation stack's name) from the
   settings JSON; "FbxType" is "ascii", the only encoding written here, and the "Skeleton" and
   "mapping" entries were already applied by the caller's retarget. KeyFbx keeps each pose,
   KeyFbxBlendShapes each weight set, with times in milliseconds. SaveFbx writes an ASCII FBX 7.x
   scene: one LimbNode model per bone with its rest pose, one animation stack and layer with Euler
   translation and rotation curves per bone, and the blend-shape weights as
   animated user properties of a "BlendShapes" null. */
#include <time.h>
#include "export_common.h"

#define KTIME_PER_MS 46186158.0

typedef struct
{
    Track track;
    int version;
    char actor[128];
    int shapes;
    int bs_frames, bs_capacity;
    double *bs_times;
    float *bs_weights;
} FbxExporter;

EXPORT void *CreateFbxExporter(void)
{
    FbxExporter *e = calloc(1, sizeof(FbxExporter));
    if (e)
        e->version = 7400;
    return e;
}

static void clear_blend_shapes(FbxExporter *e)
{
    free(e->bs_times);
    free(e->bs_weights);
    e->bs_times = NULL;
    e->bs_weights = NULL;
    e->shapes = e->bs_frames = e->bs_capacity = 0;
}

EXPORT void DestroyFbxExporter(void *exporter)
{
    FbxExporter *e = exporter;
    if (!e)
        return;
    track_free(&e->track);
    clear_blend_shapes(e);
    free(e);
}

EXPORT void InitializeFbx(void *exporter, Skeleton *skeleton, const char *config)
{
    FbxExporter *e = exporter;
    if (!e || !skeleton)
        return;
    track_reset(&e->track, skeleton);
    clear_blend_shapes(e);
    int version = (int)json_number(config, "Version", 7400);
    e->version = version == 7500 || version == 7700 ? version : 7400;
    json_string(config, "actor", "Take 001", e->actor, sizeof(e->actor));
    if (e->actor[0] == '\0')
        snprintf(e->actor, sizeof(e->actor), "Take 001");
}

EXPORT void KeyFbx(void *exporter, Skeleton *skeleton, double timecode)
{
    FbxExporter *e = exporter;
    if (e && skeleton)
        track_key(&e->track, skeleton, timecode);
}

/* The first call fixes the number of shapes; later sets are cut or padded with zeros to it. */
EXPORT void KeyFbxBlendShapes(void *exporter, const float *weights, int32_t length, double timecode)
{
    FbxExporter *e = exporter;
    if (!e || !weights || length <= 0)
        return;
    if (e->shapes == 0)
        e->shapes = length;
    if (e->bs_frames == e->bs_capacity)
    {
        int capacity = e->bs_capacity ? e->bs_capacity * 2 : 256;
        double *times = realloc(e->bs_times, sizeof(double) * capacity);
        if (!times)
            return;
        e->bs_times = times;
        float *values = realloc(e->bs_weights, sizeof(float) * e->shapes * capacity);
        if (!values)
            return;
        e->bs_weights = values;
        e->bs_capacity = capacity;
    }
    float *row = e->bs_weights + (size_t)e->bs_frames * e->shapes;
    for (int i = 0; i < e->shapes; i++)
        row[i] = i < length ? weights[i] : 0.0f;
    e->bs_times[e->bs_frames++] = timecode;
}

static long long ktime(double ms)
{
    return (long long)llround(ms * KTIME_PER_MS);
}

static void write_string(FILE *f, const char *prefix, const char *s)
{
    fputc('"', f);
    fputs(prefix, f);
    for (; *s; s++)
        fputc(*s == '"' ? '\'' : *s, f);
    fputc('"', f);
}

/* One AnimationCurve object: times in milliseconds, values[i * stride]. */
static void write_curve(FILE *f, long long id, int count, const double *times, const float *values, size_t stride)
{
    fprintf(f, "\tAnimationCurve: %lld, \"AnimCurve::\", \"\" {\n", id);
    fprintf(f, "\t\tDefault: %.6f\n\t\tKeyVer: 4009\n", count > 0 ? values[0] : 0.0f);
    fprintf(f, "\t\tKeyTime: *%d {\n\t\t\ta: ", count);
    for (int i = 0; i < count; i++)
        fprintf(f, "%s%lld", i ? "," : "", ktime(times[i]));
    fprintf(f, "\n\t\t} \n\t\tKeyValueFloat: *%d {\n\t\t\ta: ", count);
    for (int i = 0; i < count; i++)
        fprintf(f, "%s%.6f", i ? "," : "", values[i * stride]);
    fputs("\n\t\t} \n\t\tKeyAttrFlags: *1 {\n\t\t\ta: 24836\n\t\t} \n", f);
    fputs("\t\tKeyAttrDataFloat: *4 {\n\t\t\ta: 0,0,218434821,0\n\t\t} \n", f);
    fprintf(f, "\t\tKeyAttrRefCount: *1 {\n\t\t\ta: %d\n\t\t} \n\t}\n", count);
}

/* A three-channel curve node ("T" or "R") with its three curves, the values read at
   values[frame * stride + channel]. */
static void write_curve_node3(FILE *f, long long node, long long curves, const char *name, int count,
                              const double *times, const float *values, size_t stride)
{
    fprintf(f, "\tAnimationCurveNode: %lld, \"AnimCurveNode::%s\", \"\" {\n\t\tProperties70:  {\n", node, name);
    const char *axes = "XYZ";
    for (int c = 0; c < 3; c++)
        fprintf(f, "\t\t\tP: \"d|%c\", \"Number\", \"\", \"A\",%.6f\n", axes[c], count > 0 ? values[c] : 0.0f);
    fputs("\t\t}\n\t}\n", f);
    for (int c = 0; c < 3; c++)
        write_curve(f, curves + c, count, times, values + c, stride);
}

EXPORT void SaveFbx(void *exporter, const char *filepath)
{
    FbxExporter *e = exporter;
    if (!e || !filepath)
        return;
    const Track *t = &e->track;
    FILE *f = fopen(filepath, "wb");
    if (!f)
        return;

    int n = t->count, frames = t->frames;
    int animated = frames > 0;
    int shapes = e->bs_frames > 0 ? e->shapes : 0;
    int curve_nodes = animated ? 2 * n : 0;
    curve_nodes += shapes;
    int curves = (animated ? 6 * n : 0) + shapes;

    double start = 0, stop = 0;
    if (frames > 0)
    {
        start = t->times[0];
        stop = t->times[frames - 1];
    }
    if (e->bs_frames > 0)
    {
        if (frames == 0 || e->bs_times[0] < start)
            start = e->bs_times[0];
        if (frames == 0 || e->bs_times[e->bs_frames - 1] > stop)
            stop = e->bs_times[e->bs_frames - 1];
    }

    /* Object ids: attributes, models, stack, layer, then curve nodes and curves per bone. */
    const long long base = 1000000;
    long long attr_id = base, model_id = base + n, stack_id = base + 2 * n, layer_id = stack_id + 1;
    long long shapes_id = layer_id + 1, anim_id = shapes_id + 1;

    time_t now = time(NULL);
    struct tm *tm = localtime(&now);
    fprintf(f, "; FBX %d.%d.0 project file\n", e->version / 1000, e->version / 100 % 10);
    fputs("; Written by the CalvaVo FbxExporter stand-in\n; ----------------------------------------------------\n\n", f);
    fprintf(f, "FBXHeaderExtension:  {\n\tFBXHeaderVersion: 1003\n\tFBXVersion: %d\n", e->version);
    fprintf(f, "\tCreationTimeStamp:  {\n\t\tVersion: 1000\n\t\tYear: %d\n\t\tMonth: %d\n\t\tDay: %d\n"
               "\t\tHour: %d\n\t\tMinute: %d\n\t\tSecond: %d\n\t\tMillisecond: 0\n\t}\n",
            tm ? tm->tm_year + 1900 : 1970, tm ? tm->tm_mon + 1 : 1, tm ? tm->tm_mday : 1,
            tm ? tm->tm_hour : 0, tm ? tm->tm_min : 0, tm ? tm->tm_sec : 0);
    fputs("\tCreator: \"CalvaVo FbxExporter\"\n}\n", f);

    /* Y up, right-handed, one unit a metre. */
    fputs("GlobalSettings:  {\n\tVersion: 1000\n\tProperties70:  {\n"
          "\t\tP: \"UpAxis\", \"int\", \"Integer\", \"\",1\n\t\tP: \"UpAxisSign\", \"int\", \"Integer\", \"\",1\n"
          "\t\tP: \"FrontAxis\", \"int\", \"Integer\", \"\",2\n\t\tP: \"FrontAxisSign\", \"int\", \"Integer\", \"\",1\n"
          "\t\tP: \"CoordAxis\", \"int\", \"Integer\", \"\",0\n\t\tP: \"CoordAxisSign\", \"int\", \"Integer\", \"\",1\n"
          "\t\tP: \"UnitScaleFactor\", \"double\", \"Number\", \"\",100\n"
          "\t\tP: \"OriginalUnitScaleFactor\", \"double\", \"Number\", \"\",100\n", f);
    fprintf(f, "\t\tP: \"TimeSpanStart\", \"KTime\", \"Time\", \"\",%lld\n\t\tP: \"TimeSpanStop\", \"KTime\", \"Time\", \"\",%lld\n\t}\n}\n",
            ktime(start), ktime(stop));

    fputs("Documents:  {\n\tCount: 1\n\tDocument: 999999, \"\", \"Scene\" {\n\t\tProperties70:  {\n"
          "\t\t\tP: \"SourceObject\", \"object\", \"\", \"\"\n\t\t\tP: \"ActiveAnimStackName\", \"KString\", \"\", \"\", ", f);
    write_string(f, "", e->actor);
    fputs("\n\t\t}\n\t\tRootNode: 0\n\t}\n}\nReferences:  {\n}\n", f);

    fprintf(f, "Definitions:  {\n\tVersion: 100\n\tCount: %d\n", 1 + n + n + (shapes > 0) + 2 + curve_nodes + curves);
    fputs("\tObjectType: \"GlobalSettings\" {\n\t\tCount: 1\n\t}\n", f);
    fprintf(f, "\tObjectType: \"NodeAttribute\" {\n\t\tCount: %d\n\t}\n", n);
    fprintf(f, "\tObjectType: \"Model\" {\n\t\tCount: %d\n\t}\n", n + (shapes > 0));
    fputs("\tObjectType: \"AnimationStack\" {\n\t\tCount: 1\n\t}\n\tObjectType: \"AnimationLayer\" {\n\t\tCount: 1\n\t}\n", f);
    fprintf(f, "\tObjectType: \"AnimationCurveNode\" {\n\t\tCount: %d\n\t}\n", curve_nodes);
    fprintf(f, "\tObjectType: \"AnimationCurve\" {\n\t\tCount: %d\n\t}\n}\n", curves);

    fputs("Objects:  {\n", f);
    for (int i = 0; i < n; i++)
    {
        const float *r = t->rest[i];
        double euler[3];
        quat_to_euler_xyz(r + 3, euler);
        fprintf(f, "\tNodeAttribute: %lld, ", attr_id + i);
        write_string(f, "NodeAttribute::", t->name[i]);
        fputs(", \"LimbNode\" {\n\t\tTypeFlags: \"Skeleton\"\n\t}\n", f);
        fprintf(f, "\tModel: %lld, ", model_id + i);
        write_string(f, "Model::", t->name[i]);
        fprintf(f, ", \"LimbNode\" {\n\t\tVersion: 232\n\t\tProperties70:  {\n"
                   "\t\t\tP: \"Lcl Translation\", \"Lcl Translation\", \"\", \"A\",%.6f,%.6f,%.6f\n"
                   "\t\t\tP: \"Lcl Rotation\", \"Lcl Rotation\", \"\", \"A\",%.6f,%.6f,%.6f\n"
                   "\t\t\tP: \"Lcl Scaling\", \"Lcl Scaling\", \"\", \"A\",%.6f,%.6f,%.6f\n\t\t}\n\t}\n",
                r[0], r[1], r[2], euler[0], euler[1], euler[2], r[7], r[8], r[9]);
    }
    if (shapes > 0)
    {
        fprintf(f, "\tModel: %lld, \"Model::BlendShapes\", \"Null\" {\n\t\tVersion: 232\n\t\tProperties70:  {\n", shapes_id);
        for (int s = 0; s < shapes; s++)
            fprintf(f, "\t\t\tP: \"BlendShape_%02d\", \"Number\", \"\", \"A+U\",%.6f\n", s, e->bs_weights[s]);
        fputs("\t\t}\n\t}\n", f);
    }

    fprintf(f, "\tAnimationStack: %lld, ", stack_id);
    write_string(f, "AnimStack::", e->actor);
    fprintf(f, ", \"\" {\n\t\tProperties70:  {\n"
               "\t\t\tP: \"LocalStart\", \"KTime\", \"Time\", \"\",%lld\n\t\t\tP: \"LocalStop\", \"KTime\", \"Time\", \"\",%lld\n"
               "\t\t\tP: \"ReferenceStart\", \"KTime\", \"Time\", \"\",%lld\n\t\t\tP: \"ReferenceStop\", \"KTime\", \"Time\", \"\",%lld\n\t\t}\n\t}\n",
            ktime(start), ktime(stop), ktime(start), ktime(stop));
    fprintf(f, "\tAnimationLayer: %lld, \"AnimLayer::BaseLayer\", \"\" {\n\t}\n", layer_id);

    /* Each bone's curves: [x y z rx ry rz] per frame, rotations unwrapped frame to frame. */
    float *channels = animated ? malloc(sizeof(float) * 6 * frames) : NULL;
    long long next_id = anim_id;
    for (int i = 0; i < n && channels; i++)
    {
        double previous[3] = {0, 0, 0};
        for (int k = 0; k < frames; k++)
        {
            const float *p = track_pose(t, k, i);
            double euler[3];
            quat_to_euler_xyz(p + 3, euler);
            if (k > 0)
                unwrap_degrees(euler, previous);
            memcpy(previous, euler, sizeof(euler));
            float *c = channels + k * 6;
            c[0] = p[0]; c[1] = p[1]; c[2] = p[2];
            c[3] = (float)euler[0]; c[4] = (float)euler[1]; c[5] = (float)euler[2];
        }
        write_curve_node3(f, next_id, next_id + 1, "T", frames, t->times, channels, 6);
        next_id += 4;
        write_curve_node3(f, next_id, next_id + 1, "R", frames, t->times, channels + 3, 6);
        next_id += 4;
    }
    for (int s = 0; s < shapes; s++)
    {
        fprintf(f, "\tAnimationCurveNode: %lld, \"AnimCurveNode::BlendShape_%02d\", \"\" {\n\t\tProperties70:  {\n"
                   "\t\t\tP: \"d|BlendShape_%02d\", \"Number\", \"\", \"A\",%.6f\n\t\t}\n\t}\n",
                next_id, s, s, e->bs_weights[s]);
        write_curve(f, next_id + 1, e->bs_frames, e->bs_times, e->bs_weights + s, (size_t)e->shapes);
        next_id += 2;
    }
    fputs("}\n", f);

    fputs("Connections:  {\n", f);
    for (int i = 0; i < n; i++)
    {
        fprintf(f, "\tC: \"OO\",%lld,%lld\n", model_id + i, t->parent[i] < 0 ? 0LL : model_id + t->parent[i]);
        fprintf(f, "\tC: \"OO\",%lld,%lld\n", attr_id + i, model_id + i);
    }
    if (shapes > 0)
        fprintf(f, "\tC: \"OO\",%lld,0\n", shapes_id);
    fprintf(f, "\tC: \"OO\",%lld,%lld\n", layer_id, stack_id);
    next_id = anim_id;
    for (int i = 0; i < n && channels; i++)
    {
        for (int pass = 0; pass < 2; pass++)
        {
            fprintf(f, "\tC: \"OO\",%lld,%lld\n", next_id, layer_id);
            fprintf(f, "\tC: \"OP\",%lld,%lld, \"%s\"\n", next_id, model_id + i, pass == 0 ? "Lcl Translation" : "Lcl Rotation");
            for (int c = 0; c < 3; c++)
                fprintf(f, "\tC: \"OP\",%lld,%lld, \"d|%c\"\n", next_id + 1 + c, next_id, "XYZ"[c]);
            next_id += 4;
        }
    }
    for (int s = 0; s < shapes; s++)
    {
        fprintf(f, "\tC: \"OO\",%lld,%lld\n", next_id, layer_id);
        fprintf(f, "\tC: \"OP\",%lld,%lld, \"BlendShape_%02d\"\n", next_id, shapes_id, s);
        fprintf(f, "\tC: \"OP\",%lld,%lld, \"d|BlendShape_%02d\"\n", next_id + 1, next_id, s);
        next_id += 2;
    }
    fputs("}\n", f);

    fputs("Takes:  {\n\tCurrent: ", f);
    write_string(f, "", e->actor);
    fputs("\n\tTake: ", f);
    write_string(f, "", e->actor);
    fprintf(f, " {\n\t\tFileName: \"Take.tak\"\n\t\tLocalTime: %lld,%lld\n\t\tReferenceTime: %lld,%lld\n\t}\n}\n",
            ktime(start), ktime(stop), ktime(start), ktime(stop));
    free(channels);
    fclose(f);
}
