/* Stand-in for the maker's IK library IKRigModule, as src/DllImports/IKRigProcessor.cs binds it:

     void* CreateIKRig(void);
     void DestroyIKRig(void* rig);
     void FitSkeleton(void* rig, Skeleton* template, const float* keypoints, const float* raw_keypoints);
     int32_t CalculateRig(void* rig, const float* keypoints, uint8_t* rig_out, int32_t capacity);
     int32_t Retarget(void* rig, Skeleton* target, const int32_t* mapping);
     void SetDrawLineCallback(void* rig, DrawLineFunc callback);

   The template's bone ids are the IKRigBoneMapping slots (NeoBot.json). The fit puts the root at
   the hip centre, turns it to the hips and shoulders and aims each limb bone along its keypoint
   segment (keypoints.h), writes the pose back into the template, keeps it and draws every fitted
   bone through the callback. The rig packet is, for bone ids 0 to the last fitted one, the global
   position (x, y, z) and rotation (x, y, z, w) as floats, then one free byte. Retarget gives each
   mapped target bone the fitted bone's rotation away from its rest pose (targets rest at identity
   rotations) and the hips' place. */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include "skeleton.h"
#include "keypoints.h"

#define MAPPING_SLOTS 63

typedef void (*DrawLineFunc)(float x1, float y1, float z1, float x2, float y2, float z2);

typedef struct { float x, y, z; } Vec3;
typedef struct { float x, y, z, w; } Quat;

typedef struct
{
    int fitted;
    int count;                       /* bone ids below this are in use */
    int used[MAX_BONES];
    int parent[MAX_BONES];
    Vec3 local_pos[MAX_BONES];
    Quat local_rot[MAX_BONES];
    Vec3 global_pos[MAX_BONES];
    Quat global_rot[MAX_BONES];
    Quat rest_global_rot[MAX_BONES];
    DrawLineFunc draw_line;
} IKRig;

/* IKRigBoneMapping slots the fit uses. */
enum
{
    HIPS = 0, LEFT_UPPER_LEG, RIGHT_UPPER_LEG, LEFT_LOWER_LEG, RIGHT_LOWER_LEG, LEFT_FOOT, RIGHT_FOOT,
    SPINE, CHEST, NECK, HEAD, LEFT_SHOULDER, RIGHT_SHOULDER, LEFT_UPPER_ARM, RIGHT_UPPER_ARM,
    LEFT_LOWER_ARM, RIGHT_LOWER_ARM, LEFT_HAND, RIGHT_HAND, LEFT_TOES, RIGHT_TOES
};

/* Keypoints past the layout's end: midpoints the segments below use. */
enum { MID_HIPS = -1, MID_SHOULDERS = -2, MID_EARS = -3 };

/* Each bone aimed at its child along the keypoint segment from -> to. */
static const struct { int bone, child, from, to; } segments[] = {
    { SPINE, CHEST, MID_HIPS, MID_SHOULDERS },
    { CHEST, NECK, MID_HIPS, MID_SHOULDERS },
    { NECK, HEAD, MID_SHOULDERS, MID_EARS },
    { LEFT_UPPER_LEG, LEFT_LOWER_LEG, KP_LEFT_HIP, KP_LEFT_KNEE },
    { RIGHT_UPPER_LEG, RIGHT_LOWER_LEG, KP_RIGHT_HIP, KP_RIGHT_KNEE },
    { LEFT_LOWER_LEG, LEFT_FOOT, KP_LEFT_KNEE, KP_LEFT_ANKLE },
    { RIGHT_LOWER_LEG, RIGHT_FOOT, KP_RIGHT_KNEE, KP_RIGHT_ANKLE },
    { LEFT_FOOT, LEFT_TOES, KP_LEFT_ANKLE, KP_LEFT_BIG_TOE },
    { RIGHT_FOOT, RIGHT_TOES, KP_RIGHT_ANKLE, KP_RIGHT_BIG_TOE },
    { LEFT_UPPER_ARM, LEFT_LOWER_ARM, KP_LEFT_SHOULDER, KP_LEFT_ELBOW },
    { RIGHT_UPPER_ARM, RIGHT_LOWER_ARM, KP_RIGHT_SHOULDER, KP_RIGHT_ELBOW },
    { LEFT_LOWER_ARM, LEFT_HAND, KP_LEFT_ELBOW, KP_LEFT_WRIST },
    { RIGHT_LOWER_ARM, RIGHT_HAND, KP_RIGHT_ELBOW, KP_RIGHT_WRIST },
};

