/*
 * Describes one stored frame as a native address, a byte length and a time stamp, with Index at -1
 * until a numbering list assigns it. StoreObjectBase.Clear reads Allocated and Address to decide
 * whether to free the memory. DisposableStoreFrame ties a frame to another disposable that is
 * released with it. StoreLineFrame adds line geometry and can free its own memory in a finalizer.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.Infrastructure;
using Alsaren.DataManager.FileIO;

namespace Alsaren.DataManager
{
    internal class StoreFrame : IStoreFrame, IIndexedObject
    {
        public IntPtr Address { get; private set; }

        public int Index { get; set; }

        public int Length { get; private set; }

        /// <summary>
        /// When false, Clear does not free the memory; only the constructor sets it.
        /// </summary>
        public bool Allocated { get; }

        public TimeStamp Time { get; private set; }

        public int DataId { get; set; }

        public PostProcessingStage Stage { get; set; }

        public StoreFrame(TimeStamp time, IntPtr address, int length, bool allocated = true)
        {
            this.Time = time;
            this.Address = address;
            this.Length = length;
            this.Allocated = allocated;

            this.Index = -1;
        }

        /// <summary>
        /// A zero address makes Clear and the StoreLineFrame finalizer skip freeing this frame's
        /// memory.
        /// </summary>
        public void ResetAddress()
        {
            this.Address = IntPtr.Zero;
        }

        public void Reset(IntPtr address, int length)
        {
            this.Address = address;
            this.Length = length;
        }
    }

    internal class DisposableStoreFrame : StoreFrame, IDisposable
    {
        private IDisposable _source;

        public DisposableStoreFrame(TimeStamp time, IntPtr address, int length, IDisposable source)
            : base(time, address, length, true)
        {
            if (source == null) throw new ArgumentNullException("source");
            this._source = source;
        }
        /// <summary>
        /// Explicit implementation, so it runs only through an IDisposable reference, as in
        /// StoreObjectBase.Clear; nulling the field makes later calls do nothing.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (this._source != null)
            {
                this._source.Dispose();
                this._source = null;
            }
        }
    }

    internal class StoreLineFrame : StoreFrame, IStoreLineFrame
    {
        private readonly bool _isManageMemory; //whether dispose needs to manually manage memory.

        public int LineCount { get; private set; }

        public int LineLength { get; private set; }

        public double[] LineTimeMarks { get; private set; }

        public StoreLineFrame(TimeStamp time, IntPtr address, int length, int lineLength, int lineCount, double[] lineTimeMarks, bool isManageMemory = false)
            : base(time, address, length, true)
        {
            this.LineLength = lineLength;
            this.LineCount = lineCount;
            this.LineTimeMarks = lineTimeMarks;
            this._isManageMemory = isManageMemory;
        }

        /// <summary>
        /// Frees the address through MiscMemory only when the frame was told to manage its memory
        /// and the address is still non-zero.
        /// </summary>
        ~StoreLineFrame()
        {
            if (this._isManageMemory && this.Address != IntPtr.Zero)
            {
                MiscMemory.VCL_AlsarenMemoryDeallocate(this.Address);
                Logger.WriteLineVerbose("TimeMotion frame has been release manually.");
            }
        }

        /// <summary>
        /// LineCount and LineTimeMarks keep their values; only the address, byte length and line
        /// length change.
        /// </summary>
        public void Reset(IntPtr address, int length, int lineLength)
        {
            this.Reset(address, length);
            this.LineLength = lineLength;
        }
    }
}
