/*
 * Round-trips a frame through FrameCache's byte form. The first test wraps a known byte pattern in
 * unmanaged memory as a Frame, caches it as a copy, overwrites the source afterwards, and expects
 * the loaded frame to hold the original pattern, grid, time and vector increment. The second test
 * caches a frame without copying, expects ToBytes to give no bytes, and expects the frame disposed
 * with the cache.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Xunit;

namespace Alsaren.DataManager.Tests
{
    public class FrameCacheTests
    {
        [Fact]
        public void CopiedFrameRoundTripsThroughBytes()
        {
            var grid = new IVector3D(16, 4);
            var source = new byte[64];
            for (var i = 0; i < source.Length; i++)
            {
                // i * 3 + 1 stays below 256 for all 64 bytes, and byte 0 is 1, so a later 0xEE
                // there is unmistakable.
                source[i] = (byte)(i * 3 + 1);
            }
            var memory = Marshal.AllocHGlobal(source.Length);
            try
            {
                Marshal.Copy(source, 0, memory, source.Length);
                var frame = Frame.Create();
                frame.Initialize(memory, source.Length, 2.5, null, grid, 1, SampleTypeEnum.SampleType_Undefined);
                using (var cache = new FrameCache(frame, true))
                {
                    // This write comes after the cache was built; a cache still reading this
                    // memory would give back[0] = 0xEE instead of 1.
                    Marshal.WriteByte(memory, 0, 0xEE);
                    byte[] content;
                    using (cache.ToBytes(out content))
                    using (var loaded = FrameCache.LoadFrom(content))
                    {
                        Assert.Equal(grid, loaded.GridSize);
                        Assert.Equal(2.5, loaded.FrameTime.Time);
                        Assert.Equal(16, loaded.VectorIncrement);
                        var back = new byte[source.Length];
                        Marshal.Copy(loaded.FrameData, back, 0, back.Length);
                        Assert.Equal(source, back);
                    }
                }
                ((IDisposable)frame).Dispose();
            }
            finally
            {
                // Freed only after the frame and cache are disposed, so neither reads released
                // memory.
                Marshal.FreeHGlobal(memory);
            }
        }

        [Fact]
        public void SharedFrameCacheGivesNoBytes()
        {
            var frame = Frame.CreateFrame(IntPtr.Zero, new IVector3D(8, 2), 8, 1, 1.0);
            using (var cache = new FrameCache(frame, false))
            {
                byte[] content;
                using (cache.ToBytes(out content))
                {
                    Assert.Empty(content);
                }
            }
            Assert.True(frame.Disposed);
        }
    }
}
