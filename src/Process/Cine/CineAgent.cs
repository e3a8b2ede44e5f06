/*
 * Declares the cine properties start time, end time, speed and sweep speed, and a contract that
 * exposes a ModeRecord as frame controller with Update and Release calls.
 */
using Alsaren.Acq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Utilities;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;

// ReSharper disable ArrangeAccessorOwnerBody

namespace Alsaren.DataManager.Process.Cine
{
    internal enum CineProperty
    {
        CineStartTime,
        CineEndTime,
        Speed,
        SweepSpeed,
    }

    internal interface IFrameControllerGetter
    {
        ModeRecord FrameController { get; }
        void Update();
        void Release();
    }
}
