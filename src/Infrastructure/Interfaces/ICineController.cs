using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.Infrastructure.Interfaces
{
    /// <summary>
    /// Cine playback of a process manager: the stored time range, the loop window inside it, the
    /// current position and the replay speed.
    /// </summary>
    public interface ICineController
    {
        double StartTime { get; }
        double EndTime { get; }
        double MaxTime { get; }
        double CurrentTime { get; set; }
        double CineStartTime { get; set; }
        double CineEndTime { get; set; }
        double CineSpeed { get; set; }

        int StartFrame { get; }
        int EndFrame { get; }
        int FrameCount { get; }
        int CurrentFrame { get; set; }
        int CineStartFrame { get; set; }
        int CineEndFrame { get; set; }
        int CineLoops { get; }
        int CineCycle { get; set; }

        TimeInterval TimeMotionInterval { get; }

        void Play();
        void Replay();
        void Pause();

        /// <summary>
        /// Moves the current time by deltaTime, inside the time-motion window when isHorSweep.
        /// </summary>
        void AdjustCurrentTime(double deltaTime, bool isHorSweep);
    }
}
