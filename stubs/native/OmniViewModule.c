/* Stand-in for the maker's pose processor OmniViewModule, as src/OmniViewCapture.cs binds it:

     void* CreateProcessor(void);
     void DestroyProcessor(void* processor);
     int32_t UnreadyModels(void* processor, const char* json);     // > 0: models need optimizing
     void OptimizeModels(void* processor, const char* json, int32_t cameras, int32_t actors);
     int32_t Initialize(void* processor, const char* json);        // C# bool
     void Process(void* processor, int32_t cameraCount, void** cameras, GetFrameFunc getFrame,
                  const CalibrationDataStruct* calib, ProcessorFlags* flags, Actors* actors);
     void Reset(void* processor);

   No model runs here: the models' [address, size] in the JSON are ignored, so none is ever unready,
   and of the JSON only the room (room_min_x ... room_max_z) is kept. Process finds the bright parts
   of every camera's frame (runs of columns holding the frame's brightest pixels, left to right),
   casts a ray through each one's centroid with the camera's intrinsics and extrinsic (camera to
   world, row-major, camera axes x right, y down, z forward; an all-zero extrinsic stands for a
   camera 3 m in front of the origin at 1.2 m, looking back at it), and places one person where
   the rays of the cameras meet (or, seen by one camera, at the distance its height in the image
   gives), standing on the floor (y = 0, y up), inside the room when there is one, facing the
   first camera that sees it. Each person keeps its actor slot from frame to frame by nearness
   until Reset; its skeleton is tracked with a standing pose in keypoints and raw_keypoints
   (keypoints.h), scores 1. */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include "skeleton.h"
#include "keypoints.h"

#define MAX_COLUMNS 320
#define PERSON_HEIGHT 1.7
#define HIP_HEIGHT 0.95f

typedef struct { double x, y, z; } Vec3;

typedef struct
{
    double u, v, top, bottom;
} Blob;

typedef struct
{
    int max_actors;
    int has_room;
    double room_min_x, room_max_x, room_min_y, room_max_y;
    int slot_used[MAX_ACTORS];
    Vec3 slot_pos[MAX_ACTORS];
} OmniView;

/* A standing person facing +z, its left at +x: offsets from the hip centre in metres. */
static const float standing[KP_BODY_COUNT][3] = {
    { 0.00f, 0.65f, 0.10f },                          /* nose */
    { 0.03f, 0.69f, 0.08f }, { -0.03f, 0.69f, 0.08f }, /* eyes */
    { 0.07f, 0.67f, 0.00f }, { -0.07f, 0.67f, 0.00f }, /* ears */
    { 0.17f, 0.42f, 0.00f }, { -0.17f, 0.42f, 0.00f }, /* shoulders */
    { 0.20f, 0.14f, 0.00f }, { -0.20f, 0.14f, 0.00f }, /* elbows */
    { 0.22f, -0.11f, 0.03f }, { -0.22f, -0.11f, 0.03f }, /* wrists */
    { 0.09f, -0.05f, 0.00f }, { -0.09f, -0.05f, 0.00f }, /* hips */
    { 0.09f, -0.47f, 0.01f }, { -0.09f, -0.47f, 0.01f }, /* knees */
    { 0.09f, -0.89f, 0.00f }, { -0.09f, -0.89f, 0.00f }, /* ankles */
    { 0.10f, -0.95f, 0.13f }, { 0.14f, -0.95f, 0.10f }, { 0.09f, -0.95f, -0.05f }, /* left toes, heel */
    { -0.10f, -0.95f, 0.13f }, { -0.14f, -0.95f, 0.10f }, { -0.09f, -0.95f, -0.05f }, /* right toes, heel */
    { 0.00f, 0.00f, 0.00f },                          /* hip centre */
};

static double number_after(const char *json, const char *key, int *found)
{
    const char *p = json ? strstr(json, key) : NULL;
    *found = 0;
    if (!p || !(p = strchr(p + strlen(key), ':')))
        return 0;
    char *end;
    double value = strtod(p + 1, &end);
    *found = end != p + 1;
    return value;
}

