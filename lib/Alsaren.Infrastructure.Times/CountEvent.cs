namespace Alsaren.Infrastructure.Times
{
    /// <summary>
    /// A counter that is set while it is zero: AddCount raises it, Signal lowers it.
    /// </summary>
    public class CountEvent
    {
        private readonly object _sync = new object();
        private int _count;

        public CountEvent(int initialCount)
        {
            _count = initialCount < 0 ? 0 : initialCount;
        }

        public bool IsSet
        {
            get
            {
                lock (_sync)
                {
                    return _count == 0;
                }
            }
        }

        public void AddCount()
        {
            lock (_sync)
            {
                _count++;
            }
        }

        /// <summary>
        /// A Signal on a set counter is logged and ignored.
        /// </summary>
        public void Signal()
        {
            lock (_sync)
            {
                if (_count == 0)
                {
                    Logger.WriteLineError("CountEvent.Signal called more often than AddCount.");
                    return;
                }
                _count--;
            }
        }
    }
}
