/*
 * Frame represents one time-stamped frame of sample data in native memory. It holds the grid
 * layout, vector increment, sample size and type, a validity window and flags. It can wrap
 * external memory through the raw Initialize overload or CreateFrame, and that memory is not freed
 * here. Initialize(Frame, FrameBuffer) instead copies another frame into memory from the record
 * allocator and sets AllocatedData, so that release frees it. EnableFrame inserts the frame into
 * its FrameBuffer, and neighbour searches walk that buffer's ordered frame list under its
 * SyncRoot. Dispose runs OnDestroy, which may hand the frame to the buffer for delayed release.
 * Otherwise it frees owned memory and resets the frame for reuse, and ShallowFrame shares another
 * frame's memory and ProcessLevel.
 */
using System;
using System.IO;
using System.Threading;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Times;

namespace Alsaren.DataManager.ImageBuffer
{
    public class Frame : ObjectBase, ITimeMark, IDisposable, I3DVolume, IPerformanceFacility
    {
        /// <summary>
        /// Start of the sample data. It is freed on release only when the AllocatedData flag is
        /// set.
        /// </summary>
        private IntPtr _rawAddress;
        /// <summary>
        /// Set only for frames counted in _numObjectFrame, so the decrement in InternalDoRelease
        /// matches an earlier increment.
        /// </summary>
        private bool _countOnCreate;
        private int _allocatedSize;
        FrameFlagsEnum _flags;

        /// <summary>
        /// ErrorTime marks an unset value. For _validTo, ErrorTime is treated as open-ended by
        /// FindNeighbour, SetValidTo and SetFrameTime.
        /// </summary>
        private TimeStamp _time = TimeStamp.ErrorTime;
        private TimeStamp _validTo = TimeStamp.ErrorTime;
        private TimeStamp _validFrom = TimeStamp.ErrorTime;
        /// <summary>
        /// Stored as short, so SetVolumeLocation truncates values outside the short range.
        /// </summary>
        private short _volumeLocation;
        private bool _beenDisposed;

        private static bool _debug = false;

        private int _customVectorIncrement = -1;

        /// <summary>
        /// Shared by all frames and changed through Interlocked, so it stays consistent across
        /// threads while DebugFrameLifeCycle is on.
        /// </summary>
        private static int _numObjectFrame = 0;

        internal static bool DebugFrameLifeCycle = false;

        //-----------------------------------------------------------------
        //  access attributes

        private double _creationTime;
        private FrameBuffer _frameBuffer;

        public FrameBuffer FrameBuffer
        {
            get
            {
                return _frameBuffer;
            }
            private set
            {
                _frameBuffer = value;
            }
        }

        public bool CopiedFromCache { get; set; }

        TimeStamp ITimeMark.Time
        {
            get
            {
                return this.GetTime();
            }
        }

        /// <summary>
        /// The grid size.
        /// </summary>
        public IVector3D GridSize { get; private set; }

        /// <summary>
        /// The sample size.
        /// </summary>
        public int SampleSize { get; private set; }

        /// <summary>
        /// Increment of next vector in frame.
        /// </summary>
        /// <remarks>
        /// This value is set while the frame buffer is initialized, it is deffered from 
        /// hardware and signal processing plug-ins.
        /// </remarks>
        public int VectorIncrement { get; private set; }

        /// <summary>
        /// SAngle and DataId are set together by SetSAngle, CopyProfile or Initialize, except that
        /// ForceSetProfile sets DataId alone.
        /// </summary>
        public double SAngle { get; private set; }

        public int DataId { get; private set; }

        /// <summary>
        /// processing level.
        /// </summary>
        public virtual byte ProcessLevel { get; set; }

        /// <summary>
        /// data sample type.
        /// </summary>
        public SampleTypeEnum SampleType { get; set; }

        /// <summary>
        /// Get focus location - pixel from transducer.
        /// </summary>
        public int Focus { get; set; }

        /// <summary>
        /// This is 3D specific, but the base class also post processing
        /// For 2D image, this value used to specify the angle that below
        /// the image beam delta
        /// </summary>
        public double Time1 { get; set; }

