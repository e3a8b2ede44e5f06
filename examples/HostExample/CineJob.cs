using System;
using System.Collections.Generic;
using System.Threading;
using Alsaren.Collections;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.DataManager.Process;

namespace HostExample
{
    /// <summary>
    /// After the live run is frozen, the frozen record's frames are replayed through the
    /// master's cine controller (the timer-driven cineloop draws each step through the display
    /// unit), paused, sought, the loop window and speed set; then a scheduled replay renders given
    /// times once each.
    /// </summary>
    public static class CineJob
    {
        public class CineResult
        {
            public ProcessJob.ProcessResult Process;
            public List<int> FramesShown = new List<int>();
            public int DrawsDuringPlay;
            public int FrameAfterSeek;
            public int FrameAfterAdjust;
            public int LoopStartFrame;
            public int LoopEndFrame;
            public double LoopStartTime;
            public double LoopEndTime;
            public double Speed;
            public object UnitSpeed;
            public int Cycle;
            public int Loops;
            public List<RunModeEnum> UnitRunModes = new List<RunModeEnum>();
            public int CineEnds;
            public List<double> Replayed = new List<double>();
        }

        /// <summary>
        /// Plays frames 1..4 of 5 at half speed until the loop has wrapped back to frame 1 (at most
        /// 10 s), seeks to frame 2, then replays the times of frames 3, 1 and 2 by schedule.
        /// </summary>
        public static CineResult Run(bool print = true)
        {
            const int frames = 5, playMs = 10000;
            const double speed = 0.5;
            var r = new CineResult { Process = ProcessJob.Run(frames, false) };
            ICineController cine = ((IProcessManager)r.Process.Master).CineController;
            // ReachCineEnd is declared by the internal CineManager only; the host reaches it by reflection.
            cine.GetType().GetEvent("ReachCineEnd").AddEventHandler(cine, new EventHandler((s, e) => Interlocked.Increment(ref r.CineEnds)));
            var display = r.Process.Display;

            cine.Pause();
            r.UnitRunModes.Add(display.RunMode);
            cine.CineStartFrame = 1;
            cine.CineEndFrame = frames - 1;
            cine.CineSpeed = speed;
            display.GetParam(null, RecordParams.CineSpeed, out r.UnitSpeed);
            (r.LoopStartFrame, r.LoopEndFrame, r.LoopStartTime, r.LoopEndTime, r.Speed) =
                (cine.CineStartFrame, cine.CineEndFrame, cine.CineStartTime, cine.CineEndTime, cine.CineSpeed);
            (r.Cycle, r.Loops) = (cine.CineCycle, cine.CineLoops);

            var frameTimes = new List<double>(LiveJob.FrameTimes(r.Process.Mode.RawInput.GetFrameBuffer()));
            Action<double> onDraw = t =>
            {
                lock (r.FramesShown)
                {
                    int f = frameTimes.IndexOf(t);
                    if (r.FramesShown.Count == 0 || r.FramesShown[^1] != f)
                    {
                        r.FramesShown.Add(f);
                    }
                    r.DrawsDuringPlay++;
                }
            };
            display.FrameDrawn += onDraw;
            cine.Replay();
            r.UnitRunModes.Add(display.RunMode);
            var played = System.Diagnostics.Stopwatch.StartNew();
            while (played.ElapsedMilliseconds < playMs && !Wrapped(r))
            {
                Thread.Sleep(5);
            }
            cine.Pause();
            display.FrameDrawn -= onDraw;
            r.UnitRunModes.Add(display.RunMode);

            cine.CurrentFrame = 2;
            r.FrameAfterSeek = cine.CurrentFrame;
            cine.AdjustCurrentTime(LiveJob.Period, false);
            r.FrameAfterAdjust = cine.CurrentFrame;

            // The slave draws the same chain again after each master pass; it is let go first.
            r.Process.Master.RemoveSlave(r.Process.Slave);
            var schedule = new VList<double> { frameTimes[3], frameTimes[1], frameTimes[2] };
            int caller = Environment.CurrentManagedThreadId;
            Action<double> onReplay = t =>
            {
                if (Environment.CurrentManagedThreadId == caller)
                {
                    r.Replayed.Add(t);
                }
            };
            display.FrameDrawn += onReplay;
            r.Process.Master.ReplayByShedule(schedule, new CancellationTokenSource());
            display.FrameDrawn -= onReplay;

            if (print)
            {
                Console.WriteLine("cine: played frames [{0}] ({1} draws), ReachCineEnd x{2}; unit run modes {3}",
                    string.Join(", ", r.FramesShown), r.DrawsDuringPlay, r.CineEnds, string.Join(" -> ", r.UnitRunModes));
                Console.WriteLine("cine: seek to frame 2 shows {0}, one period on {1}; loop frames {2}..{3} = times {4}..{5}, speed {6} (units told {7}), cycle {8} of {9} loops",
                    r.FrameAfterSeek, r.FrameAfterAdjust, r.LoopStartFrame, r.LoopEndFrame, r.LoopStartTime, r.LoopEndTime, r.Speed, r.UnitSpeed, r.Cycle, r.Loops);
                Console.WriteLine("cine: scheduled replay of [{0}] rendered [{1}]", string.Join(", ", schedule), string.Join(", ", r.Replayed));
            }
            return r;
        }

        private static bool Wrapped(CineResult r)
        {
            lock (r.FramesShown)
            {
                return r.CineEnds >= 1 && r.FramesShown.LastIndexOf(1) > r.FramesShown.IndexOf(1);
            }
        }
    }
}
