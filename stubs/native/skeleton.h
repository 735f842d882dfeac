/* The C layout of the tracking structs as src/DllImports/Skeleton.cs, CalibrationModuleImport.cs and
   src/Utilities/CamKitNeoImport.cs marshal them. Shared by the stand-ins that take one. */
#ifndef CALVAVO_SKELETON_H
#define CALVAVO_SKELETON_H

#include "stub.h"

#define MAX_BONES 120
#define KEYPOINTS 40
#define RAW_KEYPOINTS 59
#define MAX_ACTORS 16
#define MAX_CAMERAS 16

typedef struct
{
    char name[64];
    int32_t parentIndex;
    float x, y, z;
    float qx, qy, qz, qw;
    float sx, sy, sz;
} Bone;

typedef struct
{
    int32_t tracking_state;
    int32_t boneCount;
    Bone bones[MAX_BONES];
    float keypoints[KEYPOINTS * 4];
    float raw_keypoints[RAW_KEYPOINTS * 4];
} Skeleton;

typedef struct
{
    Skeleton skeletons[MAX_ACTORS];
} Actors;

typedef struct
{
    double Intrinsic[14];
    double Extrinsic[16];
} CalibrationDataStruct;

typedef struct
{
    CalibrationDataStruct data[MAX_CAMERAS];
} CalibrationDataStructs;

typedef struct
{
    uint8_t drawSkeleton;
    uint8_t drawBoundingBox;
    uint8_t reserved;
} ProcessorFlags;

/* A BGR24 frame, stride = width * 3. */
typedef struct
{
    unsigned char *buffer;
    int32_t width;
    int32_t height;
} DecodedFrame;

typedef DecodedFrame (*GetFrameFunc)(void *camera, int32_t index);

_Static_assert(sizeof(Bone) == 108, "Bone must match Skeleton.cs");
_Static_assert(sizeof(Skeleton) == 14552, "Skeleton must match Skeleton.cs");

#endif