EXPORT void *CreateProcessor(void)
{
    return calloc(1, sizeof(OmniView));
}

EXPORT void DestroyProcessor(void *processor)
{
    free(processor);
}

EXPORT int32_t UnreadyModels(void *processor, const char *json)
{
    (void)processor;
    (void)json;
    return 0;
}

EXPORT void OptimizeModels(void *processor, const char *json, int32_t cameras, int32_t actors)
{
    (void)json;
    (void)cameras;
    if (processor)
        ((OmniView *)processor)->max_actors = actors > 0 && actors < MAX_ACTORS ? actors : 0;
}

EXPORT int32_t Initialize(void *processor, const char *json)
{
    OmniView *ov = processor;
    if (!ov || !json)
        return 0;
    int a, b, c, d;
    ov->room_min_x = number_after(json, "\"room_min_x\"", &a);
    ov->room_max_x = number_after(json, "\"room_max_x\"", &b);
    ov->room_min_y = number_after(json, "\"room_min_y\"", &c);
    ov->room_max_y = number_after(json, "\"room_max_y\"", &d);
    ov->has_room = a && b && c && d && ov->room_min_x < ov->room_max_x && ov->room_min_y < ov->room_max_y;
    return 1;
}

EXPORT void Reset(void *processor)
{
    OmniView *ov = processor;
    if (ov)
        memset(ov->slot_used, 0, sizeof(ov->slot_used));
}

/* The bright parts of a BGR24 frame, left to right; returns how many (at most max). */
static int find_blobs(const DecodedFrame *f, Blob *blobs, int max)
{
    int step = (f->width + MAX_COLUMNS - 1) / MAX_COLUMNS, columns = (f->width + step - 1) / step, peak = 0, n = 0;
    int count[MAX_COLUMNS] = { 0 };
    double sum_v[MAX_COLUMNS] = { 0 }, top[MAX_COLUMNS], bottom[MAX_COLUMNS];
    if (step < 1)
        step = 1;
    for (int y = 0; y < f->height; y += step)
        for (int x = 0; x < f->width; x += step)
        {
            const unsigned char *p = f->buffer + ((size_t)y * f->width + x) * 3;
            int luma = (p[0] * 29 + p[1] * 150 + p[2] * 77) >> 8;
            if (luma > peak)
                peak = luma;
        }
    if (peak < 128)
        return 0;
    for (int y = 0; y < f->height; y += step)
        for (int x = 0; x < f->width; x += step)
        {
            const unsigned char *p = f->buffer + ((size_t)y * f->width + x) * 3;
            int c = x / step;
            if (((p[0] * 29 + p[1] * 150 + p[2] * 77) >> 8) < peak - 32)
                continue;
            if (count[c] == 0 || y < top[c])
                top[c] = y;
            if (count[c] == 0 || y > bottom[c])
                bottom[c] = y;
            count[c]++;
            sum_v[c] += y;
        }
    for (int c = 0; c < columns && n < max;)
    {
        if (count[c] == 0)
        {
            c++;
            continue;
        }
        int total = 0, gap = 0;
        double su = 0, sv = 0, t = top[c], b = bottom[c];
        for (; c < columns && gap <= 2; c++)
        {
            if (count[c] == 0)
            {
                gap++;
                continue;
            }
            gap = 0;
            total += count[c];
            su += ((double)c * step + step / 2.0) * count[c];
            sv += sum_v[c];
            t = top[c] < t ? top[c] : t;
            b = bottom[c] > b ? bottom[c] : b;
        }
        if (total >= 4)
            blobs[n++] = (Blob){ su / total, sv / total, t, b + step };
    }
    return n;
}

/* The ray through the blob's centroid in world space, and the camera's distance to a person of the
   blob's height; returns 0 for a camera without an extrinsic. */
