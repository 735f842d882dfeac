/* Stand-in for the maker's BvhExporter library (src/DllImports/BvhPlugin.cs). InitializeBvh takes
   the hierarchy from the named bones of the skeleton (OFFSET = local position) and the frame time
   in seconds from {"frame_time": ...}; KeyBvh keeps each pose with its time in milliseconds;
   SaveBvh writes a BVH text whose MOTION samples the keys every frame_time from the first key
   (position lerp, rotation slerp between the keys around each sample). */
#include "export_common.h"

typedef struct
{
    Track track;
    double frame_time; /* seconds */
} BvhExporter;

EXPORT void *CreateBvhExporter(void)
{
    BvhExporter *e = calloc(1, sizeof(BvhExporter));
    if (e)
        e->frame_time = 1.0 / 60.0;
    return e;
}

EXPORT void DestroyBvhExporter(void *exporter)
{
    BvhExporter *e = exporter;
    if (!e)
        return;
    track_free(&e->track);
    free(e);
}

EXPORT void InitializeBvh(void *exporter, Skeleton *skeleton, const char *config)
{
    BvhExporter *e = exporter;
    if (!e || !skeleton)
        return;
    track_reset(&e->track, skeleton);
    e->frame_time = json_number(config, "frame_time", 1.0 / 60.0);
    if (e->frame_time <= 0)
        e->frame_time = 1.0 / 60.0;
}

EXPORT void KeyBvh(void *exporter, Skeleton *skeleton, double timecode)
{
    BvhExporter *e = exporter;
    if (e && skeleton)
        track_key(&e->track, skeleton, timecode);
}

static void write_name(FILE *f, const char *name)
{
    for (const char *c = name; *c; c++)
        fputc(isspace((unsigned char)*c) ? '_' : *c, f);
}

static void indent(FILE *f, int depth)
{
    for (int i = 0; i < depth; i++)
        fputc('\t', f);
}

static void write_joint(FILE *f, const Track *t, int bone, int depth)
{
    const float *r = t->rest[bone];
    indent(f, depth);
    fputs(t->parent[bone] < 0 ? "ROOT " : "JOINT ", f);
    write_name(f, t->name[bone]);
    fputc('\n', f);
    indent(f, depth);
    fputs("{\n", f);
    indent(f, depth + 1);
    fprintf(f, "OFFSET %.6f %.6f %.6f\n", r[0], r[1], r[2]);
    indent(f, depth + 1);
    fputs(t->parent[bone] < 0 ? "CHANNELS 6 Xposition Yposition Zposition Zrotation Xrotation Yrotation\n"
                              : "CHANNELS 3 Zrotation Xrotation Yrotation\n", f);

    int children = 0;
    for (int i = 0; i < t->count; i++)
    {
        if (t->parent[i] == bone)
        {
            write_joint(f, t, i, depth + 1);
            children++;
        }
    }
    if (children == 0)
    {
        /* A leaf ends one more bone length along its own offset. */
        indent(f, depth + 1);
        fputs("End Site\n", f);
        indent(f, depth + 1);
        fputs("{\n", f);
        indent(f, depth + 2);
        fprintf(f, "OFFSET %.6f %.6f %.6f\n", r[0], r[1], r[2]);
        indent(f, depth + 1);
        fputs("}\n", f);
    }
    indent(f, depth);
    fputs("}\n", f);
}

/* The pose of one bone at time ms, between the keys around it. */
static void sample(const Track *t, int bone, double ms, int *cursor, float out[POSE_FLOATS])
{
    while (*cursor + 1 < t->frames && t->times[*cursor + 1] <= ms)
        (*cursor)++;
    int a = *cursor, b = a + 1 < t->frames ? a + 1 : a;
    double span = t->times[b] - t->times[a];
    double k = span > 0 ? (ms - t->times[a]) / span : 0;
    k = k < 0 ? 0 : (k > 1 ? 1 : k);
    const float *pa = track_pose(t, a, bone), *pb = track_pose(t, b, bone);
    for (int i = 0; i < 3; i++)
        out[i] = (float)(pa[i] + (pb[i] - pa[i]) * k);
    quat_slerp(pa + 3, pb + 3, k, out + 3);
}

EXPORT void SaveBvh(void *exporter, const char *filepath)
{
    BvhExporter *e = exporter;
    if (!e || !filepath)
        return;
    const Track *t = &e->track;
    FILE *f = fopen(filepath, "wb");
    if (!f)
        return;

    fputs("HIERARCHY\n", f);
    for (int i = 0; i < t->count; i++)
        if (t->parent[i] < 0)
            write_joint(f, t, i, 0);

    double step = e->frame_time * 1000.0;
    int frames = t->frames > 0 ? (int)floor((t->times[t->frames - 1] - t->times[0]) / step + 1e-6) + 1 : 0;
    fputs("MOTION\n", f);
    fprintf(f, "Frames: %d\n", frames);
    fprintf(f, "Frame Time: %.6f\n", e->frame_time);

    double *previous = calloc((size_t)t->count * 3 + 1, sizeof(double));
    int cursor = 0;
    for (int frame = 0; frame < frames && previous; frame++)
    {
        double ms = t->times[0] + frame * step;
        int start = cursor;
        /* Joints in the order the hierarchy lists them: depth first from each root. */
        int stack[MAX_BONES], top = 0;
        for (int i = t->count - 1; i >= 0; i--)
            if (t->parent[i] < 0)
                stack[top++] = i;
        int first = 1;
        while (top > 0)
        {
            int bone = stack[--top];
            float pose[POSE_FLOATS];
            cursor = start;
            sample(t, bone, ms, &cursor, pose);
            double euler[3];
            quat_to_euler_zxy(pose + 3, euler);
            if (frame > 0)
                unwrap_degrees(euler, previous + bone * 3);
            memcpy(previous + bone * 3, euler, sizeof(euler));
            if (t->parent[bone] < 0)
                fprintf(f, "%s%.6f %.6f %.6f", first ? "" : " ", pose[0], pose[1], pose[2]);
            fprintf(f, "%s%.6f %.6f %.6f", first && t->parent[bone] >= 0 ? "" : " ", euler[2], euler[0], euler[1]);
            first = 0;
            for (int i = t->count - 1; i >= 0; i--)
                if (t->parent[i] == bone && top < MAX_BONES)
                    stack[top++] = i;
        }
        fputc('\n', f);
    }
    free(previous);
    fclose(f);
}
