/*
 * Tests DataQueue<int> with the capacity given to its constructor. Send returns Ok or Failed.
 * Receive(false) removes ordinary data but leaves a stop frame, which only Receive(true) removes.
 * Stop wakes blocked receivers even when the queue is full, and ClearAll empties the queue while
 * passing each payload to an action.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Alsaren.DataManager.Acq;
using Xunit;

namespace Alsaren.DataManager.Tests
{
    public class DataQueueTests
    {
        [Fact]
        public void FullQueueDropsImmediateSendsButKeepsOrder()
        {
            // The capacity is 2, so two sends fill the queue.
            var queue = new DataQueue<int>(2, "test");
            Assert.Equal(TransferStatus.Ok, queue.Send(new DataStatus<int>(1)));
            Assert.Equal(TransferStatus.Ok, queue.Send(new DataStatus<int>(2)));
            Assert.True(queue.Full());
            // An immediate send to the full queue fails, yet Last still reports 3, the value of
            // that dropped send.
            Assert.Equal(TransferStatus.Failed, queue.Send(new DataStatus<int>(3)));
            Assert.Equal(3, queue.Last);
            // A send with TimeoutMode.Forever to the full queue still returns Ok. Its value 4
            // comes out after 1 and 2, so the order holds and 3 is lost.
            Assert.Equal(TransferStatus.Ok, queue.Send(new DataStatus<int>(4), TimeoutMode.Forever));
            var received = new List<int>();
            while (!queue.Empty())
            {
                received.Add(queue.Receive(false).Data);
            }
            Assert.Equal(new[] { 1, 2, 4 }, received);
        }

        [Fact]
        public void StopFrameStaysForEveryReceiverUntilRemoved()
        {
            var queue = new DataQueue<int>(4, "test");
            queue.Send(new DataStatus<int>(0, TransferStatus.StopFrameProcessing));
            // Receive(false) returns the stop frame without removing it, so every receiver sees
            // it; Count stays 1 until Receive(true).
            Assert.Equal(TransferStatus.StopFrameProcessing, queue.Receive(false).Status);
            Assert.Equal(TransferStatus.StopFrameProcessing, queue.Receive(false).Status);
            Assert.Equal(1, queue.Count);
            Assert.Equal(TransferStatus.StopFrameProcessing, queue.Receive(true).Status);
            Assert.True(queue.Empty());
        }

        [Fact]
        public void BlockedReceiverWakesOnStop()
        {
            var queue = new DataQueue<int>(4, "test");
            var receiver = Task.Run(() => queue.Receive(false));
            // The 50 ms wait only shows that the receiver is blocked on the empty queue. Stop must
            // wake it with Stop status within 5 s.
            Assert.False(receiver.Wait(50));
            queue.Stop();
            Assert.True(receiver.Wait(5000));
            Assert.Equal(TransferStatus.Stop, receiver.Result.Status);
        }

        // The stop marker was dropped when the queue was full, and receivers waited forever.
        [Fact]
        public void StopReachesTheReceiverOfAFullQueue()
        {
            // Capacity 1 is filled before Stop. The data 7 must still come out first, followed by
            // the Stop status within 2 s.
            var queue = new DataQueue<int>(1, "test");
            queue.Send(new DataStatus<int>(7));
            queue.Stop();
            Assert.Equal(7, queue.Receive(true).Data);
            var stop = Task.Run(() => queue.Receive(true));
            Assert.True(stop.Wait(2000));
            Assert.Equal(TransferStatus.Stop, stop.Result.Status);
        }

        [Fact]
        public void ClearAllHandsEachDroppedPayloadToTheAction()
        {
            var queue = new DataQueue<int>(4, "test");
            queue.Send(new DataStatus<int>(5));
            queue.Send(new DataStatus<int>(6));
            var dropped = new List<int>();
            queue.ClearAll(dropped.Add);
            // Payloads reach the action in send order, 5 then 6, and the queue is left empty.
            Assert.Equal(new[] { 5, 6 }, dropped);
            Assert.True(queue.Empty());
        }
    }
}