static int camera_ray(const CalibrationDataStruct *calib, const DecodedFrame *f, const Blob *blob, Vec3 *origin, Vec3 *dir, double *distance)
{
    static const double fallback[16] = { 1, 0, 0, 0, 0, -1, 0, 1.2, 0, 0, -1, 3, 0, 0, 0, 1 };
    const double *k = calib->Intrinsic, *e = calib->Extrinsic;
    double fx = k[0], fy = k[4], cx = k[2], cy = k[5];
    int posed = 0;
    if (fx <= 0 || fy <= 0)
    {
        fx = fy = f->width;
        cx = f->width / 2.0;
        cy = f->height / 2.0;
    }
    for (int i = 0; i < 16; i++)
        posed |= e[i] != 0;
    if (!posed)
        e = fallback;
    double a = (blob->u - cx) / fx, b = (blob->v - cy) / fy;
    Vec3 d = { e[0] * a + e[1] * b + e[2], e[4] * a + e[5] * b + e[6], e[8] * a + e[9] * b + e[10] };
    double len = sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
    *dir = (Vec3){ d.x / len, d.y / len, d.z / len };
    *origin = (Vec3){ e[3], e[7], e[11] };
    *distance = fy * PERSON_HEIGHT / (blob->bottom - blob->top > 1 ? blob->bottom - blob->top : 1);
    *distance = *distance < 1 ? 1 : *distance > 8 ? 8 : *distance;
    return posed;
}

/* The point nearest to all rays; 0 when they are (nearly) parallel. */
static int closest_point(const Vec3 *o, const Vec3 *d, int n, Vec3 *out)
{
    double m[3][3] = { { 0 } }, r[3] = { 0 };
    for (int i = 0; i < n; i++)
    {
        double dv[3] = { d[i].x, d[i].y, d[i].z }, ov[3] = { o[i].x, o[i].y, o[i].z };
        for (int a = 0; a < 3; a++)
            for (int b = 0; b < 3; b++)
            {
                double p = (a == b) - dv[a] * dv[b];
                m[a][b] += p;
                r[a] += p * ov[b];
            }
    }
    double det = m[0][0] * (m[1][1] * m[2][2] - m[1][2] * m[2][1]) - m[0][1] * (m[1][0] * m[2][2] - m[1][2] * m[2][0]) +
                 m[0][2] * (m[1][0] * m[2][1] - m[1][1] * m[2][0]);
    if (n < 2 || fabs(det) < 1e-3)
        return 0;
    double x[3];
    for (int c = 0; c < 3; c++)
    {
        double t[3][3];
        memcpy(t, m, sizeof(t));
        for (int a = 0; a < 3; a++)
            t[a][c] = r[a];
        x[c] = (t[0][0] * (t[1][1] * t[2][2] - t[1][2] * t[2][1]) - t[0][1] * (t[1][0] * t[2][2] - t[1][2] * t[2][0]) +
                t[0][2] * (t[1][0] * t[2][1] - t[1][1] * t[2][0])) / det;
    }
    *out = (Vec3){ x[0], x[1], x[2] };
    return 1;
}

static void write_skeleton(Skeleton *s, Vec3 hips, Vec3 facing)
{
    double len = sqrt(facing.x * facing.x + facing.z * facing.z);
    double fz = len > 1e-6 ? facing.z / len : 1, fx = len > 1e-6 ? facing.x / len : 0;
    s->tracking_state = 1;
    for (int i = 0; i < KP_BODY_COUNT; i++)
    {
        /* Turned about y so that +z becomes the facing direction. */
        double x = standing[i][0], z = standing[i][2];
        float p[4] = { (float)(hips.x + x * fz + z * fx), (float)(hips.y + standing[i][1]), (float)(hips.z - x * fx + z * fz), 1.0f };
        memcpy(&s->keypoints[i * 4], p, sizeof(p));
        memcpy(&s->raw_keypoints[i * 4], p, sizeof(p));
    }
}

