/*
 * Event data carrying one TimeStamp, which is set in the constructor and read-only outside the
 * class.
 */
using System;
using Alsaren.DataManager.Data;

namespace Alsaren.Infrastructure.Times
{
    public class TimelineEventArgs : EventArgs
    {
        public TimelineEventArgs(TimeStamp time)
        {
            Time = time;
        }

        public TimeStamp Time { get; private set; }
    }
}
