/*
 * Feeds 140 ECG samples through TraceJob, saves the record to a temp .vrd file and loads it again,
 * then checks samples, trigger points, cine loops and sample lookup. The fed beats fall at 0.1,
 * 0.9, 1.7 and 2.5, so there are three cine loops between consecutive beats. AssertView applies
 * one set of expectations to the live view and to the loaded view. Each test calls Run again and
 * reuses the same temp path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Render;
using Alsaren.DataTypes;
using HostExample;
using Xunit;

namespace Alsaren.DataManager.Tests
{
    [Collection("Host")]
    public class TraceTests
    {
        private static TraceJob.TraceResult Run()
        {
            return TraceJob.Run(140, Path.Combine(Path.GetTempPath(), "TraceTests.vrd"));
        }

        /// <summary>
        /// Sample times must be i * Period for i = 0 to 139; loops start at the first three beats
        /// and end at the next beat, giving 0.1–0.9, 0.9–1.7 and 1.7–2.5.
        /// </summary>
        private static void AssertView(TraceJob.TraceResult r, TraceJob.TraceView v)
        {
            Assert.Equal(r.Fed, v.Samples);
            Assert.Equal(Enumerable.Range(0, 140).Select(i => i * TraceJob.Period), v.Times, new Near());
            Assert.Equal(r.BeatTimes, v.TrigTimes, new Near());
            Assert.Equal(4, v.TriggerCount);
            Assert.Equal(2.5, v.LastTrigger, 6);
            Assert.Equal(1025, v.FirstBeatValue);
            Assert.Equal(r.BeatTimes.Take(3), v.Loops.Select(l => l.Start.Time), new Near());
            Assert.Equal(r.BeatTimes.Skip(1), v.Loops.Select(l => l.End.Time), new Near());
            Assert.Equal(new[] { 0.9, 1.7 }, new[] { v.CineWindow.Start.Time, v.CineWindow.End.Time }, new Near());
        }

        [Fact]
        public void SamplesTriggersAndCineLoopsAreTheFedOnesBeforeAndAfterSaveLoad()
        {
            var r = Run();
            AssertView(r, r.Live);
            AssertView(r, r.Load);
            Assert.Equal(3, r.CineLoops);
            // At the job level, the cine window runs from the first beat to the second, and the
            // cycle ends at the third beat.
            Assert.Equal(new[] { 0.1, 0.9, 1.7 }, new[] { r.CineWindow.Start.Time, r.CineWindow.End.Time, r.CycleEnd }, new Near());
        }

        /// <summary>The cine controller asked for its cycles under names the record does not answer,
        /// and for a cycle's interval without the cycle number.</summary>
        [Fact]
        public void CineCyclePastTheLastGoesToTheEndOfTheLastLoop()
        {
            var cine = Run().Cine;
            // There are only three cycles, so cycle 7 must clamp to the end of the last loop, the
            // trigger at 2.5.
            cine.CineCycle = 7;
            Assert.Equal(2.5, cine.CurrentTime, 6);
        }

        /// <summary>NoOfCineLoops counted nothing, and the record did not route it nor CineLoops.</summary>
        [Fact]
        public void NoOfCineLoopsCountsTheCyclesBetweenTriggers()
        {
            var r = Run();
            // In 0.5–3 the triggers are 0.9, 1.7 and 2.5, which bound two complete cycles; the
            // beat at 0.1 lies outside.
            Assert.True(r.Record.TryGetParameter(RecordParams.NoOfCineLoops, new TimeInterval(0.5, 3), out int n, TimeStamp.LastTime));
            Assert.Equal(2, n);
        }

        /// <summary>EcgSample answered the unfilled array it first allocated.</summary>
        [Fact]
        public void EcgSampleAnswersTheSamplesFromTheTime()
        {
            var r = Run();
            var samples = r.Record.GetTrace("ECG").GetParameter<TraceDataInfo[]>(RecordParams.EcgSample, new TimeStamp(2.0));
            // The sample at time 2.0 is expected to be sample 100, so the answer holds the last 40
            // fed samples, 100 to 139, and Value1 holds each sample's index.
            Assert.Equal(r.Fed.Skip(100), samples.Select(s => s.Value));
            Assert.Equal(Enumerable.Range(100, 40).Select(i => (short)i), samples.Select(s => s.Value1));
        }

        /// <summary>The loaded trace's rate went to the mode, not to its raw input: an open time span.</summary>
        [Fact]
        public void LoadedTraceKeepsItsRate()
        {
            var loaded = Run().Loaded.GetTrace("ECG");
            // The union span must end one period after the last sample, at 140 * Period, which
            // means the loaded trace kept its sample rate.
            Assert.Equal(140 * TraceJob.Period, loaded.GetTimeInterval(TimeIntervalType.Union).End.Time, 6);
        }

        [Fact]
        public void CineLoopsNeedEveryTriggerPointOnlyOneGivesTheNewest()
        {
            var trace = Run().Record.GetTrace("ECG");
            var all = new List<TimeStamp>();
            var one = new List<TimeStamp>();
            Assert.True(trace.GetTrigPoints(all, TimeInterval.WholeTimeAxis, false));
            Assert.True(trace.GetTrigPoints(one, TimeInterval.WholeTimeAxis, true));
            // With the flag false every trigger comes back newest first; with it true, only the
            // newest, 2.5.
            Assert.Equal(new[] { 2.5, 1.7, 0.9, 0.1 }, all.Select(t => t.Time), new Near());
            Assert.Equal(new[] { 2.5 }, one.Select(t => t.Time), new Near());
        }

        [Fact]
        public void AfterTheDataThereIsNoSample()
        {
            var trace = Run().Record.GetTrace("ECG");
            // 2.5 is the last trigger, still inside the data; 100 lies far past the last sample,
            // so the lookup fails and leaves value null.
            Assert.True(trace.TryGetParameter(RecordParams.EcgSample, out object value, new TimeStamp(2.5)));
            Assert.False(trace.TryGetParameter(RecordParams.EcgSample, out value, new TimeStamp(100)));
            Assert.Null(value);
        }

        private class Near : IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => System.Math.Abs(a - b) < 1e-6;

            /// <summary>
            /// The hash is constant so that values within the tolerance are never split into
            /// different hash buckets; equality then rests on Equals alone.
            /// </summary>
            public int GetHashCode(double d) => 0;
        }
    }
}
