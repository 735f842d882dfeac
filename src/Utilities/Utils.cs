/*
 * Small helpers: ID treats Guid.Empty as the invalid identifier, and MathUtil adds IsTheSameAs
 * extensions that compare floats within an absolute tolerance of 0.00001.
 */
using System;

namespace CalvaVo.Utilities
{
    public static class ID
    {
        public static System.Guid INVALID_ID => Guid.Empty;
        public static bool IsValid(System.Guid id)
        {
            return id != INVALID_ID;
        }
    }

    public static class MathUtil
    {
        public static float Epsilon => 0.00001f;
        public static bool IsTheSameAs(this float value, float other)
        {
            return Math.Abs(value - other) < MathUtil.Epsilon;
        }

        /// <summary>
        /// Any null operand gives false, even when both are null. For example, 1.0f and 1.000005f
        /// compare equal, while 1.0f and 1.00002f do not.
        /// </summary>
        public static bool IsTheSameAs(this float? value, float? other)
        {
            if (value.HasValue == false || other.HasValue == false)
            {
                return false;
            }
            return Math.Abs(value.Value - other.Value) < MathUtil.Epsilon;
        }

        public static bool IsTheSameAs(this float value, float? other)
        {
            if (other.HasValue == false)
            {
                return false;
            }
            return Math.Abs(value - other.Value) < MathUtil.Epsilon;
        }
    }
}