static Vec3 v_add(Vec3 a, Vec3 b) { Vec3 r = { a.x + b.x, a.y + b.y, a.z + b.z }; return r; }
static Vec3 v_sub(Vec3 a, Vec3 b) { Vec3 r = { a.x - b.x, a.y - b.y, a.z - b.z }; return r; }
static Vec3 v_scale(Vec3 a, float s) { Vec3 r = { a.x * s, a.y * s, a.z * s }; return r; }
static float v_dot(Vec3 a, Vec3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
static Vec3 v_cross(Vec3 a, Vec3 b) { Vec3 r = { a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x }; return r; }
static float v_len(Vec3 a) { return sqrtf(v_dot(a, a)); }

static int v_normalize(Vec3 *a)
{
    float l = v_len(*a);
    if (l < 1e-6f)
        return 0;
    *a = v_scale(*a, 1.0f / l);
    return 1;
}

static const Quat q_identity = { 0, 0, 0, 1 };

static Quat q_mul(Quat a, Quat b)
{
    Quat r = {
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z
    };
    return r;
}

static Quat q_conj(Quat a) { Quat r = { -a.x, -a.y, -a.z, a.w }; return r; }

static Quat q_normalize(Quat a)
{
    float l = sqrtf(a.x * a.x + a.y * a.y + a.z * a.z + a.w * a.w);
    if (l < 1e-6f)
        return q_identity;
    Quat r = { a.x / l, a.y / l, a.z / l, a.w / l };
    return r;
}

static Vec3 q_rotate(Quat q, Vec3 v)
{
    Vec3 u = { q.x, q.y, q.z };
    Vec3 t = v_scale(v_cross(u, v), 2.0f);
    return v_add(v_add(v, v_scale(t, q.w)), v_cross(u, t));
}

/* The shortest rotation turning direction a onto direction b. */
static Quat q_from_to(Vec3 a, Vec3 b)
{
    if (!v_normalize(&a) || !v_normalize(&b))
        return q_identity;
    float d = v_dot(a, b);
    if (d < -0.9999f)
    {
        Vec3 axis = v_cross(a, fabsf(a.x) < 0.9f ? (Vec3){ 1, 0, 0 } : (Vec3){ 0, 1, 0 });
        v_normalize(&axis);
        Quat r = { axis.x, axis.y, axis.z, 0 };
        return r;
    }
    Vec3 c = v_cross(a, b);
    Quat r = { c.x, c.y, c.z, 1.0f + d };
    return q_normalize(r);
}

/* The rotation of the orthonormal frame (x along side, y towards up, z = x cross y). */
static Quat q_from_frame(Vec3 side, Vec3 up)
{
    Vec3 x = side, y, z;
    v_normalize(&x);
    y = v_sub(up, v_scale(x, v_dot(up, x)));
    v_normalize(&y);
    z = v_cross(x, y);
    float m00 = x.x, m11 = y.y, m22 = z.z, trace = m00 + m11 + m22;
    Quat q;
    if (trace > 0)
    {
        float s = sqrtf(trace + 1.0f) * 2.0f;
        q.w = 0.25f * s; q.x = (y.z - z.y) / s; q.y = (z.x - x.z) / s; q.z = (x.y - y.x) / s;
    }
    else if (m00 > m11 && m00 > m22)
    {
        float s = sqrtf(1.0f + m00 - m11 - m22) * 2.0f;
        q.w = (y.z - z.y) / s; q.x = 0.25f * s; q.y = (y.x + x.y) / s; q.z = (z.x + x.z) / s;
    }
    else if (m11 > m22)
    {
        float s = sqrtf(1.0f + m11 - m00 - m22) * 2.0f;
        q.w = (z.x - x.z) / s; q.x = (y.x + x.y) / s; q.y = 0.25f * s; q.z = (z.y + y.z) / s;
    }
    else
    {
        float s = sqrtf(1.0f + m22 - m00 - m11) * 2.0f;
        q.w = (x.y - y.x) / s; q.x = (z.x + x.z) / s; q.y = (z.y + y.z) / s; q.z = 0.25f * s;
    }
    return q_normalize(q);
}

static Quat bone_rot(const Bone *b)
{
    Quat q = { b->qx, b->qy, b->qz, b->qw };
    return q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0 ? q_identity : q_normalize(q);
}

/* A keypoint from the tracked set, else from the raw set; 0 when neither has it. */
static int keypoint(const float *kp, const float *raw, int index, Vec3 *out)
{
    if (index == MID_HIPS || index == MID_SHOULDERS || index == MID_EARS)
    {
        int a = index == MID_HIPS ? KP_LEFT_HIP : index == MID_SHOULDERS ? KP_LEFT_SHOULDER : KP_LEFT_EAR;
        Vec3 l, r;
        if (index == MID_HIPS && keypoint(kp, raw, KP_HIP_CENTRE, out))
            return 1;
        if (!keypoint(kp, raw, a, &l) || !keypoint(kp, raw, a + 1, &r))
            return 0;
        *out = v_scale(v_add(l, r), 0.5f);
        return 1;
    }
    if (kp && index < KEYPOINTS && kp[index * 4 + 3] > 0)
    {
        out->x = kp[index * 4]; out->y = kp[index * 4 + 1]; out->z = kp[index * 4 + 2];
        return 1;
    }
    if (raw && index < RAW_KEYPOINTS && raw[index * 4 + 3] > 0)
    {
        out->x = raw[index * 4]; out->y = raw[index * 4 + 1]; out->z = raw[index * 4 + 2];
        return 1;
    }
    return 0;
}

/* Bone ids ordered so that every parent comes before its children; returns how many. */
static int depth_order(const int *used, const int *parent, int count, int *order)
{
    int depth[MAX_BONES], n = 0;
    for (int i = 0; i < count; i++)
    {
        depth[i] = 0;
        for (int p = parent[i]; p >= 0 && p < count && depth[i] < MAX_BONES; p = parent[p])
            depth[i]++;
    }
    for (int d = 0; d <= MAX_BONES && n < count; d++)
        for (int i = 0; i < count; i++)
            if (used[i] && depth[i] == d)
                order[n++] = i;
    return n;
}

static void update_global(IKRig *rig, int i)
{
    int p = rig->parent[i];
    if (p < 0 || p >= rig->count || !rig->used[p])
    {
        rig->global_rot[i] = rig->local_rot[i];
        rig->global_pos[i] = rig->local_pos[i];
        return;
    }
    rig->global_rot[i] = q_normalize(q_mul(rig->global_rot[p], rig->local_rot[i]));
    rig->global_pos[i] = v_add(rig->global_pos[p], q_rotate(rig->global_rot[p], rig->local_pos[i]));
}

EXPORT void *CreateIKRig(void)
{
    return calloc(1, sizeof(IKRig));
}

EXPORT void DestroyIKRig(void *rig)
{
    free(rig);
}

EXPORT void SetDrawLineCallback(void *handle, DrawLineFunc callback)
{
    if (handle)
        ((IKRig *)handle)->draw_line = callback;
}

EXPORT void FitSkeleton(void *handle, Skeleton *tmpl, const float *keypoints, const float *raw_keypoints)
{
    IKRig *rig = handle;
    if (!rig || !tmpl)
        return;
    int order[MAX_BONES], n;
    rig->count = tmpl->boneCount < 0 ? 0 : tmpl->boneCount > MAX_BONES ? MAX_BONES : tmpl->boneCount;
    for (int i = 0; i < rig->count; i++)
    {
        const Bone *b = &tmpl->bones[i];
        rig->used[i] = b->name[0] != 0;
        rig->parent[i] = b->parentIndex;
        rig->local_pos[i] = (Vec3){ b->x, b->y, b->z };
        rig->local_rot[i] = bone_rot(b);
    }
    n = depth_order(rig->used, rig->parent, rig->count, order);
    for (int k = 0; k < n; k++)
    {
        update_global(rig, order[k]);
        rig->rest_global_rot[order[k]] = rig->global_rot[order[k]];
    }

    /* The root: at the hip centre, turned from its rest sides and up to the tracked ones. */
    Vec3 hips, left, right, shoulders;
    if (rig->count > 0 && rig->used[HIPS])
    {
        if (keypoint(keypoints, raw_keypoints, MID_HIPS, &hips))
            rig->local_pos[HIPS] = hips;
        if (rig->count > NECK && rig->used[LEFT_UPPER_LEG] && rig->used[RIGHT_UPPER_LEG] && rig->used[NECK] &&
            keypoint(keypoints, raw_keypoints, KP_LEFT_HIP, &left) && keypoint(keypoints, raw_keypoints, KP_RIGHT_HIP, &right) &&
            keypoint(keypoints, raw_keypoints, MID_SHOULDERS, &shoulders) && keypoint(keypoints, raw_keypoints, MID_HIPS, &hips))
        {
            Quat rest = q_from_frame(v_sub(rig->global_pos[LEFT_UPPER_LEG], rig->global_pos[RIGHT_UPPER_LEG]),
                                     v_sub(rig->global_pos[NECK], rig->global_pos[HIPS]));
            Quat now = q_from_frame(v_sub(left, right), v_sub(shoulders, hips));
            rig->local_rot[HIPS] = q_normalize(q_mul(q_mul(now, q_conj(rest)), rig->local_rot[HIPS]));
        }
    }

    /* Parents first, each limb bone swung so that its child lies along the keypoint segment. */
    for (int k = 0; k < n; k++)
    {
        int i = order[k];
        update_global(rig, i);
        for (size_t s = 0; s < sizeof(segments) / sizeof(segments[0]); s++)
        {
            int c = segments[s].child;
            Vec3 from, to;
            if (segments[s].bone != i || c >= rig->count || !rig->used[c] || rig->parent[c] != i ||
                !keypoint(keypoints, raw_keypoints, segments[s].from, &from) || !keypoint(keypoints, raw_keypoints, segments[s].to, &to))
                continue;
            Quat swing = q_from_to(q_rotate(rig->global_rot[i], rig->local_pos[c]), v_sub(to, from));
            Quat global = q_normalize(q_mul(swing, rig->global_rot[i]));
            int p = rig->parent[i];
            rig->local_rot[i] = p >= 0 && p < rig->count && rig->used[p] ? q_normalize(q_mul(q_conj(rig->global_rot[p]), global)) : global;
            update_global(rig, i);
        }
    }

    for (int i = 0; i < rig->count; i++)
    {
        if (!rig->used[i])
            continue;
        Bone *b = &tmpl->bones[i];
        b->x = rig->local_pos[i].x; b->y = rig->local_pos[i].y; b->z = rig->local_pos[i].z;
        b->qx = rig->local_rot[i].x; b->qy = rig->local_rot[i].y; b->qz = rig->local_rot[i].z; b->qw = rig->local_rot[i].w;
    }
    rig->fitted = 1;

    if (rig->draw_line)
        for (int k = 0; k < n; k++)
        {
            int i = order[k], p = rig->parent[i];
            if (p >= 0 && p < rig->count && rig->used[p])
                rig->draw_line(rig->global_pos[p].x, rig->global_pos[p].y, rig->global_pos[p].z,
                               rig->global_pos[i].x, rig->global_pos[i].y, rig->global_pos[i].z);
        }
}

EXPORT int32_t CalculateRig(void *handle, const float *keypoints, uint8_t *rig_out, int32_t capacity)
{
    IKRig *rig = handle;
    (void)keypoints;
    if (!rig || !rig->fitted || !rig_out)
        return 0;
    int count = 0;
    for (int i = 0; i < rig->count; i++)
        if (rig->used[i])
            count = i + 1;
    int32_t size = count * 7 * (int32_t)sizeof(float) + 1;
    if (count == 0 || capacity < size)
        return 0;
    float *out = (float *)rig_out;
    memset(rig_out, 0, (size_t)size);
    for (int i = 0; i < count; i++)
    {
        if (!rig->used[i])
            continue;
        float values[7] = { rig->global_pos[i].x, rig->global_pos[i].y, rig->global_pos[i].z,
                            rig->global_rot[i].x, rig->global_rot[i].y, rig->global_rot[i].z, rig->global_rot[i].w };
        memcpy(out + i * 7, values, sizeof(values));
    }
    return size;
}

EXPORT int32_t Retarget(void *handle, Skeleton *target, const int32_t *mapping)
{
    IKRig *rig = handle;
    if (!rig || !rig->fitted || !target || !mapping)
        return 0;
    int used[MAX_BONES], parent[MAX_BONES], order[MAX_BONES], source[MAX_BONES], n;
    Quat global_rot[MAX_BONES];
    Vec3 global_pos[MAX_BONES];
    int count = target->boneCount < 0 ? 0 : target->boneCount > MAX_BONES ? MAX_BONES : target->boneCount;
    for (int i = 0; i < MAX_BONES; i++)
    {
        used[i] = i < count && target->bones[i].name[0] != 0;
        parent[i] = target->bones[i].parentIndex;
        source[i] = -1;
    }
    for (int slot = 0; slot < MAPPING_SLOTS; slot++)
    {
        int t = mapping[slot];
        if (t >= 0 && t < count && used[t] && slot < rig->count && rig->used[slot])
            source[t] = slot;
    }
    n = depth_order(used, parent, count, order);
    for (int k = 0; k < n; k++)
    {
        int i = order[k], p = parent[i];
        int has_parent = p >= 0 && p < count && used[p];
        Bone *b = &target->bones[i];
        Quat parent_rot = has_parent ? global_rot[p] : q_identity;
        Vec3 parent_pos = has_parent ? global_pos[p] : (Vec3){ 0, 0, 0 };
        if (source[i] >= 0)
        {
            int s = source[i];
            Quat global = q_normalize(q_mul(rig->global_rot[s], q_conj(rig->rest_global_rot[s])));
            Quat local = q_normalize(q_mul(q_conj(parent_rot), global));
            b->qx = local.x; b->qy = local.y; b->qz = local.z; b->qw = local.w;
            if (s == HIPS)
            {
                Vec3 local_pos = q_rotate(q_conj(parent_rot), v_sub(rig->global_pos[HIPS], parent_pos));
                b->x = local_pos.x; b->y = local_pos.y; b->z = local_pos.z;
            }
        }
        global_rot[i] = q_normalize(q_mul(parent_rot, bone_rot(b)));
        global_pos[i] = v_add(parent_pos, q_rotate(parent_rot, (Vec3){ b->x, b->y, b->z }));
    }
    return 1;
}
