/*
 * Turns raw acquisition frames into display frames for one live mode. Frames are allocated from a
 * private FrameBuffer, handed in through FrameEvent, run through the mode record's real-time
 * processing, and each result is copied into a frame from DataPostProcess and forwarded there.
 * When RealtimeProcessThreads is above zero, frames pass through a bounded DataQueue to a small
 * pool of worker threads. These workers take turns with per-stage tokens, so outputs leave in the
 * order frames arrived. With zero threads, FrameEvent processes on the caller's thread.
 * EnableFrameProcessing must run before frames are sent, Stop drains the queue, and Dispose ends
 * the workers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Alsaren.Acq;
using Alsaren.DataManager.Acq;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Threads;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Times;

namespace Alsaren.DataManager.FrameProcess
{
    /// <summary>
    /// Implements IPostProcess as the real-time stage in front of DataPostProcess, which receives
    /// every display frame produced here.
    /// </summary>
    public class RealTimeProcess : IPostProcess, IDisposable
    {
        #region private constant

        /// <summary>
        /// Destination for processed frames; also supplies grid size, sample type and the mode
        /// record.
        /// </summary>
        private readonly DataPostProcess _postProcess;
        private readonly LiveModeRecord _modeRecord;
        // for light ultrasound
        private readonly LiveQueueProcess _liveQueueProcess;
        /// <summary>
        /// Owns the raw input frames handed out by the AllocateFrame overloads; auto-deletes frames
        /// and is capped at RTProcessMaxCacheFrames.
        /// </summary>
        private readonly FrameBuffer _frameBuffer;

        /// <summary>
        /// Capacity of the processing queue; a frame sent while the queue is full is dropped in
        /// FrameEvent.
        /// </summary>
        private readonly int _noOfUnprocessedFrames;

        #endregion

        #region private variables

        /// <summary>
        /// Created by EnableFrameProcessing only when worker threads are configured; null before
        /// that and after OnDestroy.
        /// </summary>
        private DataQueue<Frame> _processingQueue;
        private bool _disposed;
        /// <summary>
        /// Zero or less means no queue and no workers: FrameEvent processes inline and
        /// ProcessOneFrame rethrows its exceptions.
        /// </summary>
        private int _realtimeProcessThreadCount;

        /// <summary>
        /// Length of the window after LiveSetup during which each frame's processing time is
        /// force-logged; 0 turns it off.
        /// </summary>
        private double _dumpFirstScanFrameIntervalAsSeconds;
        /// <summary>
        /// CpuClock reading in seconds taken by LiveSetup, the start of the dump window.
        /// </summary>
        private double _initializeTime;

        private ProcessThreadPool _processPool;

        /// <summary>
        /// Static but assigned in every constructor, so the last instance built sets the poll
        /// interval for all of them.
        /// </summary>
        private static int _frameProcessingSleep = 5;
        private static bool _debugFrameProcess = true;
        private static int Threshold = 10;

        #endregion

        #region constructor and destructor

        internal RealTimeProcess(DataPostProcess process)
        {
            
            if (process == null) throw new ArgumentNullException("process");

            _postProcess = process;
            _liveQueueProcess = process.LiveQueueProcess;
            _modeRecord = process.ModeRecord;
            // Milliseconds Stop sleeps between checks of the queue count.
            _frameProcessingSleep = ResourceManager.GetValue("RealTimeProcess", "IdleIntervalsWhenWaitingForStop", 5);
            _realtimeProcessThreadCount = ResourceManager.GetValue("RealTimeProcess", "RealtimeProcessThreads", 1);

            // Queue capacity is looked up in two steps: the general default of 30, then a per-mode
            // key that overrides it if present.
            _noOfUnprocessedFrames = ResourceManager.GetValue("ImageMemory", "MaxUnprocessedFrames", 30);
            string modeInResourceStr = _modeRecord.Kind().Name;
            // Mpdi and Mcfi share one capacity setting, read under the N.Mpdi key.
            if (_modeRecord.ModeName == N.Mpdi || _modeRecord.ModeName == N.Mcfi)
            {
                modeInResourceStr = N.Mpdi;
            }
            _noOfUnprocessedFrames = ResourceManager.GetValue("ImageMemory", "MaxUnprocessedFrames" + modeInResourceStr, _noOfUnprocessedFrames);

            // The buffer's MaxSize is set right after construction, so allocation is bounded from
            // the first frame.
            _frameBuffer = new FrameBuffer(_modeRecord.RawInput, false, false) { AutoDeleteFrames = true };
            _frameBuffer.MaxSize = ResourceManager.GetValue("DataManagement", "RTProcessMaxCacheFrames", 4);
            _dumpFirstScanFrameIntervalAsSeconds = ResourceManager.GetValue("DebugLog", "DumpFirstScanFrameIntervalAsSeconds", 0d);
        }

        /// <summary>
        /// Order matters here: queued frames are released first, then the queue is stopped, and
        /// only then is the pool disposed. The pool's Dispose waits without a timeout for every
        /// worker, and a worker leaves its loop on a Stop status or a stopped pool.
        /// </summary>
        protected void OnDestroy()
        {
            Logger.ForceWriteLine("RealTimeProcess({0}).OnDestroy", this);
            //It seems that there are too many "disposed" in Dispose() and called "queue.Stop". This lead to too many short pop wait. And it eats the cpu because free fm buffer need 25 ms.
            if (_processingQueue != null)
            {
                Logger.WriteLineInfo("RealTimeProcess({0}).OnDestroy.ClearAll", this);
                // OnClearFrame clears the Occupied flag and releases each frame still waiting, so
                // no raw frame stays held.
                _processingQueue.ClearAll(OnClearFrame);
                _processingQueue.Stop();
            }

            if (_processPool != null)
            {
                _processPool.Dispose();
            }

            if (_processingQueue != null)
            {
                _processingQueue.Dispose();
                _processingQueue = null;
            }

            _frameBuffer.Dispose();
        }

        #endregion

        #region public methods
        /// <summary>
        /// Marks the start of the dump window and empties the raw frame buffer under its SyncRoot
        /// before a new live run.
        /// </summary>
        public void LiveSetup(bool flush)
        {
            _initializeTime = CpuClock.Current;
            using (new Performance("Realtime process PreLive"))
            {
                // Lock will eat much time. When the preallocation of live queue is small
                lock (_frameBuffer.SyncRoot)
                {
                    _frameBuffer.ClearFrameList();
                }
            }
        }

        /// <summary>
        /// Callback for ClearAll; null entries such as stop markers carry no frame and are skipped.
        /// </summary>
        private void OnClearFrame(Frame frame)
        {
            if (frame != null)
            {
                frame.Set(FrameFlagsEnum.Occupied, false);
                Frame.Release(frame);
            }
        }

        // would only send stop frame processing, but not change state
        public void PreStop()
        {
            Logger.WriteLineInfo("RealTimeProcess({0}).PreStop", this);
            if (_processingQueue != null)
            {
                // Drops waiting frames without sending the StopFrameProcessing marker, so a later
                // Stop has less to drain.
                _processingQueue.ClearAll(OnClearFrame);
            }
        }

        /// <summary>
        /// Sends a StopFrameProcessing marker and polls until the queue is empty. On Windows CE it
        /// gives up after 200 polls, about 1 s at the default 5 ms sleep. Elsewhere it waits
        /// without limit and warns every 50 polls. The record lock's write token is held for the
        /// whole wait and pushed back afterwards.
        /// </summary>
        public void Stop()
        {
            using (new Performance("Real time process stop"))
            {
                Record record = _modeRecord.GetRecord();
                var modeLock = record.GetLock();
                IWaitFor w = modeLock != null ? modeLock.PopWrite() : null;// We need to wake up lock when we call terminate.
                if (_processingQueue != null)
                {
                    Logger.WriteLineInfoIf(_debugFrameProcess, "RealTimeProcess({0}).StopFrameProcessing", this);
                    _processingQueue.Send(new DataStatus<Frame>(null, TransferStatus.StopFrameProcessing), TimeoutMode.Forever);

                    // The count includes the marker just sent, so the log below reports target - 1
                    // frames.
                    int target = _processingQueue.Count;
                    // More than one item means real frames are queued ahead of the marker.
                    if (_processingQueue.Count > 1)
                    {
                        Logger.WriteLineWarning("RealTimeProcess({0}).Stop, still {1} items in process queue.", this, _processingQueue.Count);
                    }
                    int oldTicks = Environment.TickCount;
                    int loop = 0;
                    while (_processingQueue.Count > 0)
                    {
                        Thread.Sleep(_frameProcessingSleep);
                        loop++;

                        // Dump is very time consuming. Just let it stop when it take too long. Consider dispose choice when ui act or acq forced stop.
                        if (ServiceManager.Os == AlsarenOsPlatform.WindowsCe)
                        {
                            if (loop > 200)
                            {
                                Logger.ForceWriteLine("Sam Check: Force RealTimeProcess stop, still {0} items in process queue.", _processingQueue.Count);
                                break;
                            }
                        }
                        else
                        {
                            if (loop > 50)
                            {
                                Logger.WriteLineWarning("Sam Check: RealTimeProcess stop has some problem, still {0} items in process queue.", _processingQueue.Count);
                                loop = 0;
                            }
                        }
                        
                    }
                    int newTicks = Environment.TickCount;
                    // Only waits of 100 ms or more are logged.
                    if (newTicks - oldTicks >= 100)
                    {
                        Logger.WriteLineError("RealTimeProcess({0}).Stop, wait {1} frame, spent {2} ms.",this, target - 1, newTicks - oldTicks);
                    }
                }
                if (modeLock != null && w != null) modeLock.PushWrite(w);
            }
            Logger.WriteLineInfoIf(_debugFrameProcess, "RealTimeProcess({0}).Stopped", this);
        }

        /// <summary>
        /// Returns null once the live queue process has stopped, so callers must check the result.
        /// The sample size comes from the post-process sample type and packet level. It is
        /// multiplied by 4 for the listed data ids when Comb4Cc or Comb4Cf is set.
        /// </summary>
        public Frame AllocateFrame(TimeStamp time, int dataId, int focus = 0)
        {
            if (_liveQueueProcess != null && _liveQueueProcess.Stopped)
                return null;

            // scanline
            int scanPacketLevel = _postProcess.ScanPacketLevel;
            // center line
            if (dataId == 14) scanPacketLevel = 1;
            int sampleSize = DataPostProcess.SampleSizeFromType(_postProcess.SampleType, scanPacketLevel);
            if (_postProcess.ModeRecord.GetParameter<bool>(RecordParams.Comb4Cc) && (dataId == 16 || dataId == 13))
                sampleSize *= 4;
            else if (_postProcess.ModeRecord.GetParameter<bool>(RecordParams.Comb4Cf) && (dataId == 0 || dataId == 1 || dataId == 2))
                sampleSize *= 4;

            int numOfBeams = _postProcess.ModeRecord.GetParameter(RecordParams.NoOfGlobalTransmitBeams, 0);
            IVector3D size = new IVector3D(_postProcess.GridSize.X, _postProcess.GridSize.Y, _postProcess.GridSize.Z, _postProcess.GridSize.Dim);
            // With multiple global transmit beams the beam count scales, e.g. 128 beams with 2
            // transmit beams gives 256.
            if ( numOfBeams > 1)
            {
                size.Beams *= numOfBeams;
            }
            // For multi-focus imaging the grid is rebuilt from SubGridSize[focus], so focus must
            // be a valid index there and any earlier beam scaling is discarded.
            if (_postProcess.ModeRecord.GetParameter(RecordParams.ImagingMultiTXIdentifyFocus, 0) > 1
                && _postProcess.SubGridSize != null && _postProcess.SubGridSize.Length > 0
                )
            {
                IVector3D singleFocusGrid = _postProcess.SubGridSize[focus];
                size = new IVector3D(singleFocusGrid.X, singleFocusGrid.Y, _postProcess.GridSize.Z,_postProcess.GridSize.Dim);
            }
            Frame frame = _frameBuffer.AllocateFrame(time, size, sampleSize, _postProcess.SampleType);
            // Level 0 marks a raw, not yet processed frame.
            frame.ProcessLevel = 0;
            frame.Focus = focus;
            return frame;
        }

        /// <summary>
        /// Uses the caller's grid and sample type with a packet level of 1; unlike the other
        /// overload it leaves Focus unset.
        /// </summary>
        public Frame AllocateFrame(TimeStamp time, IVector3D gridSize, SampleTypeEnum sampleType, int dataId)
        {
            if (_liveQueueProcess != null && _liveQueueProcess.Stopped)
                return null;

            // scanline
            int sampleSize = DataPostProcess.SampleSizeFromType(sampleType, 1);
            Frame frame = _frameBuffer.AllocateFrame(time, gridSize, sampleSize, sampleType);
            frame.ProcessLevel = 0;
            return frame;
        }

        public bool ReleaseFrame(Frame frame)
        {
            // Returns false after every release.
            Frame.Release(frame);
            return false;
        }

        /// <summary>
        /// Requires EnableFrameProcessing first when threads are configured, since the queue is
        /// created there. The send never waits: if it fails, for example because the queue is full,
        /// the frame is released and false is returned. Without threads the frame is processed
        /// synchronously as thread 0.
        /// </summary>
        public bool FrameEvent(Frame frame)
        {
            if (_realtimeProcessThreadCount > 0)
            {
                TransferStatus status = _processingQueue.Send(new DataStatus<Frame>(frame, TransferStatus.Ok),
                    TimeoutMode.Immediate);
                if (status != TransferStatus.Ok)
                {
                    Logger.WriteLineErrorIf(_debugFrameProcess, "Lost a frame. Queue size = {0}. Error:{1}", _processingQueue.Count, status);
                    frame.Set(FrameFlagsEnum.Occupied, false);
                    Frame.Release(frame);
                    return false;
                }
            }
            else
            {
                ProcessOneFrame(frame, 0);
            }

            return true;
        }

        /// <summary>
        /// Allocates a frame on the post-process grid and copies the affiliate data into it beam by
        /// beam. The lateral angle is looked up only for a positive DataId; otherwise it stays 0.
        /// </summary>
        public Frame AllocateAffiliateFrame(TimeStamp time, AffiliateFrame affiliateFrame)
        {
            if (_liveQueueProcess != null && _liveQueueProcess.Stopped)
                return null;

            Frame frame = _frameBuffer.AllocateFrame(time, _postProcess.GridSize, affiliateFrame.SampleSize, affiliateFrame.SampleType);
            double dSAngle = 0;
            if (affiliateFrame.DataId > 0 && !_postProcess.ModeRecord.TryGetParameter(affiliateFrame.DataId, RecordParams.Mult_LateralLocation, out dSAngle, TimeStamp.LastTime))
            {
            }
            frame.SetSAngle(dSAngle, affiliateFrame.DataId);
            // Source stride per beam: the aligned vector increment for the grid's sample count,
            // scaled by the affiliate sample size; the destination uses the new frame's own
            // increment.
            int vectorIncrement = DataPostProcess.VectorIncrementFromSize(_postProcess.GridSize.Samples, _postProcess.VectorAlignment) * affiliateFrame.SampleSize;
            Frame.CopyData(frame.FrameAddress(), frame.VectorIncrement, affiliateFrame.FrameAddress, vectorIncrement, _postProcess.GridSize.Beams);
            return frame;
        }

        /// <summary>
        /// Returns at once if the queue already exists. Otherwise the mode record is asked how many
        /// threads it wants. The pool gets min(requested + 1, configured) threads, e.g. 3 requested
        /// and 4 configured gives 4, while 3 requested and 2 configured gives 2. Without a positive
        /// answer the pool gets 1 thread. A zero-thread pool keeps the token calls in
        /// ProcessOneFrame as no-ops.
        /// </summary>
        internal bool EnableFrameProcessing()
        {
            if (_processingQueue != null) return true;
            if (_realtimeProcessThreadCount > 0)
            {
                _processingQueue = new DataQueue<Frame>(_noOfUnprocessedFrames, "Frame");
                string processName = string.Format("DM~FP for {0}-{1}", _postProcess.ModeRecord, _postProcess.DataSetNumber);

                DataManageMessage queryThreaded = new DataManageMessage(
                    new RealtimeProcessThreadContext(-1, -1),
                    RealtimeProcessUpdate.ThreadedProcessQuery, -1);
                _postProcess.ModeRecord.DoRealTimeFrameProcessing(queryThreaded);
                int requestedThreads;
                // Only a boxed Int32 above zero counts as a request for threads.
                if (queryThreaded.Value is Int32 && (requestedThreads = (int)queryThreaded.Value) > 0)
                {
                    _processPool = new ProcessThreadPool(Math.Min(requestedThreads + 1, _realtimeProcessThreadCount));
                }
                else
                {
                    _processPool = new ProcessThreadPool(1);
                }

                // Starts the workers; each runs DoFrameProcessing with its pool index.
                _processPool.Init(processName, DoFrameProcessing);
            }
            else
            {
                _processPool = new ProcessThreadPool(0);
            }

            Initialize();
            return true;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Empties the raw frame buffer; called at the end of EnableFrameProcessing.
        /// </summary>
        internal void Initialize()
        {
            if (_frameBuffer != null)
            {
                _frameBuffer.ClearFrameList();
            }
        }

        /// <summary>
        /// Worker loop run by every pool thread; threadIndex is the thread's index in the pool. With more
        /// than one thread, the threads take turns: each waits for its GetMsg token before
        /// receiving, so frames are taken off the queue in round-robin order.
        /// </summary>
        internal uint DoFrameProcessing(object threadIndex)
        {
            // Raised priority keeps the workers ahead of other work while frames are queued.
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            int oldCounter=0;
            int thread = (int)threadIndex;
            while (true)
            {
                // Blocks until this thread holds the GetMsg turn; false after the pool is stopped,
                // which ends the thread. A single-thread pool never blocks here.
                if (!_processPool.Wait(ProcessThreadPool.Stage.GetMsg, thread))
                    break;

                bool single = !_processPool.MultiThreads;
                DataStatus<Frame> ds = _processingQueue.Receive(single);

                if (!ds.Good())
                {
                    // Stopping the pool sets every GetMsg token, so the other workers wake, see
                    // the stopped flag and exit too.
                    if (ds.Status == TransferStatus.Stop)
                    {
                        Logger.WriteLineInfo("RealTimeProcess {0}, Receive Stop.",this);
                        _processPool.Stop();
                        break;
                    }
                    else if (ds.Status == TransferStatus.StopFrameProcessing)
                    {
                        // With several workers this thread also takes its PushFrame turn and
                        // receives once more before tokens are handed back.
                        if (!single)
                        {
                            _processPool.Wait(ProcessThreadPool.Stage.PushFrame, thread);
                            _processingQueue.Receive(true);
                        }
                        Logger.WriteLineInfo("RealTimeProcess {0}, Receive StopFrameProcessing.", this);
                    }
                    else
                    {
                        Logger.WriteLineErrorIf(_debugFrameProcess,"Receive failed. status {0}", ds.Status);
                    }
                    // Re-signals the current holders of both stages. GetMsg was not advanced, so
                    // this same thread takes the next message.
                    _processPool.Continue();
                }
                else
                {
                    
                    IRuntimePerformance perf = ServiceManager.Instance.GetService<IRuntimePerformance>();
                    if (perf != null)
                    {
                        perf.Report(
                            string.Format("RealTimeProcess[{0}]-QueuedItemsInAverage", _postProcess.ModeRecord.ModeName),
                            _processingQueue.Count, true);
                    }
                    // ProcessOneFrame passes the GetMsg turn on and keeps the PushFrame turn
                    // order.
                    ProcessOneFrame(ds.Data, thread);
                    
                }
            }

            return 0;
        }

        /// <summary>
        /// Runs the mode's processing on one raw frame and forwards the outputs. The GetMsg turn is
        /// passed on before processing, so the next frame can be received and processed in
        /// parallel. The PushFrame turn is awaited only after processing, so outputs are forwarded
        /// in the order frames were received. Every exit must pass PushFrame on, or the next worker
        /// waits forever.
        /// </summary>
        private void ProcessOneFrame(Frame frame, int thread)
        {
            IRuntimePerformance perf = ServiceManager.Instance.GetService<IRuntimePerformance>();
            frame.EnableFrame(false); // Disable Frame Buffer for sure.
            // The message carries the thread context and a list seeded with the input frame; after
            // processing, its Value is read as the list of output frames.
            DataManageMessage query = _processPool.CreateFrameProcessMessage(thread, frame);
            CpuClock clk = new CpuClock();
            bool framesGenerated = false;
            bool pushTurnTaken = false;
            try
            {
                _processPool.RunNextTo(ProcessThreadPool.Stage.GetMsg);
                _postProcess.ModeRecord.DoRealTimeFrameProcessing(query);
                _processPool.Wait(ProcessThreadPool.Stage.PushFrame, thread);
                // Tells the catch block whether this thread still has to wait for its PushFrame
                // turn.
                pushTurnTaken = true;
                IReadableList<Frame> outputFrames = (IReadableList<Frame>)query.Value;
                if (outputFrames.Count > 0)
                {
                    for(int i=0; i < outputFrames.Count; i++)
                    {
                        Frame outputFrame = outputFrames[i];
                        if(outputFrame.FrameTime>0.1 && outputFrame.FrameTime < 10.0 && frame.DataId == 12 && _postProcess.ModeRecord.RawInput.GetFrameBuffer().TotalFrames()==0)
                        {
                            Logger.WriteLineError("The timestamp is wrong for the first realtime output frame under time-motion mode");
                            outputFrame.SetTime(TimeStamp.Zero);
                        }
                        // Outputs keep the input's Time1.
                        outputFrame.Time1 = frame.Time1;
                        
                        IVector3D size = new IVector3D(outputFrame.GridSize.X, outputFrame.GridSize.Y, outputFrame.GridSize.Z, outputFrame.GridSize.Dim);
                        
                        Frame display = _postProcess.AllocateFrame(outputFrame.FrameTime, size, outputFrame.SampleSize, outputFrame.DataId);
                        // When no display frame is available the output is still released below
                        // and nothing is forwarded.
                        if (display != null)
                        {
                            display.ProcessLevel = 0;
                            display.SampleType = _postProcess.SampleType;
                            // Flow3D keeps each output's own sample type; every other mode uses
                            // the post-process sample type.
                            if (_postProcess.ModeRecord.Kind() == ModeType.Flow3D)
                            {
                                display.SampleType = outputFrame.SampleType;
                            }
                            display.CopyProfile(outputFrame);
                            display.CopyFrameData(outputFrame);

                            // The output's grid is applied after the data copy.
                            display.SetGridSize(outputFrame.GridSize);
                            _postProcess.FrameEvent(display);
                            framesGenerated = true;
                        }
                        Frame.Release(outputFrame);
                    }
                }
                else
                {
                    string modeDesc = _postProcess.ModeRecord.Kind().Description;
                    // For these volume modes an input that yields no output still advances the
                    // last data time on both the post process and the live queue process.
                    if (modeDesc == N.V3D
                        || modeDesc == N.B3D
                        || modeDesc == N.C3D
                        || modeDesc == N.STIC
                        || modeDesc == N.CFIV3D
                        || modeDesc == N.PDIV3D
                        || modeDesc == N.CFISTIC
                        || modeDesc == N.PDISTIC)
                    {
                        _postProcess.ModeRecord.CheckFirstFrameAfterStart(frame.DataId);
                        TimeStamp time = frame.FrameTime;
                        _postProcess.LastDataTime = time;
                        _postProcess.LiveQueueProcess.LastDataTime = time;
                    }
                }
            }
            catch(Exception e)
            {
                Logger.WriteLineError("Crash when do real time process for one frame.  Msg:{0}. Ex:{1}", query, e);
                // Without worker threads the exception is rethrown to the caller. On a worker the
                // PushFrame turn is passed on so the other threads keep running.
                if (_realtimeProcessThreadCount <= 0)
                    throw;
                if (!pushTurnTaken)
                    _processPool.Wait(ProcessThreadPool.Stage.PushFrame, thread);
                _processPool.RunNextTo(ProcessThreadPool.Stage.PushFrame);
                return;
            }
            
            if (perf != null)
            {
                perf.Report(string.Format("RealTimeProcess({0}).ProcessOneFrame(ms)", _postProcess.ModeRecord.ModeName), clk.TotalMilliSeconds, true);
            }
            // E.g. a setting of 5 force-logs every frame's time during the first 5 s after
            // LiveSetup.
            if(_dumpFirstScanFrameIntervalAsSeconds > 0 && CpuClock.Current - _initializeTime < _dumpFirstScanFrameIntervalAsSeconds)
            {
                Logger.ForceWriteLine("RealTimeProcess({0}).ProcessOneFrame( {1:F1} ms)", _postProcess.ModeRecord.ModeName, clk.TotalMilliSeconds);
            }
            if(clk.TotalSeconds > 1.0)
            {
                Logger.WriteLineError("RealTimeProcess.ProcessOneFrame spent too much time. {0:F3} ms", clk.TotalMilliSeconds);
            }

            LiveRecord liveRecord = _postProcess.ModeRecord.GetRecord() as LiveRecord;
            
            // Only runs when nothing was forwarded, so the record still gets a RawframeEvent for
            // the input.
            if (!framesGenerated && liveRecord != null)
            {
                try
                {
                    // The state advances only from FrameSetupReady or FirstFrameReady.
                    if (liveRecord.ProcessState == FrameProcessState.FrameSetupReady || liveRecord.ProcessState == FrameProcessState.FirstFrameReady)
                    {
                        liveRecord.ProcessState = FrameProcessState.FrameForPostProcessReady;
                    }
                    // Errors from the callback are swallowed so the PushFrame turn below is still
                    // passed on.
                    liveRecord.DoTriggerCallback(DataManageUpdate.RawframeEvent, _postProcess.ModeRecord, frame.FrameTime.Time);
                }
                catch
                {

                }
            }
            if (perf != null)
            {
                // Delay in ms from the frame's last checkpoint; CpuClock readings are in seconds.
                perf.Report(string.Format("RealTimeProcess({0})-FrameDelay",_postProcess.ModeRecord.ModeName), (CpuClock.Current - ((IPerformanceFacility)frame).LastCheckPoint) * 1000, true);
            }
            _processPool.RunNextTo(ProcessThreadPool.Stage.PushFrame);
        }

        public override string ToString()
        {
            return string.Format("RTP of {0}", _postProcess);
        }

        /// <summary>
        /// Runs OnDestroy only on the first call.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                OnDestroy();
            }
        }

        #endregion

        #region private classes

        /// <summary>
        /// Orders work among several threads with two token rows, one for each Stage, and one
        /// AutoResetEvent per thread in each row. _currentThread holds the index whose turn it is
        /// in each stage. With 0 or 1 threads no tokens exist: every call is a no-op and Wait
        /// returns true.
        /// </summary>
        private class ProcessThreadPool : IDisposable
        {
            public enum Stage
            {
                GetMsg = 0,
                PushFrame = 1
            }

            private bool _stopped;
            private bool _disposed;

            private readonly int _threadCount;
            private readonly Thread[] _threadHandles;

            private readonly int[] _currentThread;
            private readonly AutoResetEvent[,] _tokens;

            public ProcessThreadPool(int count)
            {
                _threadCount = count;
                _threadHandles = new Thread[_threadCount];

                if (_threadCount > 1)
                {
                    _currentThread = new int[2];
                    _tokens = new AutoResetEvent[2, _threadCount];
                    int i = 0;
                    while (i < _threadCount)
                    {
                        _tokens[0, i] = new AutoResetEvent(false);
                        _tokens[1, i] = new AutoResetEvent(false);
                        i++;
                    }
                }
            }

            /// <summary>
            /// Gives thread 0 both first turns, then creates the threads with their indexes. With 3
            /// threads, both turns cycle 0, 1, 2, 0.
            /// </summary>
            public void Init(string name, Func<object, uint> threadProc)
            {
                if (_threadCount > 1)
                {
                    _currentThread[0] = _currentThread[1] = 0;
                    _tokens[0, 0].Set();
                    _tokens[1, 0].Set();
                }

                for (int i = 0; i < _threadCount; i++)
                {
                    _threadHandles[i] = ThreadManager.Create(name, threadProc, i);
                }
            }

            public void RunNextTo(Stage s)
            {
                if (_threadCount > 1)
                {
                    int idx = (int)s;
                    // Example with 3 threads: current 2 becomes (2 + 1) % 3 = 0, and thread 0's
                    // token is set.
                    _currentThread[idx] = (_currentThread[idx] + 1) % _threadCount;
                    _tokens[idx, _currentThread[idx]].Set();
                }
            }

            public bool Wait(Stage s, int thread)
            {
                if (_threadCount > 1)
                {
                    int idx = (int)s;
                    // AutoResetEvent lets exactly one wait through per Set, so only the thread
                    // whose turn it is proceeds.
                    _tokens[idx, thread].WaitOne();
                    return !_stopped;
                }
                return true;
            }

            public void Continue()
            {
                if (_threadCount > 1)
                {
                    _tokens[0, _currentThread[0]].Set();
                    _tokens[1, _currentThread[1]].Set();
                }
            }

            /// <summary>
            /// Only the GetMsg tokens are set; threads waiting at PushFrame are not woken here.
            /// </summary>
            public void Stop()
            {
                _stopped = true;
                if (_threadCount > 1)
                {
                    for (int i = 0; i < _threadCount; i++)
                    {
                        _tokens[0, i].Set();
                    }
                }
            }

            public DataManageMessage CreateFrameProcessMessage(int threadIdx, Frame frame)
            {
                // The list starts with the input frame and a capacity of 4, with no change
                // handler.
                return new DataManageMessage(new RealtimeProcessThreadContext(_threadCount, threadIdx), DataManageUpdate.ProcessFrame, new NotificationList<Frame>((CollectionChangedEventHandler<Frame>)null, 4) { frame });
            }

            /// <summary>
            /// Waits without a timeout for each thread, so the workers must already be leaving
            /// their loops; a zero-thread pool returns at once.
            /// </summary>
            public void Dispose()
            {
                if (!_disposed)
                {
                    _disposed = true;

                    for (int i = 0; i < _threadCount; i++)
                    {
                        ThreadManager.WaitFor(_threadHandles[i], Timeout.Infinite);
                    }
                }
            }
            
            public bool MultiThreads { get { return _threadCount > 1; } }
        }

        #endregion
    }
}
