/* The keypoint layout that the OmniViewModule and IKRigModule stand-ins share: Skeleton.keypoints
   holds 40 and raw_keypoints 59 entries of x, y, z, score; the first 23 of both are the body and
   feet points below (the COCO-WholeBody order), 23 is the hip centre, the rest stay empty (score 0).
   Positions are in metres, right-handed, y up, as the skeleton assets read after
   Recorder.ParseSkeletonData. */
#ifndef CALVAVO_KEYPOINTS_H
#define CALVAVO_KEYPOINTS_H

enum
{
    KP_NOSE, KP_LEFT_EYE, KP_RIGHT_EYE, KP_LEFT_EAR, KP_RIGHT_EAR,
    KP_LEFT_SHOULDER, KP_RIGHT_SHOULDER, KP_LEFT_ELBOW, KP_RIGHT_ELBOW, KP_LEFT_WRIST, KP_RIGHT_WRIST,
    KP_LEFT_HIP, KP_RIGHT_HIP, KP_LEFT_KNEE, KP_RIGHT_KNEE, KP_LEFT_ANKLE, KP_RIGHT_ANKLE,
    KP_LEFT_BIG_TOE, KP_LEFT_SMALL_TOE, KP_LEFT_HEEL, KP_RIGHT_BIG_TOE, KP_RIGHT_SMALL_TOE, KP_RIGHT_HEEL,
    KP_HIP_CENTRE,
    KP_BODY_COUNT
};

#endif
