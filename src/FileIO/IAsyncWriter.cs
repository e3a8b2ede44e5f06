/*
 * Handle returned by IReadWrite.Write that accepts a continuation action.
 */
using System;

namespace Alsaren.DataManager.FileIO
{
    public interface IAsyncWriter
    {
        void ContinueWith(Action action);
    }
}
