
namespace Alsaren.DataManager.Process.Cine
{
    /// <summary>
    /// This class provides all attributes of cine.
    /// </summary>
    internal class CineInfo
    {
        #region properties
        public UpdatableDouble CineStartTime { get; private set; }
        public UpdatableDouble CineEndTime { get; private set; }
        public UpdatableDouble CineSpeed { get; private set; }
        public UpdatableDouble SweepSpeed { get; private set; }
        #endregion properties

        /// <summary>
        /// Cine info constructor
        /// </summary>
        public CineInfo()
        {
            // Defaults: zero start and end time, speed 1 and sweep speed 4; Clear restores the
            // same speed and sweep values.
            CineStartTime = new UpdatableDouble(0);
            CineEndTime = new UpdatableDouble(0);
            CineSpeed = new UpdatableDouble(1);
            SweepSpeed = new UpdatableDouble(4);
        }

        /// <summary>
        /// Clear change message
        /// </summary>
        ///
        /// <param name="errorTime"></param>
        public void Clear(double errorTime)
        {
            // Start and end are both set to errorTime, giving an empty range, and Update commits
            // the values at once so they are not left pending.
            CineStartTime.New = errorTime;
            CineEndTime.New = errorTime;
            CineSpeed.New = 1;
            SweepSpeed.New = 4;
            Update();
        }

        /// <summary>
        /// update new value of cine to old value
        /// </summary>
        public void Update()
        {
            CineStartTime.Update();
            CineEndTime.Update();
            CineSpeed.Update();
            SweepSpeed.Update();
        }

        /// <summary>
        /// reset new value of cine to old value
        /// </summary>
        public void Reset()
        {
            // Discards pending values on all four properties, unlike Update, which commits them.
            CineStartTime.Reset();
            CineEndTime.Reset();
            CineSpeed.Reset();
            SweepSpeed.Reset();
        }
    }
}
