/* Shared by the exporter stand-ins (BvhExporter, FbxExporter, GltfExporter): the bone list taken
   from the skeleton given to Initialize, the keyed poses, quaternion helpers and a small lookup of
   the settings JSON. */
#ifndef CALVAVO_EXPORT_COMMON_H
#define CALVAVO_EXPORT_COMMON_H

#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include "skeleton.h"

#define PI_D 3.14159265358979323846
#define POSE_FLOATS 7 /* x y z qx qy qz qw */

/* The named slots of the Initialize skeleton, in slot order, with their rest pose, and every
   keyed pose of those slots. */
typedef struct
{
    int count;
    int slot[MAX_BONES];
    int parent[MAX_BONES]; /* index into this list, -1 for a root */
    char name[MAX_BONES][64];
    float rest[MAX_BONES][10]; /* x y z qx qy qz qw sx sy sz */
    int frames, capacity;
    double *times; /* milliseconds */
    float *poses;  /* frames * count * POSE_FLOATS */
} Track;

static inline void quat_normalize(float q[4])
{
    double n = sqrt((double)q[0] * q[0] + (double)q[1] * q[1] + (double)q[2] * q[2] + (double)q[3] * q[3]);
    if (n < 1e-12)
    {
        q[0] = q[1] = q[2] = 0.0f;
        q[3] = 1.0f;
        return;
    }
    for (int i = 0; i < 4; i++)
        q[i] = (float)(q[i] / n);
}

static inline void track_reset(Track *t, const Skeleton *skeleton)
{
    int index_of[MAX_BONES];
    free(t->times);
    free(t->poses);
    memset(t, 0, sizeof(*t));

    for (int s = 0; s < MAX_BONES; s++)
    {
        index_of[s] = -1;
        if (skeleton->bones[s].name[0] == '\0')
            continue;
        const Bone *b = &skeleton->bones[s];
        int i = t->count++;
        index_of[s] = i;
        t->slot[i] = s;
        memcpy(t->name[i], b->name, 63);
        t->name[i][63] = '\0';
        float *r = t->rest[i];
        r[0] = b->x; r[1] = b->y; r[2] = b->z;
        r[3] = b->qx; r[4] = b->qy; r[5] = b->qz; r[6] = b->qw;
        quat_normalize(r + 3);
        r[7] = b->sx == 0 ? 1.0f : b->sx;
        r[8] = b->sy == 0 ? 1.0f : b->sy;
        r[9] = b->sz == 0 ? 1.0f : b->sz;
    }
    for (int i = 0; i < t->count; i++)
    {
        int p = skeleton->bones[t->slot[i]].parentIndex;
        t->parent[i] = (p >= 0 && p < MAX_BONES && p != t->slot[i]) ? index_of[p] : -1;
    }
}

/* Stores the pose of every listed slot of the keyed skeleton at the given time. */
static inline void track_key(Track *t, const Skeleton *skeleton, double time_ms)
{
    if (t->count == 0)
        return;
    if (t->frames == t->capacity)
    {
        int capacity = t->capacity ? t->capacity * 2 : 256;
        double *times = realloc(t->times, sizeof(double) * capacity);
        if (!times)
            return;
        t->times = times;
        float *poses = realloc(t->poses, sizeof(float) * POSE_FLOATS * t->count * capacity);
        if (!poses)
            return;
        t->poses = poses;
        t->capacity = capacity;
    }
    float *pose = t->poses + (size_t)t->frames * t->count * POSE_FLOATS;
    for (int i = 0; i < t->count; i++)
    {
        const Bone *b = &skeleton->bones[t->slot[i]];
        float *p = pose + i * POSE_FLOATS;
        p[0] = b->x; p[1] = b->y; p[2] = b->z;
        p[3] = b->qx; p[4] = b->qy; p[5] = b->qz; p[6] = b->qw;
        quat_normalize(p + 3);
    }
    t->times[t->frames++] = time_ms;
}

static inline float *track_pose(const Track *t, int frame, int bone)
{
    return t->poses + ((size_t)frame * t->count + bone) * POSE_FLOATS;
}

static inline void track_free(Track *t)
{
    free(t->times);
    free(t->poses);
    t->times = NULL;
    t->poses = NULL;
    t->frames = t->capacity = 0;
}

