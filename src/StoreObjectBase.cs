/*
 * Common container for named store objects, keeping parameters, frames and traces in separate
 * lists and exposing them read-only. Clear empties all three lists and can first return frame
 * memory to the shared VRD memory. It also disposes any frame that implements IDisposable.
 * Subclasses override Clear to cascade into their own children.
 */
using System.Linq;
using System;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.FileIO;

namespace Alsaren.DataManager
{
    internal class StoreObjectBase : IStoreObject
    {
        internal static readonly ISharedMemory SharedMemory = SharedMemoryFactory.VRD;

        private readonly IndexableList<IStoreFrame> _frames;
        private readonly IndexableList<IStoreParameter> _params;
        private readonly IndexableList<IStoreTrace> _traces;

        public string Name { get; set; }


        public Indexable<IStoreFrame> Frames => this._frames;

        public Indexable<IStoreParameter> Params => this._params;

        public Indexable<IStoreTrace> Traces => this._traces;

        public bool IsPrivate
        {
            get {
                var parameter = this.Params.FirstOrDefault(x => x.Name == RecordParams.IsPrivate); //private is keyword in c#
                
                // A missing IsPrivate parameter means not private; a present one goes through
                // Convert.ToBoolean.
                if (parameter == null) return false;

                return Convert.ToBoolean(parameter.Param);
            }
        }

        public StoreObjectBase(string name)
        {
            this._frames = new IndexableList<IStoreFrame>();
            this._params = new IndexableList<IStoreParameter>();
            this._traces = new IndexableList<IStoreTrace>();

            this.Name = name;
        }

        public void Add(IStoreParameter parameter)
        {
            this._params.Add(parameter);
        }

        public void Add(IStoreFrame frame)
        {
            this._frames.Add(frame);
        }

        public void Add(IStoreTrace trace)
        {

            this._traces.Add(trace);
        }


        public virtual void Clear(bool freeFrame = false)
        {
            this._params.Clear();

            foreach (IStoreFrame frame in this.Frames)
            {
                if (freeFrame)
                {
                    StoreFrame storeFrame = frame as StoreFrame;
                    // Frames that are not StoreFrame are assumed to own allocated memory, a
                    // StoreFrame opts out through Allocated, and a zero address is never freed.
                    bool allocated = storeFrame == null || storeFrame.Allocated;

                    if (allocated && frame.Address != IntPtr.Zero)
                    {
                        SharedMemory.Free(frame.Address, frame.Length);
                    }
                }

                // Disposal happens whether or not memory was freed, so a DisposableStoreFrame
                // releases its source on every Clear.
                IDisposable disposable = frame as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }

            this._frames.Clear();

            this._traces.Clear();
        }

        public override string ToString()
        {
            return string.Format("Name:{0} - Type:{1} - ParamCount:{2} - FrameCount:{3} - TraceCount:{4}", this.Name, this.GetType(), this.Params.Count, this.Frames.Count, this.Traces.Count);
        }
    }
}