        /// <summary>
        /// This is not 3D specific but used by the volume renderer:
        /// Time2 contains the normal to the plane in x-direction.
        /// </summary>
        public double Time2 { get; set; }

        /// <summary>
        /// This is not 3D specific but used by the volume renderer.
        /// </summary>
        public double Time3 { get; set; }

        //--------------------------------------------------------------------
        /// <summary>
        /// Only used for blocks of uninitialized frame.
        /// </summary>
        private Frame(bool addCount)
        {
            Reset();
            if (DebugFrameLifeCycle & addCount)
            {
                _countOnCreate = true;
                int numObject = Interlocked.Increment(ref _numObjectFrame);
                if (numObject % 100 == 0)
                {
                    Logger.WriteLineInfo("Frame {0} created", numObject);
                }
            }
        }

        /// <summary>
        /// Finds the neighbour of this frame
        /// </summary>
        /// <param name="orientation">The receive frame is newer or older</param>
        /// <param name="checkGridSize">Enable grid size check</param>
        /// <param name="maxDistance"> Maximum recursion depth</param>
        /// <param name="startTime"> Boundary of result</param>
        public Frame FindNeighbour(SearchTypeEnum orientation, bool checkGridSize, int maxDistance = 1, double startTime = 0)
        {
            if (orientation == SearchTypeEnum.ThisFrame)
                return this;

            Frame hit = null;
            if (FrameBuffer != null)
            {
                lock (FrameBuffer.SyncRoot)
                {
                    var frames = FrameBuffer.Frames;
                    if (frames.Count < 2)
                    {
                        return null;
                    }

                    var index = frames.IndexOf(this);

                    if (index < 0)
                    {
                        Logger.WriteLineError("Can't find this frame:{0} in frame buffer.", this);
                        return null;
                    }

                    while (maxDistance-- > 0)
                    {
                        // index is passed by ref, so each step continues from the previous one.
                        var neighbour = FindNeighbour(frames, ref index, orientation, checkGridSize);

                        // Can't access with time less than startTime. This ensures colour can't use the data before frame boundary.
                        if (neighbour != null && neighbour.FrameTime >= startTime)
                        {
                            hit = neighbour;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            return hit;
        }

        /// <summary>
        /// Moves index one step, even when null is returned. With checkGridSize, a hit must have
        /// the same GridSize and a validity window that reaches the other frame. For a newer hit,
        /// this frame's validTo must be unset or at or after the hit's time; for an older hit, the
        /// hit's validTo must reach this frame's time.
        /// </summary>
        private Frame FindNeighbour(FrameContainer frames, ref int index, SearchTypeEnum orientation, bool checkGridSize)
        {
            if (orientation == SearchTypeEnum.Neighbour_Newer)
            {
                ++index;
            }
            else
            {
                --index;
            }

            if (index >= 0 && index < frames.Count)
            {
                var hit = frames[index];
                if (!checkGridSize) return hit;

                if (hit.GridSize == GridSize)
                {
                    if (orientation == SearchTypeEnum.Neighbour_Newer)
                    {
                        var validTo = GetValidTo();
                        if (validTo.IsError() || validTo >= hit.FrameTime)
                        {
                            return hit;
                        }
                    }
                    else
                    {
                        var validTo = hit.GetValidTo();
                        if (validTo.IsError() || validTo >= FrameTime)
                        {
                            return hit;
                        }
                    }
                }

            }

            return null;
        }

        /// <summary>
        /// Clears the fields listed here and detaches the frame from its buffer. _validTo,
        /// _validFrom, SampleSize, VectorIncrement, SampleType, ProcessLevel and Time1 to Time3
        /// keep their values.
        /// </summary>
        private void Reset()
        {
            _time = TimeStamp.ErrorTime;
            FrameBuffer = null;
            _rawAddress = IntPtr.Zero;
            _allocatedSize = 0;
            _flags = 0;
            _volumeLocation = 0;

            GridSize = IVector3D.Zero;

            SAngle = 0;
            DataId = 0;

            Focus = 0;
        }

        //returns a copy of time so that it can not be modified directly
        internal TimeStamp GetTime()
        {
            return _time;
        }

        public TimeStamp FrameTime
        {
            get
            {
                return this._time;
            }
        }

        public TimeStamp GetValidTo()
        {
            return _validTo;
        }

        public TimeStamp GetValidFrom()
        {
            return _validFrom;
        }

        public int AllocatedSize()
        {
            return _allocatedSize;
        }

        internal void SetSAngle(double sangle, int dataId)
        {
            SAngle = sangle;
            DataId = dataId;
        }

        public int GetVolumeLocation()
        {
            return _volumeLocation;
        }

        public void SetVolumeLocation(int loc)
        {
            _volumeLocation = (short)loc;
        }

        /// <summary>
        /// Sets or clears the given bits in _flags; a combined mask changes all of its bits at
        /// once.
        /// </summary>
        internal void Set(FrameFlagsEnum f, bool value)
        {
            if (value)
                _flags |= f;
            else
                _flags &= ~f;
        }

        /// <summary>
        /// True if any bit of f is set, not only when all of them are set.
        /// </summary>
        public bool ContainsFlag(FrameFlagsEnum f)
        {
            return (_flags & f) != 0;
        }

        /// <summary>
        /// A second Dispose call does nothing, because _beenDisposed is set before OnDestroy runs.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (_beenDisposed)
                return;

            _beenDisposed = true;

            OnDestroy();
        }

        /// <summary>
        /// Indicates whether this instance of the @a Frame class is disposed or not.
        /// </summary>
        public bool Disposed
        {
            get
            {
                return _beenDisposed;
            }
        }

        /// <summary>
        /// When DelayRelease is set and FrameBuffer.DelayRelease returns true, the release is
        /// skipped here. Otherwise the frame is released immediately.
        /// </summary>
        protected void OnDestroy()
        {
            bool delayed = false;

            if (FrameBuffer != null)
            {
                if (ContainsFlag(FrameFlagsEnum.DelayRelease))
                {
                    delayed = FrameBuffer.DelayRelease(this);
                }
            }

            if (!delayed)
            {
                InternalDoRelease();
            }
        }

        //
        // Called directly or via delayed release
        // Resets the frame so that it can be reused from free list.
        // Memory is only released if it has been allocated by this frame
        // Otherwise raw memory pointers is overwritten without memory cleanup.
        //
        internal void InternalDoRelease()
        {
            if (_debug)
            {
                Logger.WriteLineInfo("Delete frame {0}. raw address:{1}, allocated size:{2}",
                    this, _rawAddress, AllocatedSize());
            }

            // Owned memory is checked and then freed with the same size it was allocated with.
            // This needs FrameBuffer and its record, so it must come before Reset clears
            // FrameBuffer.
            if (ContainsFlag(FrameFlagsEnum.AllocatedData))
            {
                Record r = FrameBuffer.GetRecord();
                if (r == null) throw new InvalidOperationException("TODO Can not access record");

                r.Allocator.VerifyHeap(_rawAddress, AllocatedSize(), "Frame.OnDestroy");
                r.Allocator.Free(_rawAddress, AllocatedSize());
            }

            Reset();

            if (DebugFrameLifeCycle && _countOnCreate)
            {
                int numObject = Interlocked.Decrement(ref _numObjectFrame);
                if (numObject % 100 == 0)
                {
                    Logger.WriteLineInfo("Frame {0} destroyed", numObject);
                }
            }

        }

        /// <summary>
        /// Only used to allocate block of uninitialized frame.
        /// </summary>
        internal static Frame Create()
        {
            // Frames made here are counted in _numObjectFrame when DebugFrameLifeCycle is on.
            return new Frame(true);
        }

        /// <summary>
        /// Only used to release uninitialized frame.
        /// </summary>
        internal static void Release(Frame pFrame)
        {
            if (pFrame == null)
                return;

            ((IDisposable)pFrame).Dispose();
        }

        /// <summary>
        /// Follows the owning buffer's AutoDeleteFrames setting, and is false for a frame without a
        /// buffer.
        /// </summary>
        protected internal override bool AutoDelete() {
            if (this.FrameBuffer != null) {
                return this.FrameBuffer.AutoDeleteFrames;
            } 
            else
                return false;
        }

        //--------------------------------------------------------------------
        internal void Initialize(IntPtr adr,
            int allocatedSize,
            TimeStamp time,
            FrameBuffer frameBuffer,
            IVector3D gridSize,
            int sampleSize,
            SampleTypeEnum sampleType)
        {
            // Adopts memory at adr without taking ownership, so AllocatedData is cleared and
            // release will not free it. A frame that is already Occupied is logged but still
            // reinitialised.
            if (ContainsFlag(FrameFlagsEnum.Occupied))
            {
                Logger.WriteLineError("Frame is already used");
            }

            _time = time;
            FrameBuffer = frameBuffer;
            _rawAddress = adr;
            _allocatedSize = allocatedSize;
            _beeingFreed = false;
            _flags = 0;
            _volumeLocation = 0;

            GridSize = gridSize;
            SampleSize = sampleSize;

            Focus = 0;

            var beams = System.Math.Max(1, gridSize.Beams);
            var plane = System.Math.Max(1, gridSize.Planes);

            // The increment is derived only when it is not already positive. For example, 256000
            // bytes over 128 beams and 1 plane gives 2000. A reused frame keeps its earlier
            // increment, because Reset does not clear it.
            if (allocatedSize > 0 &&
                !(VectorIncrement > 0))
            {
                VectorIncrement = allocatedSize / (beams * plane);
            }

            SampleType = sampleType;

            // 0xff is the initial processing level for newly set-up frames, and it is copied by
            // Initialize(Frame, FrameBuffer).
            ProcessLevel = 0xff;

            Set(FrameFlagsEnum.Occupied, true);
            Set(FrameFlagsEnum.AllocatedData, false);
        }

        internal void Initialize(Frame frame, FrameBuffer buf)
        {
            Initialize(frame, buf, false);
        }

        /// <summary>
        /// Copies the source frame's metadata, including its time, validity window and flags. With
        /// shallow set, it shares the source address and leaves AllocatedData clear. Otherwise it
        /// allocates _allocatedSize bytes from the record allocator, copies the data and marks the
        /// memory as owned; a source with no data yields a zero address.
        /// </summary>
        private void Initialize(Frame frame, FrameBuffer buf, bool shallow)
        {
            if (ContainsFlag(FrameFlagsEnum.Occupied))
            {
                Logger.WriteLineError("Frame is already used");
            }

            _beeingFreed = false;
            _time = frame._time;
            _validTo = frame._validTo;
            _validFrom = frame._validFrom;
            FrameBuffer = buf;
            _flags = frame._flags;
            _volumeLocation = 0;

            Focus = 0;

            GridSize = frame.GridSize;
            SampleSize = frame.SampleSize;
            VectorIncrement = frame.VectorIncrement;

            SampleType = frame.SampleType;

            ProcessLevel = frame.ProcessLevel;

            SAngle = frame.SAngle;
            DataId = frame.DataId;

            Set(FrameFlagsEnum.Occupied, true);
            Set(FrameFlagsEnum.AllocatedData, !shallow);

            _allocatedSize = frame.AllocatedSize();

            if (shallow)
            {
                _rawAddress = frame._rawAddress;
            }
            else
            {
                if (frame.FrameAddress() == IntPtr.Zero)
                {
                    _rawAddress = IntPtr.Zero;
                }
                else
                {
                    Record r = FrameBuffer.GetRecord();
                    if (r == null) throw new InvalidOperationException("TODO Can not access record");

                    _rawAddress = r.Allocator.Allocate(_allocatedSize, this);
                    // On allocation failure _allocatedSize is set to 0, so later size-based frees
                    // and copies use zero bytes.
                    if (_rawAddress == IntPtr.Zero)
                    {
                        Logger.WriteLineError("Failed to allocate frame. request size:{0}", _allocatedSize);
                        _allocatedSize = 0;
                    }
                    else
                    {
                        NativeMemory.Copy(_rawAddress, frame._rawAddress, _allocatedSize);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a frame that is not attached to a buffer.
        /// </summary>
        public override Record GetRecord()
        {
            return FrameBuffer != null ? FrameBuffer.GetRecord() : null;
        }

        internal void SetTime(TimeStamp time)
        {
            _time = time;
        }

        /// <summary>
        /// A validTo earlier than the frame time is stored as ErrorTime. For example, time 5 with
        /// validTo 4 leaves the window open-ended.
        /// </summary>
        internal void SetValidTo(TimeStamp validTo)
        {
            if (!validTo.IsError() && _time > validTo)
            {
                _validTo = TimeStamp.ErrorTime;
            }
            else
            {
                _validTo = validTo;
            }
        }

        internal void SetValidFrom(TimeStamp time)
        {
            _validFrom = time;
        }

        //--------------------------------------------------------------------
        //sets the frame flags right AND inserts them into the buffer

        public void EnableFrame(bool delayRelease = false)
        {
            Set(FrameFlagsEnum.DelayRelease, delayRelease);

            if (ContainsFlag(FrameFlagsEnum.Enabled))
                return;

            lock (FrameBuffer.SyncRoot)
            {
                FrameBuffer.InsertFrame(this, true);
                Set(FrameFlagsEnum.Enabled, true);

                CheckSize();

                if (ContainsFlag(FrameFlagsEnum.AllocatedData))
                {
                    //check heap after insert
                    Record r = FrameBuffer.GetRecord();
                    if (r == null) throw new InvalidOperationException("TODO Can not access record");

                    r.Allocator.VerifyHeap(_rawAddress, AllocatedSize(), "Frame.EnableFrame");
                }
            }
        }

        public IntPtr FrameAddress()
        {
            return _rawAddress;
        }

        internal bool CheckSize()
        {
            return true;
        }

        /// <summary>
        /// Any one of the three flags selects the full form with the validity window.
        /// </summary>
        public override string ToString()
        {
            if (ContainsFlag(FrameFlagsEnum.Occupied | FrameFlagsEnum.Enabled | FrameFlagsEnum.AllocatedData))
            {
                return string.Format("(T:{0}, valid:{1}->{2})", _time, _validFrom, _validTo);
            }
            else
                return string.Format("(T:{0})not used", _time);
        }

        void I3DVolume.SetVolumnTime(TimeStamp time)
        {
            SetTime(time);
        }

        /// <summary>
        /// Returns -1 unless the grid is three-dimensional; setting it on a 2D grid has no effect.
        /// </summary>
        int I3DVolume.Planes
        {
            get
            {
                if (GridSize.Dim == 3)
                {
                    return GridSize.Z;
                }
                return -1;
            }
            set
            {
                if (GridSize.Dim == 3)
                {
                    if (GridSize.Z != value)
                    {
                        GridSize = new IVector3D(GridSize.X, GridSize.Y, value);
                    }
                }
            }
        }

        void IPerformanceFacility.SetCheckPoint()
        {
            _creationTime = CpuClock.Current;
        }

        double IPerformanceFacility.LastCheckPoint
        {
            get { return _creationTime; }
        }
        internal Frame CreateShallowCopy(FrameBuffer buf)
        {
            return new ShallowFrame(this, buf);
        }

        public void Dump(string folderPath)
        {
            Dump(folderPath, AllocatedSize());
        }

        /// <summary>
        /// Writes frameSize raw bytes only when the EnableMiddleProcessSimu native setting parses
        /// as true; Boolean.Parse throws if the value is not a boolean string. For example, time
        /// 1.5, DataId 3 and a 128x512 grid give the file name "1.50000_3_128X512.dat". Errors
        /// while writing are caught and not reported.
        /// </summary>
        public unsafe void Dump(string folderPath, int frameSize)
        {
            if(!Boolean.Parse(ResourceManager.GetNativeValue("MiddleProcessing-Simu", "EnableMiddleProcessSimu")))
                return;
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            var fileName = System.IO.Path.Combine(folderPath,FrameTime.Time.ToString("F5") + "_" +  DataId + "_" + GridSize.X + "X" + GridSize.Y + ".dat");
            try
            {
                using (var fs = new FileStream(fileName, FileMode.Create))
                {
                    using (var ums = new UnmanagedMemoryStream((byte*)FrameAddress().ToPointer(), frameSize))
                    {
                        ums.CopyTo(fs);
                    }
                }
            }
#pragma warning disable CS0168 // The variable 'ex' is declared but never used
            catch (Exception ex)
#pragma warning restore CS0168 // The variable 'ex' is declared but never used
            {
            }
        }
        /// <summary>
        /// Same output as Dump, but the native setting is not checked.
        /// </summary>
        public unsafe void Dump1(string folderPath, int frameSize)
        {
           
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            var fileName = System.IO.Path.Combine(folderPath, FrameTime.Time.ToString("F5") + "_" + DataId +"_"+ GridSize.X+"X" + GridSize.Y + ".dat");
            try
            {
                using (var fs = new FileStream(fileName, FileMode.Create))
                {
                    using (var ums = new UnmanagedMemoryStream((byte*)FrameAddress().ToPointer(), frameSize))
                    {
                        ums.CopyTo(fs);
                    }
                }
            }
#pragma warning disable CS0168 // The variable 'ex' is declared but never used
            catch (Exception ex)
#pragma warning restore CS0168 // The variable 'ex' is declared but never used
            {
            }
        }

        public IntPtr FramePtr()
        {
            return FrameAddress();
        }


        /// <summary>
        /// Changes the time stamp and keeps the buffer ordered by removing and reinserting the
        /// frame. The call does nothing when newTime equals the current time, or when a validTo is
        /// set and newTime is at or after it. It throws when no buffer is attached, and the time
        /// stays unchanged if RemoveFrame returns false.
        /// </summary>
        public void SetFrameTime(TimeStamp newTime)
        {
            var buffer = FrameBuffer;
            if (buffer == null)
            {
                throw new CallApiException("SetFrameTime({0}). buffer not exists", newTime);
            }

            if (newTime != GetTime())
            {
                if (!GetValidTo().IsError() && newTime >= GetValidTo())
                {
                    return;
                }

                if (buffer.RemoveFrame(this))
                {
                    SetTime(newTime);
                    buffer.InsertFrame(this, false);
                }
            }
            return;
        }

        //--------------------------------------------------------------------


        public static Frame CreateFrame(IntPtr intPtr, IVector3D gridSize, int vectorIncrIn, int sampleSize, TimeStamp frameTime, FrameBuffer buf = null)
        {
            var frame = new Frame(false);
            frame.VectorIncrement = vectorIncrIn;
            frame.Initialize(intPtr, 0, frameTime, buf, gridSize, sampleSize, SampleTypeEnum.SampleType_Undefined);
            return frame;
        }
        /// <summary>
        /// Used in the error messages of CopyFrameData.
        /// </summary>
        string Layout
        {
            get
            {
                return string.Format("Grid size:{0}, vector increment:{1}, sample size:{2}",
                    GridSize, 
                    VectorIncrement,
                    SampleSize);
            }
        }
        /// <summary>
        /// With a different sample size or grid, owned memory is freed and the frame is rebuilt as
        /// a deep copy of srcFrame, including its time and flags. Occupied is cleared first so
        /// Initialize does not log the frame as already used. With a matching layout, only the data
        /// is copied; either path needs FrameBuffer to be set.
        /// </summary>
        public bool CopyFrame(Frame srcFrame)
        {
            if(srcFrame == null)
            {
                return false;
            }

            if(SampleSize != srcFrame.SampleSize ||
                GridSize != srcFrame.GridSize)
            {
                Record r = FrameBuffer.GetRecord();
                if (r == null) throw new InvalidOperationException("TODO Can not access record");

                if (ContainsFlag(FrameFlagsEnum.AllocatedData))
                {
                    r.Allocator.VerifyHeap(_rawAddress, AllocatedSize(), "Frame.CopyFrame");
                    r.Allocator.Free(_rawAddress, AllocatedSize());
                }
                Set(FrameFlagsEnum.Occupied, false);
                Initialize(srcFrame, FrameBuffer);
                return true;
            }

            return CopyFrameData(srcFrame);
        }

        /// <summary>
        /// Copies samples only when both increments are non-zero, the sample sizes match and are
        /// positive, the grids match, and both addresses are set. 3D frames are copied as one block
        /// of the smaller allocated size; other frames are copied beam by beam through CopyData.
        /// </summary>
        public bool CopyFrameData(Frame srcFrame)
        {
            if (srcFrame == null)
            {
                return false;
            }
            var srcVecInc = srcFrame.VectorIncrement;
            var dstVecInc = this.VectorIncrement;
            
            if(srcVecInc == 0 || dstVecInc == 0)
            {
                Logger.WriteLineError("Copy frame src:{0}, dest:{1} failed.",
                    srcFrame.Layout,
                    this.Layout);
                return false;
            }

            int srcSampleSize = srcFrame.SampleSize;
            int dstSampleSize = this.SampleSize;
            if(srcSampleSize <= 0 ||
                srcSampleSize != dstSampleSize)
            {
                Logger.WriteLineError("Copy frame src:{0}, dest:{1} failed.",
                    srcFrame.Layout,
                    this.Layout);
                return false;
            }

            IVector3D srcGridSize = srcFrame.GridSize;
            IVector3D dstGridSize = this.GridSize;
            if (srcGridSize != dstGridSize)
            {
                Logger.WriteLineError("Copy frame src:{0}, dest:{1} failed.",
                    srcFrame.Layout,
                    this.Layout);
                return false;
            }

            IntPtr src = srcFrame.FrameAddress();
            IntPtr dst = this.FrameAddress();

            if (src == IntPtr.Zero || dst == IntPtr.Zero)
            {
                return false;
            }

            if (srcFrame.GridSize.Dim == 3)
            {
                NativeMemory.Copy(dst, src, Math.Min(AllocatedSize(), srcFrame.AllocatedSize()));
            }
            else
            {
                CopyData(dst, dstVecInc, src, srcVecInc, dstGridSize.Beams);
            }

            return true;
        }

        /// <summary>
        /// Copies SAngle, DataId, volume location, Time1 and Focus from source; Time2 and Time3 are
        /// left as they are.
        /// </summary>
        public void CopyProfile(Frame source)
        {
            if(source == null)
                throw new ArgumentNullException("source");

            SetSAngle(source.SAngle, source.DataId);
            SetVolumeLocation(source.GetVolumeLocation());

            this.Time1 = source.Time1;
            this.Focus = source.Focus;
        }

        public void ForceSetProfile(int dataId, int volumeLoc)
        {
            DataId = dataId;
            SetVolumeLocation( volumeLoc);
        }

        //copy memory [pSrc,+n] to [pDst,+n]
        public static void CopyData(IntPtr dstData, int dstVectorIncrement,
                                    IntPtr srcData, int srcVectorIncrement,
                                    int beams)
        {
            beams = Math.Max(1, beams);

            if (srcVectorIncrement == dstVectorIncrement)
            {
                int bytes = srcVectorIncrement * beams;
                NativeMemory.Copy(dstData, srcData, bytes);
            }
            else
            {
                int bytes = Math.Min(srcVectorIncrement, dstVectorIncrement);

                IntPtr dstIterator = dstData, srcIterator = srcData;
                for (var beam = 0; beam < beams; beam++)
                {
                    NativeMemory.Copy(dstIterator, srcIterator, bytes);
                    srcIterator += srcVectorIncrement;
                    dstIterator += dstVectorIncrement;
                }
            }
        }
		
		[Obsolete("OTVF workaround")]
        public void SetGridSize(IVector3D gridsize)
        {
            // Replaces the grid size only; VectorIncrement and the memory stay as they are.
            this.GridSize = gridsize;
        }

      

        /// <summary>
        /// Shares the source frame's memory without owning it, so disposing it frees nothing. It is
        /// counted in _numObjectFrame like frames from Create.
        /// </summary>
        private class ShallowFrame : Frame
        {

            private readonly Frame _src;
            #region override members

                /// <summary>
                /// Reads and writes go to the source frame, so a level set through either frame is
                /// seen by both.
                /// </summary>
                public override byte ProcessLevel
                {
                    get
                    {
                        return _src.ProcessLevel;
                    }
                    set
                    {
                        _src.ProcessLevel = value;
                    }
                }

#endregion override members



            #region .ctor

                internal ShallowFrame(Frame src, FrameBuffer buf)
                    : base(true)
                {
                    if(src == null)
                    {
                        throw new ArgumentNullException("src");
                    }
                    _src = src;
                    Initialize(src, buf, true);
                }


            #endregion .ctor
        }
    }
}