EXPORT void Process(void *processor, int32_t cameraCount, void **cameras, GetFrameFunc getFrame,
                    const CalibrationDataStruct *calib, ProcessorFlags *flags, Actors *actors)
{
    OmniView *ov = processor;
    (void)flags;
    if (!ov || !actors)
        return;
    memset(actors, 0, sizeof(*actors));
    if (!cameras || !getFrame || !calib || cameraCount <= 0)
        return;
    int cams = cameraCount < MAX_CAMERAS ? cameraCount : MAX_CAMERAS, people = 0;
    int limit = ov->max_actors > 0 ? ov->max_actors : MAX_ACTORS;
    Blob blobs[MAX_CAMERAS][MAX_ACTORS];
    int blob_count[MAX_CAMERAS] = { 0 };
    DecodedFrame frames[MAX_CAMERAS];
    for (int c = 0; c < cams; c++)
    {
        frames[c] = getFrame(cameras[c], 0);
        if (frames[c].buffer && frames[c].width > 0 && frames[c].height > 0)
            blob_count[c] = find_blobs(&frames[c], blobs[c], limit);
        people = blob_count[c] > people ? blob_count[c] : people;
    }

    Vec3 found[MAX_ACTORS], facing[MAX_ACTORS];
    for (int k = 0; k < people; k++)
    {
        Vec3 origins[MAX_CAMERAS], dirs[MAX_CAMERAS], guess = { 0, 0, 0 }, point, first;
        int n = 0, seen = 0;
        for (int c = 0; c < cams; c++)
        {
            Vec3 o, d;
            double distance;
            if (blob_count[c] <= k)
                continue;
            /* Only posed cameras' rays meet; the others share one made-up place. */
            if (camera_ray(&calib[c], &frames[c], &blobs[c][k], &o, &d, &distance))
            {
                origins[n] = o;
                dirs[n++] = d;
            }
            if (seen++ == 0)
                first = o;
            guess.x += o.x + d.x * distance;
            guess.z += o.z + d.z * distance;
        }
        if (!closest_point(origins, dirs, n, &point))
            point = (Vec3){ guess.x / seen, 0, guess.z / seen };
        if (ov->has_room)
        {
            point.x = point.x < ov->room_min_x ? ov->room_min_x : point.x > ov->room_max_x ? ov->room_max_x : point.x;
            point.z = point.z < ov->room_min_y ? ov->room_min_y : point.z > ov->room_max_y ? ov->room_max_y : point.z;
        }
        found[k] = (Vec3){ point.x, HIP_HEIGHT, point.z };
        facing[k] = (Vec3){ first.x - point.x, 0, first.z - point.z };
    }

    /* Each person takes the free slot that was nearest last frame, else the first free one. */
    int taken[MAX_ACTORS] = { 0 }, slot_of[MAX_ACTORS];
    for (int k = 0; k < people; k++)
    {
        int best = -1;
        double best_d = 1.0;
        for (int s = 0; s < MAX_ACTORS; s++)
        {
            double dx = ov->slot_pos[s].x - found[k].x, dz = ov->slot_pos[s].z - found[k].z, d = sqrt(dx * dx + dz * dz);
            if (ov->slot_used[s] && !taken[s] && d < best_d)
            {
                best = s;
                best_d = d;
            }
        }
        slot_of[k] = best;
        if (best >= 0)
            taken[best] = 1;
    }
    for (int k = 0; k < people; k++)
        for (int s = 0; slot_of[k] < 0 && s < limit; s++)
            if (!taken[s] && !ov->slot_used[s])
                taken[slot_of[k] = s] = 1;
    for (int k = 0; k < people; k++)
        for (int s = 0; slot_of[k] < 0 && s < limit; s++)
            if (!taken[s])
                taken[slot_of[k] = s] = 1;

    memset(ov->slot_used, 0, sizeof(ov->slot_used));
    for (int k = 0; k < people; k++)
    {
        int s = slot_of[k];
        if (s < 0)
            continue;
        ov->slot_used[s] = 1;
        ov->slot_pos[s] = found[k];
        write_skeleton(&actors->skeletons[s], found[k], facing[k]);
    }
}
