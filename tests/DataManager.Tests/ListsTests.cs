/*
 * Tests two time-ordered lists. QueueList must keep marks sorted by time however they arrive, grow
 * once, then reuse its capacity as marks are removed from the front and added at the back, find
 * the index in effect for a time, and tell equal times apart by reference. TimeVector must merge
 * equal neighbouring values under its insert rules, return the value in effect at a time,
 * deep-copy the values covering an interval, and on Flush keep only the last payload, moved to
 * time zero.
 */
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Utilities;
using Xunit;

namespace Alsaren.DataManager.Tests
{
    public class ListsTests
    {
        /// <summary>
        /// The smallest ITimeMark: a fixed time and nothing else, so only ordering is under test.
        /// </summary>
        private class Mark : ITimeMark
        {
            public Mark(double time)
            {
                Time = time;
            }

            public TimeStamp Time { get; }
        }

        private static double[] Times(QueueList<Mark> queue)
        {
            var times = new System.Collections.Generic.List<double>();
            using (var e = queue.GetEnumerator())
            {
                while (e.MoveNext())
                {
                    times.Add(e.Current.Time);
                }
            }
            return times.ToArray();
        }

        [Fact]
        public void QueueListKeepsTimeOrderWhileGrowingAndSliding()
        {
            var queue = new QueueList<Mark>();
            // Twelve times arrive out of order; after these adds the capacity must read 20.
            foreach (var t in new double[] { 5, 1, 9, 3, 7, 2, 8, 4, 6, 0, 11, 10 })
            {
                queue.Add(new Mark(t));
            }
            Assert.Equal(20, queue.Capacity);
            // The two earliest marks, 0 and 1, leave the front.
            queue.RemoveFirst();
            queue.RemoveFirst();
            for (var t = 12; t < 22; t++)
            {
                queue.Add(new Mark(t));
            }
            // After ten more adds the queue holds 2 to 21 in order, 20 marks, and the capacity has
            // not grown.
            Assert.Equal(Enumerable.Range(2, 20).Select(i => (double)i), Times(queue));
            Assert.Equal(20, queue.Capacity);
            // Times start at 2, so index 3 holds 5, the last time at or before 5.5; a time before
            // all marks gives 0 and one after all gives the last index, 19.
            Assert.Equal(3, queue.Find(5.5));
            Assert.Equal(0, queue.Find(-1));
            Assert.Equal(19, queue.Find(100));
        }

        [Fact]
        public void QueueListIndexOfTellsEqualTimesApartByReference()
        {
            var queue = new QueueList<Mark>();
            var a = new Mark(1);
            var b = new Mark(2);
            var c = new Mark(2);
            var d = new Mark(3);
            foreach (var m in new[] { a, b, c, d })
            {
                queue.Add(m);
            }
            // b and c share time 2, yet each is found at its own index; a new mark with that time
            // is not found.
            Assert.Equal(1, queue.IndexOf(b));
            Assert.Equal(2, queue.IndexOf(c));
            Assert.Equal(-1, queue.IndexOf(new Mark(2)));
            Assert.True(queue.Remove(b));
            // Removing b shifts c and d forward one place.
            Assert.Same(c, queue[1]);
            Assert.Same(d, queue[2]);
            Assert.Equal(3, queue.Count);
        }

        [Fact]
        public void TimeVectorInsertPacksEqualNeighbours()
        {
            var v = new TimeVector<object>(4);
            v.Insert("A", 1, ValueInsertRuleEnum.RemoveEqual);
            v.Insert("B", 2, ValueInsertRuleEnum.RemoveEqual);
            v.Insert("A", 3, ValueInsertRuleEnum.RemoveEqual);
            bool changed;
            // A at 2 replaces B and leaves A, A, A, which pack into a single A that keeps time 1.
            var kept = v.Insert("A", 2, ValueInsertRuleEnum.KeepSecondValue, out changed);
            Assert.True(changed);
            Assert.Single(v);
            Assert.Same(v[0], kept);
            Assert.Equal(1.0, (double)kept.Time);

            // A at 5 repeats the value already in effect, so nothing changes.
            v.Insert("A", 5, ValueInsertRuleEnum.RemoveEqual, out changed);
            Assert.False(changed);
            v.Insert("C", 4, ValueInsertRuleEnum.RemoveEqual);
            // C at 3 after C at 4 leaves one C at time 3, so the times read 1 and 3.
            v.Insert("C", 3, ValueInsertRuleEnum.RemoveEqual);
            Assert.Equal(new[] { 1.0, 3.0 }, v.Select(e => (double)e.Time));
        }

