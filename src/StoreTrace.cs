/*
 * Stores one trace's sample values and time stamps, and derives a start time and an average time
 * step from the times.
 */
using Alsaren.DataManager.FileIO;

namespace Alsaren.DataManager
{
    internal class StoreTrace : IStoreTrace, IIndexedObject
    {
        public StoreTrace(string type, short[] traceData, double[] traceTimes, int traceMask)
        {
            // Both arrays must be non-null. Count comes from the samples, whose length may differ
            // from that of the times.
            this.Index = -1;
            this.TraceTimes = traceTimes;
            this.Count = traceData.Length;
            this.Type = type;
            this.TraceMask = traceMask;
            this.TraceData = traceData;

            this.StartTime = 0d;

            if (traceTimes.Length != 0)
            {
                this.StartTime = traceTimes[0];
            }

            this.TimeIncrement = 0d;

            // The step is the average spacing between the first and last times. Example: times
            // 0.0, 0.5 and 1.5 give (1.5 - 0.0) / 2 = 0.75. Fewer than two times leave it at 0.
            if (traceTimes.Length > 1)
            {
                this.TimeIncrement = (traceTimes[traceTimes.Length - 1] - traceTimes[0]) / (traceTimes.Length - 1);
            }
        }

        public int Index { get; set; }

        public int TraceMask { get; private set; }

        public string Type { get; private set; }

        public int Count { get; private set; }

        public double[] TraceTimes { get; private set; }

        public short[] TraceData { get; private set; }

        public double StartTime { get; private set; }

        public double TimeIncrement { get; private set; }
        public override string ToString()
        {
            return string.Format("Name:{0} - TraceDataCount:{1} - TraceTimesCount:{2} - TraceMask:{3}", this.Type, this.TraceData.Length, this.TraceTimes.Length, this.TraceMask);
        }
    }
}
