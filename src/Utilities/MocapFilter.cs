/*
 * Smooths motion-capture keypoint tracks in place with a weighted moving average over a time
 * window. Each keypoint's x, y and z become the average of the same keypoint in neighbouring
 * frames. Each neighbour is weighted by its score times a Gaussian of its distance in frames, and
 * scores are left unchanged. The dictionary overload runs the list filter separately on every
 * inner list.
 */
using static CalvaVo.Components.Recorder;
using System.Collections.Generic;

namespace CalvaVo.Utilities
{
    public class MocapFilter
    {
        internal static void ApplyWLSFilter(List<Keyframe> frames, float windowDurationMs = 83.3f, float sigma = 2f)
        {
            int n = frames.Count;
            if (n == 0) return;

            // Estimate frame interval at runtime
            float avgInterval = n > 1 ? (float)((frames[n - 1].timecode - frames[0].timecode) / (n - 1)) : 16.67f;
            // Half-width of the window in frames, with timecodes in the same unit as
            // windowDurationMs. Frames 16.67 apart give 83.3 / 16.67 ≈ 5 frames each side, and the
            // result is at least 1.
            int windowHalf = Math.Max(1, (int)Math.Round(windowDurationMs / avgInterval));

            // Each frame is a flat array of four floats per keypoint (x, y, z, score), and the
            // keypoint count is taken from the first frame.
            int keypointCount = frames[0].keypoints.Length / 4;

            // Copies every frame so all averages read unsmoothed values; writing in place without
            // it would feed already-smoothed neighbours into later frames.
            var original = new float[n][];
            for (int i = 0; i < n; ++i)
            {
                var src = frames[i].keypoints; // [x,y,z,score...]
                var buf = new float[src.Length];
                Array.Copy(src, buf, src.Length);
                original[i] = buf;
            }

            float[] gaussian = new float[windowHalf + 1];
            for (int i = 0; i <= windowHalf; ++i)
            {
                // The Gaussian weight is exp(-d²/(2σ²)). With σ = 2, a neighbour 2 frames away
                // gets exp(-0.5) ≈ 0.61.
                gaussian[i] = (float)Math.Exp(-(i * i) / (2 * sigma * sigma));
            }

            for (int k = 0; k < keypointCount; ++k)
            {
                int baseIdx = k * 4;
                for (int i = 0; i < n; ++i)
                {
                    // The window is clipped at both ends of the track, so edge frames average over
                    // fewer neighbours.
                    int start = Math.Max(0, i - windowHalf);
                    int end = Math.Min(n - 1, i + windowHalf);

                    float sumX = 0, sumY = 0, sumZ = 0;
                    float weightSum = 0;
                    for (int j = start; j <= end; ++j)
                    {
                        float tScore = original[j][baseIdx + 3];
                        int dist = Math.Abs(i - j);
                        // The 1e-4 floor keeps weightSum above zero. If every score in the window
                        // is zero, all weights equal 1e-4 and the result is a plain mean of the
                        // window.
                        float weight = Math.Max(tScore * gaussian[dist], 1e-4f);
                        sumX += original[j][baseIdx + 0] * weight;
                        sumY += original[j][baseIdx + 1] * weight;
                        sumZ += original[j][baseIdx + 2] * weight;
                        weightSum += weight;
                    }
                    var kp = frames[i].keypoints;
                    kp[baseIdx + 0] = sumX / weightSum;
                    kp[baseIdx + 1] = sumY / weightSum;
                    kp[baseIdx + 2] = sumZ / weightSum;
                    // Keep original score (kp[baseIdx+3])
                }
            }
        }

        // Apply to every tagid-tagname pair in a clip's keyframes
        internal static void ApplyWLSFilter(
            Dictionary<string, Dictionary<string, List<Keyframe>>> keyframeDict,
            float windowDurationMs = 83.3f,
            float sigma = 2f)
        {
            foreach (var tagNameDict in keyframeDict)
                foreach (var tagFrames in tagNameDict.Value)
                    ApplyWLSFilter(tagFrames.Value, windowDurationMs, sigma);
        }

    }
}
