namespace Alsaren.Infrastructure.Interfaces
{
    /// <summary>
    /// An optional host service that collects named performance figures.
    /// </summary>
    public interface IRuntimePerformance
    {
        /// <summary>
        /// Reports a value of the named figure; average asks the host to keep a running average
        /// rather than only the last value.
        /// </summary>
        void Report(string name, double value, bool average = false);
    }
}
