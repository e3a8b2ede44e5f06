/*
 * Disposable loader that reports frame error and processing state, returns frames as native array
 * and timestamp pairs through a task proxy, and supports initialize, clear and cancel.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure.Collections;

namespace Alsaren.DataManager.ImageBuffer
{
    public interface IFrameLoader:IDisposable
    {
        bool FrameError { get; }
        bool IsFrameProcessed { get; }

        IReadableList<Tuple<NativeArray, TimeStamp>> GetFrames(global::UtilityService.TaskProxy taskProxy);
        void Initilize();
        void Clear();
        void Cancel();
    }
}
