/*
 * Bounded first-in first-out hand-off of DataStatus items between threads. Producers call Send,
 * and consumers call Receive, which blocks on a manual-reset event until Put signals new data.
 * Every enqueue and dequeue runs under a lock on the queue's SyncRoot. Get resets the event inside
 * that same lock when it finds nothing, so a Put cannot be lost between the empty check and the
 * reset. Receive can leave a StopFrameProcessing item at the head, and Stop adds a Stop marker
 * even past the size limit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.Acq
{
    internal class DataQueue<T>
    {
        private readonly Queue<DataStatus<T>> _queue;

        /// <summary>
        /// Only Send in Immediate mode enforces the capacity; Put never checks it, so Forever sends
        /// and Stop can add items beyond _size.
        /// </summary>
        private readonly int _size;

        private readonly string _humanInfo;

        private bool _beingDisposed;

        /// <summary>
        /// Starts unsignaled. Put sets it and only Get resets it, on finding the queue empty, so it
        /// can stay set after ClearAll or Dispose empties the queue until the next Get.
        /// </summary>
        private readonly ManualResetEvent _hasData;
        private readonly object _critSec;
        /// <summary>
        /// Holds the data of the latest item offered to Send, written even when that item is
        /// rejected because the queue is full.
        /// </summary>
        private T _last;

        /// <summary>
        /// Static switch, off here, that turns on the trace and error logging in Get and Put.
        /// </summary>
        private static bool DebugGetset = false;

        internal bool Empty()
        {
            return _queue.Count == 0;
        }

        internal bool Full()
        {
            return _size == _queue.Count;
        }

        internal int Count => _queue.Count;

        public DataQueue(int size, string humanInfo)
        {
            Logger.WriteLineInfo("Queue for {0}, size:{1}", humanInfo, size);
            _size = size;
            _humanInfo = humanInfo;
            _hasData = new ManualResetEvent(false);
            _queue = new Queue<DataStatus<T>>();
            // Queue<T> exposes its lock object only through the non-generic ICollection interface,
            // hence the cast.
            _critSec = ((System.Collections.ICollection)_queue).SyncRoot;
        }

        /// <returns>
        /// <c>true</c> if succeded
        /// <c>false</c> if failed
        /// </returns>
        private bool Get(out DataStatus<T> result, bool removeStopFrame)
        {
            Logger.WriteLineInfoIf(DebugGetset, "Queue {0}, Thread:{1}. Enter get", _humanInfo, Thread.CurrentThread.Name);
            result = null;
            bool succeded = false;
            lock (_critSec) {
                if (_queue.Count > 0) {
                    try {
                        // With removeStopFrame false and a StopFrameProcessing item at the head,
                        // the item is returned but left queued, so each such call sees it again; a
                        // null head falls through to Dequeue.
                        if (!removeStopFrame && (result = _queue.Peek()) != null && result.Status == TransferStatus.StopFrameProcessing)
                        {
                            // do not remove stop frames
                        }
                        else {
                            result = _queue.Dequeue();
                        }

                        succeded = true;
                    }
                    catch (Exception e) {
                        Logger.WriteLineErrorIf(DebugGetset, "Queue {0}, Thread:{1}. Exception:{2}", _humanInfo, Thread.CurrentThread.Name, e.Message);
                        throw;
                    }
                }
                else {
                    // Resetting inside the lock means a concurrent Put either ran first, so the
                    // count was nonzero, or sets the event again after this reset.
                    _hasData.Reset();
                }
            }
            Logger.WriteLineInfoIf(DebugGetset, "Queue {0}, Thread:{1}. Exit get", _humanInfo, Thread.CurrentThread.Name);
            return succeded;
        }

        private void Put(DataStatus<T> value)
        {
            Logger.WriteLineInfoIf(DebugGetset, "Queue {0}, Thread:{1}. Enter put", _humanInfo, Thread.CurrentThread.Name);
            lock (_critSec) {
                _queue.Enqueue(value);
                _last = value.Data;
                _hasData.Set();
            }
            Logger.WriteLineInfoIf(DebugGetset, "Queue {0}, Thread:{1}. Exit put", _humanInfo, Thread.CurrentThread.Name);
        }

        public void Dispose()
        {
            lock (_critSec) {
                if (!_beingDisposed) {
                    // Items are dropped without any clear action, unlike ClearAll; the flag makes
                    // repeat calls do nothing.
                    _queue.Clear();
                    _beingDisposed = true;
                    Logger.WriteLineInfo("Message Queue for {0} is disposed", _humanInfo);
                }
            }
        }

        internal T Last => _last;

        public TransferStatus Send(DataStatus<T> elm, TimeoutMode timeOut = TimeoutMode.Immediate)
        {
            // Example: with _size 3 and three queued items, an Immediate send stores the data in
            // _last and returns Failed without enqueuing, while a Forever send enqueues a fourth
            // item.
            if (Full() && timeOut == TimeoutMode.Immediate) {
                _last = elm.Data;
                return TransferStatus.Failed;
            }

            Put(elm);
            // Returns the item's own status, so Stop yields Stop and a normal frame yields Ok.
            return elm.Status;
        }

        public DataStatus<T> Receive(bool removeStopFrame)
        {
            DataStatus<T> result;
            // False means the queue was empty and the event was reset; WaitOne then blocks until
            // the next Put, and the loop retries because another consumer may take that item
            // first.
            while (!Get(out result, removeStopFrame)) {
                _hasData.WaitOne();
            }
            return result;
        }

        public void ClearAll(Action<T> clearAction)
        {
            lock (_critSec)
            {
                var necessaryCount = _queue.Count;
                while (_queue.Count > 0)
                {
                    var elm = _queue.Dequeue();
                    // clearAction may be null, in which case items are still removed.
                    clearAction?.Invoke(elm.Data);
                }

                if(necessaryCount>0)
                Logger.ForceWriteLine("Queue.ClearAll, {0} frames are ignored", necessaryCount);
            }
        }

        public void Stop()
        {
            // Enqueues a Stop marker even when the queue is full, so the consumers always get it.
            Send(new DataStatus<T>(default(T), TransferStatus.Stop), TimeoutMode.Forever);
        }
    }
}