        [Fact]
        public void TimeVectorKeepSecondValueMergesWithTheNextEqualValue()
        {
            TimeVector<object> Make()
            {
                var v = new TimeVector<object>(4);
                v.Insert("A", 1, ValueInsertRuleEnum.RemoveEqual);
                v.Insert("B", 2, ValueInsertRuleEnum.RemoveEqual);
                v.Insert("C", 3, ValueInsertRuleEnum.RemoveEqual);
                return v;
            }
            var keep = Make();
            // Under KeepSecondValue, C at 2 replaces B and merges with the C at 3, keeping time 2:
            // A, C.
            keep.Insert("C", 2, ValueInsertRuleEnum.KeepSecondValue);
            Assert.Equal(new object[] { "A", "C" }, keep.Select(e => e.Element));
            Assert.Equal(2.0, (double)keep[1].Time);

            var remove = Make();
            remove.Insert("C", 2, ValueInsertRuleEnum.RemoveEqual);
            // Under RemoveEqual, the same insert replaces B but leaves the C at 3 in place: A, C,
            // C.
            Assert.Equal(new object[] { "A", "C", "C" }, remove.Select(e => e.Element));
        }

        [Fact]
        public void TimeVectorAtGivesTheValueInEffect()
        {
            var v = new TimeVector<int>(4);
            for (var i = 0; i < 5; i++)
            {
                // Values 0, 10, 20, 30, 40 at times 1 to 5.
                v.Insert(i * 10, 1.0 + i, ValueInsertRuleEnum.RemoveEqual);
            }
            // At(3.5) gives the value from time 3, 20; an exact time gives its own value; a time
            // before the first gives the first and one after the last gives the last.
            Assert.Equal(20, v.At(3.5).Element);
            Assert.Equal(10, v.At(2.0).Element);
            Assert.Equal(0, v.At(0.5).Element);
            Assert.Equal(40, v.At(9.0).Element);
            // An error time gives an entry whose time is the error time.
            Assert.True(v.At(TimeStamp.ErrorTime).Time.IsError());
        }

        [Fact]
        public void TimeVectorDeepCopyCoversTheIntervalStart()
        {
            var source = new TimeVector<int>(4);
            source.Insert(1, 1, ValueInsertRuleEnum.RemoveEqual);
            source.Insert(2, 3, ValueInsertRuleEnum.RemoveEqual);
            source.Insert(3, 5, ValueInsertRuleEnum.RemoveEqual);
            var copy = new TimeVector<int>(4);
            // Source holds 1 at 1, 2 at 3 and 3 at 5; for the interval 2 to 4 the copy holds 1, in
            // effect at 2, and 2, set at 3.
            copy.DeepCopy(source, new TimeInterval(2, 4));
            Assert.Equal(new[] { 1, 2 }, copy.Select(e => e.Element));
            copy.DeepCopy(source, new TimeInterval(6, 8));
            // A second copy replaces the first; only 3 is in effect from 6 to 8.
            Assert.Equal(new[] { 3 }, copy.Select(e => e.Element));
        }

        [Fact]
        public void TimeVectorFlushKeepsTheLastPayload()
        {
            var v = new TimeVector<object>(2);
            var first = new RecordNativeArray(8);
            var last = new RecordNativeArray(4);
            v.Insert(first, 1, ValueInsertRuleEnum.RemoveEqual);
            v.Insert(last, 2, ValueInsertRuleEnum.RemoveEqual);
            // Flush keeps only the last entry, moved to time zero; the first array is freed to
            // length 0 while the kept one keeps its 4, so the test frees it itself.
            v.Flush(false);
            Assert.Single(v);
            Assert.Equal(TimeStamp.Zero, v[0].Time);
            Assert.Same(last, v[0].Element);
            Assert.Equal(4, last.Length);
            Assert.Equal(0, first.Length);
            last.Free();
        }
    }
}
