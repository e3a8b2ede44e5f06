/*
 * Compares two doubles within an inclusive absolute tolerance, and converts degrees to radians by
 * multiplying by pi over 180.
 */
using System;

namespace Alsaren.Utilities
{
    public static class NumericTools
    {
        public static bool AlmostEquals(double a, double b, double epsilon)
        {
            return Math.Abs(a - b) <= epsilon;
        }

        public static double ToRadians(this double degrees)
        {
            return degrees * Math.PI / 180.0;
        }
    }
}
