/* Stand-in for the maker's calibration library CalibrationModule, which finds a marker in every
   camera's frame and solves the cameras' poses in 3D by bundle adjustment. That vision work can't be
   had: this one takes the bright pixels of a frame as the marker, keeps the mean of where and how
   large each camera has seen it since the last reset, and places camera i of the call on a circle
   around the marker (the origin) at the distance the marker's size gives, turned so that the marker
   lies where the camera sees it. */
#include "skeleton.h"
#include <math.h>
#include <string.h>

typedef struct
{
    double u, v, size;
    int count;
} Observation;

static Observation observations[MAX_CAMERAS];
static double markerSize = 0.25;

/* The centre and the side (square root of the area) of the pixels bright in all three channels. */
static int FindMarker(DecodedFrame frame, double *u, double *v, double *size)
{
    double sumX = 0, sumY = 0;
    long count = 0;
    for (int y = 0; y < frame.height; y++)
        for (int x = 0; x < frame.width; x++)
        {
            const unsigned char *p = frame.buffer + ((size_t)y * frame.width + x) * 3;
            if (p[0] >= 200 && p[1] >= 200 && p[2] >= 200)
            {
                sumX += x;
                sumY += y;
                count++;
            }
        }
    if (count < 4)
        return 0;
    *u = sumX / count;
    *v = sumY / count;
    *size = sqrt((double)count);
    return 1;
}

static void Normalize(double v[3])
{
    double length = sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
    v[0] /= length;
    v[1] /= length;
    v[2] /= length;
}

static void Cross(const double a[3], const double b[3], double out[3])
{
    out[0] = a[1] * b[2] - a[2] * b[1];
    out[1] = a[2] * b[0] - a[0] * b[2];
    out[2] = a[0] * b[1] - a[1] * b[0];
}

/* Writes the camera-to-world pose, row-major with the translation at [3], [7], [11]. Camera axes:
   x right, y down, z forward. */
static void SolvePose(int index, int count, const Observation *o, DecodedFrame frame, const double *intrinsic, double *extrinsic)
{
    double fx = intrinsic[0] > 1 ? intrinsic[0] : frame.width;
    double fy = intrinsic[4] > 1 ? intrinsic[4] : fx;
    double cx = intrinsic[2] > 0 ? intrinsic[2] : frame.width / 2.0;
    double cy = intrinsic[5] > 0 ? intrinsic[5] : frame.height / 2.0;
    double u = o->u / o->count, v = o->v / o->count, size = o->size / o->count;
    double distance = fx * markerSize / size;

    double angle = 2 * 3.14159265358979323846 * index / count, elevation = 0.35;
    double t[3] = {distance * cos(elevation) * cos(angle), distance * sin(elevation), distance * cos(elevation) * sin(angle)};

    /* Looking at the origin. */
    double up[3] = {0, 1, 0}, z[3] = {-t[0], -t[1], -t[2]}, x[3], y[3];
    Normalize(z);
    Cross(z, up, x);
    Normalize(x);
    Cross(z, x, y);

    /* q turns the marker's direction as seen (d) onto the optical axis. */
    double d[3] = {(u - cx) / fx, (v - cy) / fy, 1}, axis[3];
    Normalize(d);
    double ez[3] = {0, 0, 1};
    Cross(d, ez, axis);
    double s = sqrt(axis[0] * axis[0] + axis[1] * axis[1] + axis[2] * axis[2]), c = d[2];
    double q[3][3] = {{1, 0, 0}, {0, 1, 0}, {0, 0, 1}};
    if (s > 1e-9)
    {
        double k[3] = {axis[0] / s, axis[1] / s, axis[2] / s};
        double K[3][3] = {{0, -k[2], k[1]}, {k[2], 0, -k[0]}, {-k[1], k[0], 0}};
        for (int r = 0; r < 3; r++)
            for (int col = 0; col < 3; col++)
            {
                double k2 = 0;
                for (int m = 0; m < 3; m++)
                    k2 += K[r][m] * K[m][col];
                q[r][col] += s * K[r][col] + (1 - c) * k2;
            }
    }

    double look[3][3] = {{x[0], y[0], z[0]}, {x[1], y[1], z[1]}, {x[2], y[2], z[2]}};
    memset(extrinsic, 0, 16 * sizeof *extrinsic);
    for (int r = 0; r < 3; r++)
    {
        for (int col = 0; col < 3; col++)
            for (int m = 0; m < 3; m++)
                extrinsic[r * 4 + col] += look[r][m] * q[m][col];
        extrinsic[r * 4 + 3] = t[r];
    }
    extrinsic[15] = 1;
}

EXPORT void ExtrinsicFrames(int32_t count, void **cameras, GetFrameFunc frameGetter, CalibrationDataStructs *calib)
{
    if (!cameras || !frameGetter || !calib)
        return;
    for (int i = 0; i < count && i < MAX_CAMERAS; i++)
    {
        DecodedFrame frame = frameGetter(cameras[i], 0);
        if (!frame.buffer || frame.width <= 0 || frame.height <= 0)
            continue;
        double u, v, size;
        if (FindMarker(frame, &u, &v, &size))
        {
            observations[i].u += u;
            observations[i].v += v;
            observations[i].size += size;
            observations[i].count++;
        }
        if (observations[i].count > 0)
            SolvePose(i, count, &observations[i], frame, calib->data[i].Intrinsic, calib->data[i].Extrinsic);
    }
}

EXPORT void ResetBundleAdjustor(float markerSizeMetres)
{
    memset(observations, 0, sizeof observations);
    if (markerSizeMetres > 0)
        markerSize = markerSizeMetres;
}