/* The rotation matrix (column vectors) of a unit quaternion x y z w. */
static inline void quat_to_matrix(const float q[4], double m[3][3])
{
    double x = q[0], y = q[1], z = q[2], w = q[3];
    m[0][0] = 1 - 2 * (y * y + z * z); m[0][1] = 2 * (x * y - z * w);     m[0][2] = 2 * (x * z + y * w);
    m[1][0] = 2 * (x * y + z * w);     m[1][1] = 1 - 2 * (x * x + z * z); m[1][2] = 2 * (y * z - x * w);
    m[2][0] = 2 * (x * z - y * w);     m[2][1] = 2 * (y * z + x * w);     m[2][2] = 1 - 2 * (x * x + y * y);
}

/* Degrees from radians, with rounding noise around zero written as 0. */
static inline double degrees(double radians)
{
    double d = radians * 180 / PI_D;
    return fabs(d) < 1e-6 ? 0.0 : d;
}

/* Euler angles in degrees with R = Rz * Ry * Rx (x applied first): FBX's default order. */
static inline void quat_to_euler_xyz(const float q[4], double out[3])
{
    double m[3][3];
    quat_to_matrix(q, m);
    double y = atan2(-m[2][0], hypot(m[0][0], m[1][0]));
    double x, z;
    if (fabs(m[2][0]) < 0.9999999)
    {
        x = atan2(m[2][1], m[2][2]);
        z = atan2(m[1][0], m[0][0]);
    }
    else
    {
        x = 0;
        z = atan2(-m[0][1], m[1][1]);
    }
    out[0] = degrees(x);
    out[1] = degrees(y);
    out[2] = degrees(z);
}

/* Euler angles in degrees (x, y, z) with R = Rz * Rx * Ry: the BVH channel order
   Zrotation Xrotation Yrotation. */
static inline void quat_to_euler_zxy(const float q[4], double out[3])
{
    double m[3][3];
    quat_to_matrix(q, m);
    double x = atan2(m[2][1], hypot(m[0][1], m[1][1]));
    double y, z;
    if (fabs(m[2][1]) < 0.9999999)
    {
        y = atan2(-m[2][0], m[2][2]);
        z = atan2(-m[0][1], m[1][1]);
    }
    else
    {
        y = 0;
        z = atan2(m[1][0], m[0][0]);
    }
    out[0] = degrees(x);
    out[1] = degrees(y);
    out[2] = degrees(z);
}

/* Moves each angle by whole turns to the one nearest the previous frame's, so curves don't jump. */
static inline void unwrap_degrees(double angles[3], const double previous[3])
{
    for (int i = 0; i < 3; i++)
    {
        while (angles[i] - previous[i] > 180)
            angles[i] -= 360;
        while (angles[i] - previous[i] < -180)
            angles[i] += 360;
    }
}

static inline void quat_slerp(const float a[4], const float b[4], double t, float out[4])
{
    double dot = (double)a[0] * b[0] + (double)a[1] * b[1] + (double)a[2] * b[2] + (double)a[3] * b[3];
    double sign = dot < 0 ? -1 : 1;
    dot *= sign;
    double wa = 1 - t, wb = t;
    if (dot < 0.9995)
    {
        double angle = acos(dot);
        wa = sin((1 - t) * angle) / sin(angle);
        wb = sin(t * angle) / sin(angle);
    }
    for (int i = 0; i < 4; i++)
        out[i] = (float)(wa * a[i] + wb * sign * b[i]);
    quat_normalize(out);
}

/* The value after "key": in a flat JSON object, or NULL. */
static inline const char *json_value(const char *json, const char *key)
{
    if (!json)
        return NULL;
    size_t len = strlen(key);
    for (const char *p = strchr(json, '"'); p; p = strchr(p + 1, '"'))
    {
        if (strncmp(p + 1, key, len) == 0 && p[len + 1] == '"')
        {
            const char *v = p + len + 2;
            while (isspace((unsigned char)*v))
                v++;
            if (*v != ':')
                continue;
            v++;
            while (isspace((unsigned char)*v))
                v++;
            return v;
        }
    }
    return NULL;
}

/* A number, or a string holding one; the fallback when the key is missing or null. */
static inline double json_number(const char *json, const char *key, double fallback)
{
    const char *v = json_value(json, key);
    if (!v)
        return fallback;
    if (*v == '"')
        v++;
    char *end;
    double d = strtod(v, &end);
    return end == v ? fallback : d;
}

/* A string value copied into out (escapes kept as their character); fallback when missing. */
static inline void json_string(const char *json, const char *key, const char *fallback, char *out, size_t size)
{
    const char *v = json_value(json, key);
    size_t n = 0;
    if (v && *v == '"')
    {
        for (v++; *v && *v != '"' && n + 1 < size; v++)
        {
            if (*v == '\\' && v[1])
                v++;
            out[n++] = *v;
        }
        out[n] = '\0';
        return;
    }
    snprintf(out, size, "%s", fallback);
}

#endif
