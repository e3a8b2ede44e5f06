/*
 * Static numeric helpers that keep no state: a fractional lookup into a sorted angle table,
 * bounding-box accumulation, and velocity and frequency range formulas. The range formulas form a
 * chain: a Nyquist velocity feeds CalculateVInterval, and that interval feeds CalculateFInterval.
 */
using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.Algorithms
{
    /// <summary>
    /// 算法处理的工具类
    /// </summary>
    public class Algorithm
    {
        /// <summary>
        /// Returns a fractional index into an angle table sorted either ascending or descending,
        /// e.g. {0,10,20} with 15 gives 1.5. When the angle is not bracketed, the search falls
        /// through to the end and returns the index of the nearer end.
        /// </summary>
        internal static double InterpolatedIndex(double[] vectorAngles, double angle)
        {
            var nSize = vectorAngles.Length;
            var idx1 = 0;
            var idx2 = nSize - 1;

            // The first and last entries decide the direction, so a table whose ends are equal
            // takes the descending branch.
            if (vectorAngles[idx1] < vectorAngles[idx2])
            {
                while (idx1 <= idx2)
                {
                    int idxT = (idx1 + idx2) / 2;
                    // The search stops when the midpoint reaches the last slot, because the checks
                    // below read idxT + 1.
                    if (idxT == (nSize - 1))
                        break;

                    if (vectorAngles[idxT] > angle)
                    {
                        idx2 = idxT - 1;
                    }
                    else if (vectorAngles[idxT + 1] < angle)
                    {
                        idx1 = idxT + 1;
                    }
                    else
                    {
                        // An angle equal to an entry returns a whole number: {0,10,20} with 10
                        // meets idxT 1 and returns 1 + 0 = 1.
                        return idxT + (angle - vectorAngles[idxT]) / (vectorAngles[idxT + 1] - vectorAngles[idxT]);
                    }
                }
            }
            else
            {
                while (idx1 <= idx2)
                {
                    int idxT = (idx1 + idx2) / 2;
                    if (idxT == (nSize - 1))
                        break;

                    if (vectorAngles[idxT] < angle)
                    {
                        idx2 = idxT - 1;
                    }
                    else if (vectorAngles[idxT + 1] > angle)
                    {
                        idx1 = idxT + 1;
                    }
                    else
                    {
                        // Trace for {20,10,0} with 15: idxT 1 holds 10 < 15, so idx2 becomes 0;
                        // idxT 0 brackets the angle and returns 0 + (15-20)/(10-20) = 0.5.
                        return idxT + (angle - vectorAngles[idxT]) / (vectorAngles[idxT + 1] - vectorAngles[idxT]);
                    }
                }
            }

            // Below an ascending table, for example {0,10,20} with -5, idx2 ends at -1 and 0 is
            // returned. Above it, with 25, the loop breaks at the last slot and returns idx2 = 2.
            if (idx2 < 0)
                return idx1;

            return idx2;
        }

        /// <summary>
        /// Each axis is widened on its own through the ref parameters, so the resulting corners
        /// need not be any of the points passed in.
        /// </summary>
        internal static void CalculateMinMax(ref DVector3D minPt, ref DVector3D maxPt, DVector3D pt)
        {
            minPt.X = System.Math.Min(minPt.X, pt.X);
            minPt.Y = System.Math.Min(minPt.Y, pt.Y);
            minPt.Z = System.Math.Min(minPt.Z, pt.Z);

            maxPt.X = System.Math.Max(maxPt.X, pt.X);
            maxPt.Y = System.Math.Max(maxPt.Y, pt.Y);
            maxPt.Z = System.Math.Max(maxPt.Z, pt.Z);
        }

        internal static double CalculateVNyquist(double cBlood, double prf, double frequency)
        {
            // With cBlood 1540, prf 4000 and frequency 2e6, this gives 1540·4000·0.25/2e6 = 0.77.
            // A zero frequency yields infinity or NaN under double arithmetic.
            return (cBlood * prf * 0.25) / frequency;
        }

        internal static double CalculateAmbiguousPosition(double cTissue, double prf)
        {
            // With cTissue 1540 and prf 4000, this gives 1540/8000 = 0.1925.
            return cTissue / (prf * 2);
        }

        internal static TimeInterval CalculateVInterval(double vNyquist, double vSpan, double relativeBaseLine)
        {
            // This shifts the symmetric range ±vNyquist·vSpan by the baseline, and 0.5 gives no
            // shift. For example, vNyquist 1, vSpan 1 and baseline 0.75 give d = 0.5 and the
            // interval [-0.5, 1.5].
            double d = (2 * vNyquist * vSpan) * (relativeBaseLine - 0.5);

            return new TimeInterval(-vNyquist * vSpan + d, vNyquist * vSpan + d);
        }

        internal static TimeInterval CalculateFInterval(TimeInterval vInterval, double dopplerFreq, double cBlood)
        {
            // Both ends are scaled by 2·dopplerFreq/cBlood. For example, 0.77 with 2e6 and 1540
            // becomes 0.77·4e6/1540 = 2000.
            double val = dopplerFreq * 2 / cBlood;
            return new TimeInterval(vInterval.Start.Time * val, vInterval.End.Time * val);
        }
    }
}
