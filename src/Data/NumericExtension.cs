using System;

namespace Alsaren.DataManager.Data
{
    public static class NumericExtension
    {
        public const double DefaultEpsilon = 1e-9;

        /// <summary>
        /// Equal within eps, taken as absolute near zero and relative to the larger magnitude
        /// otherwise.
        /// </summary>
        public static bool NearlyEqual(this double a, double b, double eps = DefaultEpsilon)
        {
            if (a.Equals(b)) return true;
            double scale = Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
            return Math.Abs(a - b) <= eps * scale;
        }
    }
}
