using System;

namespace PuffinPackage
{
    public static class Extensions
    {
        /// <summary>
        /// Limits a value to a specified inclusive minimum and maximum value.
        /// </summary>
        /// <typeparam name="T">The type of the value and of the return type</typeparam>
        /// <param name="val">The value to constrain</param>
        /// <param name="min">The specified inclusive minimum</param>
        /// <param name="max">The specified inclusive maximum</param>
        /// <returns>min if val is less than min, max if val is greater than max;
        /// otherwise, val.</returns>
        public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T>
        {
            // Min is tested first, so if min exceeds max a value below min still returns min; for
            // example 0.Clamp(10, 1) gives 10.
            if (val.CompareTo(min) < 0) return min;
            else if (val.CompareTo(max) > 0) return max;
            else return val;
        }
    }
}
