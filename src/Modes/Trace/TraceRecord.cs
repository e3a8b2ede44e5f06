/*
 * Represents one trace channel of a mode record, reading 16-bit samples from the record's raw
 * input buffer and finding trigger points in them. A sample is read at the channel offset within
 * each buffer vector, optionally masked, then clamped to configured bounds. Trigger detection
 * tests a vector against named bit masks; slot 0 holds the first named trigger. Trigger times are
 * kept in _trigPointCache, guarded by its SyncRoot. That cache is filled by a full buffer scan,
 * per frame through CacheTrigPoint, or rebuilt from the mode record's EcgTriggerTime series, and
 * trimmed by RemoveTrigPointsAfter. Parameter queries are answered here first, then by the mode
 * record, then by the base class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Buffer = Alsaren.DataManager.ImageBuffer.Buffer;

namespace Alsaren.DataManager.Modes.Trace
{
    public partial class TraceRecord : DataModelBase
    {
        /// <summary>
        /// Declares FrameTrig as a double parameter, which CalculateTrigPointCache sets when the
        /// "Frame" mask matches.
        /// </summary>
        internal static ParameterMeta[] BuiltIns = new[]
        {
            ParameterMeta.Create<double> (RecordParams.FrameTrig, true, false)
        };

        /// <summary>
        /// Static, so the count is shared by every trace record.
        /// </summary>
        private static int getTriggerPointsFailures;
        private const int MaxChannelsInTrace = 9;

        private string _type = string.Empty;
        /// <summary>
        /// Static offset added to every trigger time put in the cache or reported through
        /// FrameTrig.
        /// </summary>
        private static TimeStamp s_delay = TimeStamp.Zero;
        /// <summary>
        /// Bit mask applied to samples when masking is enabled; -1 keeps all 16 bits.
        /// </summary>
        private short _traceMask;
        /// <summary>
        /// One mask per trigger name, indexed in parallel with _trigNames; 16 slots limit the
        /// number of names.
        /// </summary>
        private readonly short[] _trigMask = new short[16];
        private List<string>  _trigNames = new List<string>();
        /// <summary>
        /// Channel offsets into each vector; index 0 is the channel read for samples and default
        /// trigger checks.
        /// </summary>
        private List<int> _traceChannel = new List<int>(MaxChannelsInTrace);
        /// <summary>
        /// Ordered trigger times; every access takes a lock on its SyncRoot.
        /// </summary>
        private UpdateCache _trigPointCache;
        private bool _enableMask;
        private int _rawValueOffset;
        private ModeRecord _modeRecord;
        /// <summary>
        /// Clamp bounds for every sample read, loaded from resources in the constructor.
        /// </summary>
        private short _ecgAbsMax = 0;
        private short _ecgAbsMin = 0;
        /// <summary>
        /// Static counter that limits the unimplemented-callback log in CacheTrigPoint to the first
        /// five hits.
        /// </summary>
        private static int _trigPointErrorCounter;
        private static ushort signBitMask = 0x8000;

        public TraceRecord(ModeRecord modeRecord) : base(BuiltIns)
        {
            if (modeRecord == null)
                throw new ArgumentNullException("modeRecord");

            _trigPointCache = new UpdateCache(this);

            _modeRecord = modeRecord;

            for (int i = 0; i < _trigMask.Length; i++)
            {
                _trigMask[i] = 0;
            }

            // -1 keeps every bit until SetNoOfBits narrows the mask.
            _traceMask = -1;

            // Resource defaults are 5000 and -1000; the values are narrowed to short.
            _ecgAbsMax = (short)ResourceManager.GetValue<int>("ECG", "EcgMaxValueAbs", 5000);
            _ecgAbsMin = (short)ResourceManager.GetValue<int>("ECG", "EcgMinValueAbs", -1000);
            _enableMask = ResourceManager.GetValue<bool>("ECG", "EnableBitMask", false);
        }

        internal string Type()
        {
            return (_type);
        }

        internal short GetTraceMask()
        {
            return _traceMask;
        }

        internal void SetTraceMask(short mask)
        {
            _traceMask = mask;
        }


        internal short GetTrigMask(int maskNo)
        {
            // Slots not yet named through SetTrigBit read as 0, even though the array has 16
            // entries.
            return (maskNo < _trigNames.Count ? _trigMask[maskNo] : (short)0);
        }

        private void SetTrigMask(short mask, int maskNo = 0)
        {
            // Only slots 0..15 exist; anything else throws instead of being ignored.
            if (maskNo >= 0 && maskNo < _trigMask.Length)
                _trigMask[maskNo] = mask;
            else
            {
                throw new ArgumentException(string.Format("Invalid Mask number:{0}", maskNo));
            }
        }

        internal int GetChannel(int componentNo = 0)
        {
            // List indexing throws ArgumentOutOfRangeException when the component has not been
            // added.
            return _traceChannel[componentNo];
        }

        private short CalculateTrig(IntPtr array, int maskNo = 0)
        {
            // Uses the first trace channel; a nonzero result is taken as a trigger hit by every
            // caller.
            return CalculateTrig(_traceChannel[0], array, maskNo);
        }

        /// <summary>
        /// Adds trigger times within the interval to result, newest first; onlyOne stops after the
        /// first candidate. Returns false only when there is no buffer or vectors cannot be read.
        /// </summary>
        internal bool GetTrigPoints(List<TimeStamp> result, TimeInterval interval, bool onlyOne)
        {
            Buffer buffer = null;

            ModeRecord modeRecord = GetModeRecord();
            if (modeRecord != null)
            {
                var cache = modeRecord.RawInput;
                if (cache != null)
                {
                    buffer = cache.Buffer;
                }
            }

            if (buffer == null)
            {
                return false;
            }

            // An empty cache triggers a full buffer scan first; if that finds nothing, every later
            // call scans again.
            if (_trigPointCache.Count == 0)
            {
                CalculateTrigPointCache(buffer);
            }


            // No data is reported as success with nothing added.
            if (!buffer.HasData())
                return true;

            var cacheInterval = TimeInterval.EmptyTimeInterval;
            lock (_trigPointCache.SyncRoot)
            {
                if (_trigPointCache.Count > 0)
                {
                    int first = _trigPointCache.Find(interval.Start);
                    int last = _trigPointCache.Find(interval.End);

                    if (first <= last)
                    {
                        // Walks backwards from the last match so newest triggers come first; with
                        // onlyOne only the entry at index last is examined, even when it lies
                        // outside the interval.
                        for (int i = last; i >= first; i--)
                        {
                            if (interval.Contains(_trigPointCache[i].First))
                                result.Add(_trigPointCache[i].First);

                            if (onlyOne)
                            {
                                break;
                            }
                        }
                    }
                    return true;
                }

                cacheInterval = interval;
                // Without cached points the buffer is scanned directly; with onlyOne the search is
                // cut to the final 3.0 of the interval.
                if (onlyOne && interval.Length() > 3.0)
                    cacheInterval.Set(interval.End - 3.0, interval.End);
            }

            if (buffer is LineBuffer)
            {
                var vectorContainer = new VectorContainer();
                if (!buffer.GetVectors(cacheInterval, vectorContainer, IntervalHandlingEnum.InsideInterval,
                    GeomChangeEnum.IgnoreGeomChanges))
                {
                    if (getTriggerPointsFailures++ < 10 || getTriggerPointsFailures%100 == 0)
                    {
                    }
                    return false;
                }

                IntPtr pData = IntPtr.Zero;
                // Scans newest to oldest so onlyOne returns the latest trigger.
                for (int i = vectorContainer.Count-1; i >= 0; i--)
                {
                    pData = vectorContainer[i].address;
                    if (CalculateTrig(pData) != 0)
                    {
                        result.Add(vectorContainer[i].time);
                        if (onlyOne)
                            break;
                    }
                }
            }
            else
            {
                var frameBuffer = (FrameBuffer)buffer;

                lock (frameBuffer.SyncRoot)
                {
                    // Index of the newest frame; the loop walks towards older frames until it
                    // reaches firstTime.
                    long end = frameBuffer.End() - 1;
                    var firstTime = frameBuffer.GetFirstTime();

                    var lastFrame = frameBuffer.Frames.At(TimeStamp.LastTime);
                    int vectorIncrement = lastFrame.VectorIncrement;
                    FrameContainer frames = frameBuffer.Frames;

                    if (onlyOne && !firstTime.IsError())
                        firstTime = frameBuffer.GetLastTime(true) - 3.0;

                    int allCounter = 0;

                    while (end >= 0 && frames[(int) end].GetTime() > firstTime)
                    {
                        for (int i = 0; i < 1; i++)
                        {
                            allCounter++;
                            // Only the vector at the start of each frame is tested, since i is
                            // always 0.
                            IntPtr pData = frames[(int) end].FrameAddress() + vectorIncrement*i;
                            if (CalculateTrig(pData) != 0)
                            {
                                result.Add(frames[(int) end].GetTime());
                                if (onlyOne)
                                {
                                    return true;
                                }
                            }
                        }
                        end--;
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Rebuilds the trigger cache by scanning the whole buffer. Vectors matching mask slot 0
        /// are cached with s_delay added. For ECG traces a second pass sets FrameTrig for vectors
        /// matching the "Frame" mask.
        /// </summary>
        internal void CalculateTrigPointCache(Buffer buffer)
        {
            lock (_trigPointCache.SyncRoot)
            {
                _trigPointCache.Clear();
                // Count is 0 after Clear, so capacity becomes the union length plus 3; e.g. a
                // union 60 long gives 63.
                _trigPointCache.Capacity = Math.Max(_trigPointCache.Count, (int)(GetTimeInterval(TimeIntervalType.Union).Length() + 3.0));
                VectorContainer v = new VectorContainer();
                // Search as much data as the buffer has
                TimeInterval searchInterval = TimeInterval.WholeTimeAxis;
                // When vectors cannot be read the cache stays empty.
                if (buffer == null  || !buffer.GetVectors(searchInterval, v, IntervalHandlingEnum.InsideInterval, GeomChangeEnum.IgnoreGeomChanges))
                {
                    return;
                }
                IntPtr pData = new IntPtr(0);
                bool looksLikeFrames = false;
                // -1 disables the frame check for non-ECG traces or when no "Frame" mask is named.
                int maskNo = _type == "ECG" ? GetTrigMaskNo("Frame") : -1;
                for (int i = 0; i < v.Count; i++)
                {
                    pData = v[i].address;
                    if (CalculateTrig(pData) != 0)
                        _trigPointCache.Add(new UpdateEntry(v[i].time + s_delay, UpdateIdEnum.EcgNotchBits));
                    if (maskNo >= 0 && CalculateTrig(pData, maskNo) != 0)
                        looksLikeFrames = true;
                }
                //	Trigger callback also
                if (looksLikeFrames)
                {
                    for (int i = 0; i < v.Count; i++)
                    {
                        pData = v[i].address;
                        if (CalculateTrig(pData, maskNo) != 0)
                        {
                            OnSetParameter(RecordParams.FrameTrig, v[i].time + s_delay, v[i].time + s_delay);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first call fixes both the channel and the trace type. Repeating a known channel
        /// succeeds without change. Further channels are accepted only for ProbeTransform types;
        /// anything else is logged and refused.
        /// </summary>
        internal bool AddTraceComponent(int channel, string name)
        {
            if (_traceChannel.Count == 0)
            {
                _traceChannel.Add(channel);
                _type = name;
                return true;
            }
            for (int i = 0; i < _traceChannel.Count; i++)
            {
                if (_traceChannel[i] == channel)
                    return true;
            }
            // postponed assignment of ProbeTransforms
            if (_type == "ProbeTransform" && name.Contains("ProbeTransform"))
            {
                _traceChannel.Add(channel);
                return true;
            }

            Logger.WriteLineError("Failed in adding {0} at channel {1} to {2}", name, channel, _type);
            return false;
        }

        /// <summary>
        /// Builds a mask keeping the top noOfBits bits: 12 gives (0xFFFF&gt;&gt;4)&lt;&lt;4 =
        /// 0xFFF0, 16 gives 0xFFFF (-1 as short), 0 gives 0. Values outside 0..16 are ignored.
        /// </summary>
        internal void SetNoOfBits(int noOfBits)
        {
            if (noOfBits > 16 || noOfBits < 0)
            {
                return;
            }
            int mask = (65535 >> (16 - noOfBits)) << (16 - noOfBits);
            SetTraceMask((short)mask);
        }

		/// <summary>
		/// Reads one clamped sample at the given time and boxes it as int. Returns false when there
		/// is no buffer or no vector at that time.
		/// </summary>
		private bool GetSample(TimeStamp time, ref object returnValue)
		{
			ModeRecord modeRecord = GetModeRecord();
			var cache = modeRecord != null ? modeRecord.RawInput : null;
			Buffer buf = cache != null ? cache.Buffer : null;
			if (buf == null)
				return (false);

            IntPtr pieceAddr = buf.GetVector(time);
			if (pieceAddr == IntPtr.Zero)
				return (false);
            // Uses the first channel only; returnValue is left untouched on failure.
            returnValue = (int)CalculateValue(_traceChannel[0], pieceAddr);
			
			return (true);
		}

		/// <summary>
		/// Fills samples, and times if not null, with one entry per buffer vector in the interval,
		/// resizing both arrays to the vector count. It throws when the mode or buffer is missing.
		/// It returns false when there is no data, the trace has other than one channel, vectors
		/// cannot be read, or any vector has no address. Entries without an address keep whatever
		/// the array already held.
		/// </summary>
		public bool GetSamples(TimeInterval interval, ref TraceDataInfo[] samples, ref double[] times, IntervalHandlingEnum intervalHandling)
		{
			ModeRecord modeRecord = GetModeRecord();
			if (modeRecord == null)
			{
                //Error_ECG_2           
                Logger.WriteLineError(@"ECG Record debug break 1");
                if (ResourceManager.GetValue("DebugBreaks", "DMCriticalError", false))
                {                    
                    System.Diagnostics.Debugger.Break();
                }
				throw new CallApiException("GetSamples({0}). mode not exists", interval);
			}

            var cache = modeRecord.RawInput;
			if (cache == null || cache.Buffer == null)
			{
				throw new CallApiException("GetSamples({0}). buffer not exists", interval);
			}

            if (!cache.Buffer.HasData())
                return false;

            Buffer buf = cache.Buffer;
			if(_traceChannel.Count != 1)
				return false;

			VectorContainer v = new VectorContainer();
			if (!buf.GetVectors(interval, v, intervalHandling, GeomChangeEnum.IgnoreGeomChanges))
				return (false);

			if(v.Count != samples.Length)
			{
				Array.Resize<TraceDataInfo>(ref samples, v.Count);
			}

			if (times != null && v.Count>times.Length)
			{
				Array.Resize(ref times, v.Count);
			}
			else if(times != null)
			{
				Array.Resize(ref times, v.Count);
			}

			bool dataInBuffer = true;
			for (int i = 0; i < v.Count; i++)
			{
                var pieceAddr = v[i].address;

				if (times != null)
				{
					times[i] = v[i].time.Time;
				}

				if (pieceAddr == IntPtr.Zero)
				{
					dataInBuffer = false;
				}
				else
				{
					samples[i] = CalculateDataInfo(_traceChannel[0], pieceAddr);
				}
			}

			double last = 0;
			// Only logs non-increasing times; the arrays are returned unchanged.
			for (int i = 0; times != null && i < times.Length; i++)
			{
				if (i == 0)
				{
					last = times[i];
				}
				else
				{
					if (last >= times[i])
					{
						Logger.WriteLineError("ECG Time wrong {0} {1}", times[i], last);
					}
					last = times[i];
				}
			}

			return (dataInBuffer);
		}

		/// <summary>
		/// Same vector fetch as GetSamples, but fills times only. A null times array makes the
		/// result false even when data exists.
		/// </summary>
		public bool GetTimes(TimeInterval interval, ref double[] times, IntervalHandlingEnum intervalHandling)
		{
			ModeRecord modeRecord = GetModeRecord();
            var cache = modeRecord?.RawInput;
			if (modeRecord == null || cache?.Buffer == null)
			{
				throw new CallApiException("GetSamples({0}). buffer not exists", interval);
			}

            if (!cache.Buffer.HasData())
                return false;

            Buffer buf = cache.Buffer;
            if (_traceChannel.Count != 1)
				return false;

			VectorContainer v = new VectorContainer();
			if (!buf.GetVectors(interval, v, intervalHandling, GeomChangeEnum.IgnoreGeomChanges))
				return (false);

			bool dataInBuffer = true;
			if(times != null)
			{
				Array.Resize(ref times, v.Count);

				for (int i = 0; i < v.Count; i++)
				{
                    var pieceAddr = v[i].address;
					times[i] = v[i].time.Time;

					if (pieceAddr == IntPtr.Zero)
					{
						dataInBuffer = false;
					}
				}

				// Starting from index 1 with times[0] as reference logs each time that does not
				// increase.
				double last = times.Length > 0 ? times[0] : 0;
				for (int i = 1; i < times.Length; i++)
				{
					if (last >= times[i])
					{
						Logger.WriteLineError("ECG Time wrong {0} {1}", times[i], last);
					}
					last = times[i];
				}
			}
			else
			{
				dataInBuffer = false;
			}

			return (dataInBuffer);
		}

        public override Record GetRecord()
		{
			return (_modeRecord != null ? _modeRecord.Record : null);
		}

		public ModeRecord GetModeRecord()
		{
			return (_modeRecord);
		}

        protected internal override void GetTime(ref TimeStamp first, ref TimeStamp last, ref TimeStamp current, GetTimeFlag flag, TimeIntervalType type)
		{
            // The requested type is ignored; times always come from the render record's union
            // interval.
            _modeRecord.RenderRecord.GetTime(ref first, ref last, ref current, flag, TimeIntervalType.Union);
        }

		/// <summary>
		/// Creates a trace record for another mode record, copying parameters within dt. _trigNames
		/// and _traceChannel are shared by reference, so later SetTrigBit or AddTraceComponent
		/// calls on either record affect both. Trigger masks are copied by value, and the trigger
		/// cache starts empty.
		/// </summary>
		internal TraceRecord CopyInterval(TimeInterval dt, ModeRecord m, bool shallow)
		{
			TraceRecord newEcg = new TraceRecord(m);

			newEcg.CopyParameters(this, dt);

			newEcg._type = _type;
			newEcg._traceMask = _traceMask;

			newEcg._trigNames = _trigNames;
			for (int i = 0; i < _trigNames.Count; i++)
				newEcg._trigMask[i] = _trigMask[i];

			newEcg._traceChannel = _traceChannel;

			return newEcg;
		}

        internal override bool OnGetParameter(RecordParams name, object input, out object value, TimeStamp time)
        {
            ModeRecord modeRecord = GetModeRecord();

            value = null;

            TimeInterval dt = modeRecord != null ? modeRecord.GetTimeInterval(TimeIntervalType.Union) : TimeInterval.EmptyTimeInterval;

            // No time range in the mode record means nothing can be answered here.
            if (dt.IsEmpty())
                return false;

            // Error, first and last markers are replaced by the start of the union interval.
            if (time.IsError() || time.IsFirst() || time.IsLast())
                time = dt.Start;
            else
            {
                if (time > dt.End && name == RecordParams.EcgSample)
                    return false;
                if (time > dt.Start)
                    dt.Set(time, dt.End);
            }

            if (VarParam.Is<TimeInterval>(input))
            {
                TimeInterval interval = (TimeInterval)input;
                if (dt.Start < interval.Start)
                    dt.Set(interval.Start, dt.End);
                if (dt.End > interval.End)
                    dt.Set(dt.Start, interval.End);
            }

            // The mode record is asked first; the base class answers only when it declines.
            var res = modeRecord != null && modeRecord.OnGetParameter(name, input, out value, time);
            if (res)
            {
                return true;
            }

            return base.OnGetParameter(name, input, out value, time);
        }

		/// <summary>
		/// Handles trace-specific parameters before falling back to the mode record and base class.
		/// ModeInfoTrace returns the type, EcgSingleValue one sample, and EcgSample an array over
		/// the time window. Trigger count, last trigger time and notch bits come from
		/// GetTrigPoints.
		/// </summary>
		internal override bool OnGetParameter(RecordParams name, out object value, TimeStamp time)
		{
			value = null;
			bool res = true;
			if(name == RecordParams.ModeInfoTrace)
			{
				value = _type;
			}
			else if (name == RecordParams.EcgSingleValue)
			{
				// A failed single-sample read falls through to the generic handling below rather
				// than returning.
				res = GetSample(time, ref value);
			}
			else
			{
				res = false;
			}

			if (res)
			{
				return true;
			}

			ModeRecord modeRecord = GetModeRecord();
			TimeInterval dt = modeRecord != null ? modeRecord.GetTimeInterval(TimeIntervalType.Union) : TimeInterval.EmptyTimeInterval;
			
			if (dt.IsEmpty())
				return false;

			if (time.IsError() || time.IsFirst() || time.IsLast())
				time = dt.Start;
			else
			{
				if (time > dt.End && name == RecordParams.EcgSample)
					return false;
				// The window runs from the requested time to the end of the union interval.
				if (time > dt.Start)
					dt.Set(time, dt.End);
			}

			if (dt.IsEmpty())
				return false;

            if (name == RecordParams.EcgSample)
            {
                // Sizes the buffer from window length and render rate plus 10 spare; e.g. 2.0 at
                // 60 fps gives 130.
                int samplesPerTrace = (int)(dt.Length() * modeRecord.GetParameter<double>(RecordParams.RenderFps, 1.0, time)) + 10;
                if (_traceChannel.Count == 1)
                {
                    // When the ecg and baseline are in the same mode
                    // we only get one trace
                    TraceDataInfo[] samples = VarParam.AsEcgDataInfoArray(ref value, samplesPerTrace);
                    double[] times = new double[0];
                    res = GetSamples(dt, ref samples, ref times, IntervalHandlingEnum.InsideInterval);
                    value = samples;
                }
                else
                {
                    // With more than one channel res is still false from above, so the call
                    // returns false with a null value.
                    object[] valueArray = VarParam.AllocVarArray(ref value, samplesPerTrace);
                }
             
                if (!res)
                    value = null;

                return res;
            }

			if(_type == "ECG")
			{
				if (name == RecordParams.EcgTriggerTime || name == RecordParams.EcgNotchBits)
				{
					IReadableList<TimeElement<double>> trigTimes;
					// The cache is rebuilt only when the mode record returns a non-empty
					// EcgTriggerTime series.
					if (_modeRecord.TryGetParameter<double>(RecordParams.EcgTriggerTime, out trigTimes, TimeInterval.WholeTimeAxis) && trigTimes.Count > 0)
					{
						// Rebuild cache
						lock (_trigPointCache.SyncRoot)
						{
							_trigPointCache.Clear();
							if (_trigPointCache.Count == 0)
							{
								_trigPointCache.Capacity = 200;
							}
							for (int i = 0; i < trigTimes.Count; i++)
							{
								var timeElement = trigTimes[i];
								TimeStamp time1 = new TimeStamp(timeElement.Element);
								// A later element with an earlier trigger time clears the cache,
								// so only entries after the last backward jump remain.
								if (i < trigTimes.Count - 2)
								{
									var trigTimesValue = trigTimes[i + 1];
									TimeStamp time2 = new TimeStamp(trigTimesValue.Element);
									if (time2 < time1)
									{
										_trigPointCache.Clear();
										continue;
									}
								}
								// An entry is kept only if its time stamp is not before the
								// trigger time it carries.
								if (timeElement.Time.Time >= time1.Time)
								{
									_trigPointCache.Add(new UpdateEntry(time1, UpdateIdEnum.EcgNotchBits));
								}
							}
						}
					}
				}

				if (name == RecordParams.EcgTriggerCount || name == RecordParams.EcgLastTriggerTime || name == RecordParams.EcgNotchBits)
				{
					// EcgLastTriggerTime narrows the window to start at the requested time and
					// asks for only the newest trigger.
					bool truncateStart = name == RecordParams.EcgLastTriggerTime;
					res = true;
					if (truncateStart && dt.Start < time)
						dt.Set(time, dt.End);

					List<TimeStamp> trigPoints = new List<TimeStamp>();
					GetTrigPoints(trigPoints, dt, truncateStart);
					
					if (name == RecordParams.EcgTriggerCount)
						value = trigPoints.Count;
					else if (truncateStart)
						value = trigPoints.Count > 0 ? trigPoints[0].Time : 0.0;
					else if (name == RecordParams.EcgNotchBits)
					{
						var valueArray = VarParam.AsArray(ref value, trigPoints.Count);
						for (int i = 0; i < valueArray.Length; i++)
						{
							// GetTrigPoints returns newest first, so the array is filled in
							// reverse to give oldest first.
							valueArray[i] = trigPoints[valueArray.Length - 1 - i].Time;
						}
					}
						
					else
						res = false;
				}
			}

			if (res)
				return true;

			if (modeRecord != null && modeRecord.OnGetParameter(name, out value, time))
				return true;

			return base.OnGetParameter(name, out value, time);
		}

        protected internal override ParameterAccessStatus OnSetParameter(RecordParams name, object value, TimeStamp time)
		{
			if (name == RecordParams.EcgTrigPointBit || name == RecordParams.EcgTrigNotchBit)
			{
                // The value is a bit number, and the trigger name is the parameter's description
                // text.
                SetTrigBit(Convert.ToInt16(value), VName.ToDesc(name));
                return ParameterAccessStatus.Ok;
            }
            else if (name == RecordParams.EcgTriggerTime)
            {
                var triggerTime = (double)value;
                var offsetCorrection = 0.005;
                // Triggers later than CurrentTime are accepted but not forwarded; the status is Ok
                // either way.
                if (CurrentTime>=triggerTime)
                {
                    DoTriggerCallback(UpdateIdEnum.DataChanged, this , null);
                    // Forwarded with its time stamp moved 0.005 after the trigger time.
                    _modeRecord.OnSetParameter(name, value, new TimeStamp(triggerTime + offsetCorrection));
                }

                return ParameterAccessStatus.Ok;
            }
            return base.OnSetParameter(name, value, time);
		}

		/// <summary>
		/// Stores a single-bit mask (1 &lt;&lt; trigBit) under the given name; bit 3 gives 0x0008,
		/// bit 15 gives 0x8000 (negative as short). A known name is updated in place; a new name
		/// takes the next slot. Names beyond 16 are dropped silently.
		/// </summary>
		internal void SetTrigBit(int trigBit, string name)
		{
			for (int i = 0; i < _trigNames.Count; i++)
			{
				if (_trigNames[i] == name)
				{
					SetTrigMask((short)(1 << trigBit), i);
					return;
				}
			}
			if (_trigNames.Count >= _trigMask.Length)
			{
				return;
			}

			SetTrigMask((short)(1 << trigBit), _trigNames.Count);
			_trigNames.Add(name);
		}

        /// <summary>
        /// Returns the slot index of a trigger name, or -1 when it is not named.
        /// </summary>
        private int GetTrigMaskNo(string name)
        {
            for (int i = 0; i < _trigNames.Count; i++)
            {
                if (_trigNames[i] == name)
                    return i;
            }
            return -1;
        }

		/// <summary>
		/// Unknown names give a mask of 0.
		/// </summary>
		internal short GetTrigMask(string name)
		{
			for (int i = 0; i < _trigNames.Count; i++)
			{
				if (_trigNames[i] == name)
					return GetTrigMask(i);
			}
			return 0;
		}

		/// <summary>
		/// Updates the trigger cache for one new frame. Entries older than firstTime are dropped
		/// first, when firstTime is not negative, so the cache holds a sliding window; a null frame
		/// only trims. The frame's first vector is then tested against every named mask.
		/// </summary>
		internal void CacheTrigPoint(Frame frame, TimeStamp firstTime)
		{
            try
            {
                lock (_trigPointCache.SyncRoot)
                {
                    if (_trigPointCache.Count == 0)
                        _trigPointCache.Capacity = 200;

                    while (firstTime >= 0.0 && _trigPointCache.Count > 0 && _trigPointCache.First.First < firstTime)
                        _trigPointCache.RemoveFirst();

                    if (null == frame)
                        return;

                    FrameBuffer fb = frame.FrameBuffer;
                    int delta = frame.VectorIncrement;

                    for (int j = 0; j < _trigNames.Count; j++)
                    {
                        TimeStamp time = frame.GetTime() + s_delay;
                        for (int i = 0; i < 1; i++)
                        {
                            if (CalculateTrig((frame.FrameAddress() + i * delta), j) != 0)
                            {
                                // Slot 0 is the main trigger: it is cached and a DataChanged
                                // callback is raised.
                                if (j == 0)
                                {
                                    _trigPointCache.Add(new UpdateEntry(time, UpdateIdEnum.EcgNotchBits));
                                    DoTriggerCallback(UpdateIdEnum.DataChanged, this, null);
                                }
                                else
                                {
                                    // Other masks set a parameter named after the trigger plus
                                    // "Trig", e.g. "Frame" becomes "FrameTrig".
                                    string paramName = _trigNames[j] + "Trig";
                                    SetParameter(VName.ToEnum(paramName), time.Time, time);
                                   
                                    if (_trigPointErrorCounter++ < 5)
                                    {
                                        Logger.WriteLineError("Callback for ECG '{0}' is not implemented yet.", paramName);
                                    }
                                }
                            }
                            time += 1.0 / fb.Owner.GetFrameRate(TimeStamp.LastTime);
                        }
                    }
                }
            }catch(Exception err)
            {
                // We don't trust well in the algorithm here, so we are very cautious 
                // and don't allow this to throw 
                Logger.WriteLineError(String.Format("CacheTrigPoint error: {0}", err));
            }
        }

 
		/// <summary>
		/// Removes cached triggers later than time from the end, relying on the cache being in time
		/// order.
		/// </summary>
		internal void RemoveTrigPointsAfter(TimeStamp time)
		{
			lock (_trigPointCache.SyncRoot)
			{
				while (_trigPointCache.Count > 0 && _trigPointCache.Last.First > time)
					_trigPointCache.RemoveAt(_trigPointCache.Count - 1);
			}
		}

        /// <summary>
        /// Reads the short at index channel within the vector, optionally masks it, and clamps it.
        /// Masking applies _traceMask and then clears the low 4 bits: 0x1237 becomes 0x1230 (4656),
        /// and -3 becomes -16. Clamping then turns 6000 into 5000 with the default bounds.
        /// </summary>
        private short CalculateValue(int channel, IntPtr array)
        {
			unsafe
			{
				var p = (short*)array.ToPointer();
                short val = p[channel];

                if (_enableMask)
                {
                    val = (short)(val & _traceMask);

                    ushort uVal = (ushort)val;
                    uVal = (ushort)(uVal & 0xFFF0);
                    val = (short)uVal;
                }

                val = Math.Max(_ecgAbsMin, Math.Min(_ecgAbsMax, val));
				return (val);
			}
        }

		/// <summary>
		/// Reads three consecutive shorts from the vector start. Only the first is masked, and all
		/// three are clamped to the same bounds.
		/// </summary>
		private TraceDataInfo CalculateDataInfo(int channel, IntPtr array)
		{
            //force channel = 0
            channel = 0;
			unsafe
			{
				var p = (short*)array.ToPointer();

                short val = p[channel];
				if (_enableMask)
				{
                    val = (short)(val & _traceMask);

                    ushort uVal = (ushort)val;
                    uVal = (ushort)(uVal & 0xFFF0);
                    val = (short)uVal;
				}
                val = Math.Max(_ecgAbsMin, Math.Min(_ecgAbsMax, val));

                short val1 = Math.Max(_ecgAbsMin, Math.Min(_ecgAbsMax, p[channel + 1]));
                short val2 = Math.Max(_ecgAbsMin, Math.Min(_ecgAbsMax, p[channel + 2]));
                return new TraceDataInfo(val, val1, val2);
			}
		}
    }
}
