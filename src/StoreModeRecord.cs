/*
 * Holds one mode's stored data: the inherited frames, parameters and traces, plus processing
 * caches and additional input collections. SampleType is read and written through the
 * RawInput_SampleType parameter, not a field. ParallelCopy packs a list of frames into one native
 * buffer and records each frame's start offset, which GetFrameAddr looks up later. Clear cascades
 * to the child collections before it clears its own contents.
 */
using Alsaren.DataManager.Infrastructure;
using System.Linq;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Utilities;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;
using System;
using Alsaren.DataManager.FileIO;

namespace Alsaren.DataManager
{
    internal class StoreModeRecord : StoreObjectBase, IStoreModeRecord
    {
        private readonly IndexableList<IStoreProcessingCache> _processingCaches;
        private readonly IndexableList<IStoreParamCollection> _additionalInputs;

        public SampleTypeEnum SampleType
        {
            get
            {
                var parameter = this.Params.FirstOrDefault(x => x.Name == RecordParams.RawInput_SampleType);

                if (parameter != null)
                {
                    // The value is converted to int before the enum cast, so any
                    // integer-convertible parameter works; a missing parameter gives None.
                    return (SampleTypeEnum)Convert.ToInt32(parameter.Param);
                }

                return SampleTypeEnum.None;
            }
            set
            {
                // Setting has no effect when the parameter is absent, and a found parameter must
                // be a StoreParameter for the cast to succeed.
                var parameter = (StoreParameter)this.Params.FirstOrDefault(x => x.Name == RecordParams.RawInput_SampleType);
                parameter?.Update((int)value);//convert sample type to int
            }
        }

        public Indexable<IStoreParamCollection> AdditionalInputs => this._additionalInputs;

        public Indexable<IStoreProcessingCache> ProcessingCaches => this._processingCaches;

        /// <summary>
        /// Start offsets of the packed frames, one long per frame, reused across ParallelCopy
        /// calls.
        /// </summary>
        private readonly NativeArray _offsets = new NativeArray(0);
        /// <summary>
        /// One native buffer that holds all packed frames back to back.
        /// </summary>
        private readonly NativeArray _frameCache = new NativeArray(0);

        public StoreModeRecord(string name = "???")
            : base(name)
        {
            this._processingCaches = new IndexableList<IStoreProcessingCache>();
            this._additionalInputs = new IndexableList<IStoreParamCollection>();
        }

        public unsafe void ParallelCopy(System.Collections.Generic.IList<Frame> frames)
        {
            int frameCount = frames.Count;
            if (frameCount == 0) return;

            this._offsets.Resize(frameCount * sizeof(long));
            long* offsets = (long*)this._offsets.Start.ToPointer();

            offsets[0] = 0;
            // Each offset is the sum of the allocated sizes of all earlier frames. Example: sizes
            // 100, 200 and 50 give offsets 0, 100 and 300, and the buffer is sized 300 + 50 = 350
            // bytes.
            for (int i = 1; i < frameCount; i++) offsets[i] = offsets[i - 1] + frames[i - 1].AllocatedSize();
            this._frameCache.Resize(offsets[frameCount - 1] + frames[frames.Count - 1].AllocatedSize());

            // Every frame lands in its own non-overlapping region, so the copies run in parallel
            // without locking.
            System.Threading.Tasks.Parallel.For(0, frameCount, (idx) =>
            {
                long start = this._frameCache.Start.ToInt64() + offsets[idx];

                Frame frame = frames[idx];
                NativeMemory.Copy(new IntPtr(start), frame.FrameAddress(), frame.AllocatedSize());
            });
        }

        /// <summary>
        /// Valid only after ParallelCopy and only for idx below that call's frame count; no bounds
        /// check is made.
        /// </summary>
        public unsafe IntPtr GetFrameAddr(int idx)
        {
            long* offsets = (long*)this._offsets.Start.ToPointer();
            return new IntPtr(this._frameCache.Start.ToInt64() + offsets[idx]);
        }


        public void Add(IStoreProcessingCache processingCache)
        {
            this._processingCaches.Add(processingCache);
        }

        public void Add(IStoreParamCollection additionalInput)
        {
            this._additionalInputs.Add(additionalInput);
        }

        /// <summary>
        /// Removes the list entry only; the frame's memory is not freed here.
        /// </summary>
        public void RemoveFrame(int index)
        {
            ((IndexableList<IStoreFrame>)this.Frames).RemoveAt(index);
        }

        public override void Clear(bool freeFrame = false)
        {
            foreach (IStoreProcessingCache processingCache in this._processingCaches)
            {
                processingCache.Clear(freeFrame);
            }

            foreach (IStoreParamCollection additionalInput in this._additionalInputs)
            {
                additionalInput.Clear(freeFrame);
            }

            base.Clear(freeFrame);
            
            // The packed buffers are released only when frames are being freed.
            if (freeFrame)
            {
                _frameCache.Dispose();
                _offsets.Dispose();
            }
        }
    }
}
