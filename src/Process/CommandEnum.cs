/*
 * Holds a fixed set of record parameters and answers membership queries against it. The set is
 * built once when the type is first used and is never changed afterwards, so Contains is a plain
 * hash lookup with no ordering.
 */
using System.Collections.Generic;
using Alsaren.DataManager.Infrastructure;
using Res = Alsaren.DataManager.Infrastructure.RecordParams;

#pragma warning disable 1591

namespace Alsaren.DataManager.Process
{
    internal class CommandEnum
    {
        /// <summary>
        /// Res is an alias of RecordParams, so the declared and created types match. Since the set
        /// is private and never modified, listing an entry here is what makes Contains return true
        /// for it.
        /// </summary>
        private static readonly HashSet<RecordParams> _mappedParams = new HashSet<Res>
        {
            Res.UpdateBCScanner,
            Res.UpdateBSCCoefficients,
            Res.UpdateScanMode,
            Res.Initialize,
            Res.FastOutput,
            Res.FoundcusMode,
            Res.GateTop,
            Res.GateBottom,
            Res.SetDopWaveOutCtrl1,
            Res.SetDopWaveOutCtrl2,
            Res.AngleCorrect,
            Res.AngleCorrectFree,
            Res.AngleCorrectDir,
            Res.DET_ZERO,
            Res.ColorAScanNum,
            Res.KernelWidth,
            Res.ScanConvertAngle,
            Res.UpdateWallFilter,
            Res.FlushWaveData,
            Res.MFreq,
            Res.DopplerWaveOutCtrl,
            Res.UpdateMModeScanner,
            Res.Reset,
            Res.Refresh
        };

        internal static bool Contains(RecordParams paramEnum)
        {
            return _mappedParams.Contains(paramEnum);
        }

    }
}
