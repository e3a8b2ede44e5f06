using System;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// A host service that is told of exceptions the library cannot recover from.
    /// </summary>
    public interface IExceptionReporter
    {
        void ReportCriticalException(Exception exception);
    }
}
