/*
 * Saves recordings to and loads them from a tagged binary format, converting between live Record
 * objects and an intermediate IStoreRecord tree. Saving runs BuildStoreRecord over each render
 * record and its mode records to copy parameters, frames, line blocks and traces into store
 * objects. Writer then emits a header, the record tree framed by byte tags, a frame section and a
 * trace section whose offsets are patched back into the header, and an end marker; large saves are
 * serialized into native memory first and flushed to disk on a background task. Loading runs
 * Reader the other way round: header, then frames and traces via the stored offsets, then the
 * tree, which refers to them only by list position, then the end marker. ConvertVFusionModes and
 * BuildRecord then rebuild mode records, frame buffers and trace channels. The version read from
 * the file is kept in _fileVersion and steers version-dependent conversions during restore.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UtilityService;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.FrameProcess;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Modes.Trace;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.Enums;
using Alsaren.Exceptions;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Times;
using Buffer = Alsaren.DataManager.ImageBuffer.Buffer;

namespace Alsaren.DataManager.FileIO
{
    /// <summary>
    /// Implements the file format through the nested Reader and Writer classes; the outer methods
    /// translate between Record and IStoreRecord and choose between a synchronous save and a
    /// background save.
    /// </summary>
    internal class VrdReadWrite : IReadWrite
    {
        /// <summary>
        /// Serializes the whole store record into a native buffer inside its constructor, and only
        /// the copy from that buffer to disk runs later on a task. Because everything is copied
        /// before construction returns, the caller may clear the store record right away. The
        /// buffer size is fixed by the caller, so a record that serializes larger than that size
        /// makes construction throw.
        /// </summary>
        private class AsyncFileWriter : IAsyncWriter
        {
            private readonly string _filePath;
            private readonly NativeArray _buffer;
            private readonly TaskProxy _taskProxy;
            /// <summary>
            /// Number of bytes actually written into the buffer; only this prefix is copied to the
            /// file, not the whole reserved size.
            /// </summary>
            private readonly long _size;
            /// <summary>
            /// Takes the owner only to reuse its Write method, so the bytes in the buffer are
            /// exactly what a direct file save would produce.
            /// </summary>
            public AsyncFileWriter(VrdReadWrite owner, IStoreRecord storeRecord, string filePath, long size)
            {
                _filePath = filePath;
                CpuClock clock = CpuClock.Now;
                _buffer = new NativeArray(size);
                unsafe
                {
                    // The memory stream is given length and capacity equal to the buffer and
                    // cannot grow, so writing past the end fails instead of reallocating; this is
                    // why the caller pads its size estimate.
                    using (UnmanagedMemoryStream memoryStream = new UnmanagedMemoryStream((byte*)_buffer.Start.ToPointer(), _buffer.Length, _buffer.Length, FileAccess.ReadWrite))
                    {
                        owner.Write(storeRecord, memoryStream);
                        // Position after writing is the serialized length; e.g. 300 MB reserved
                        // with 240 MB written leaves 240 MB here, and only that much reaches the
                        // file.
                        _size = memoryStream.Position;
                    }
                }
                Logger.ForceWriteLine("StoreVrd: Save RecordData to memory stream:{0}ms.", clock.TotalMilliSeconds);
                //进入写文件环节
                ITaskManager taskManager = TaskManagerFactory.Instance.GetTaskManager("AsyncVrdWriterManager", ThreadPriority.Normal, 0);
                _taskProxy = taskManager.StartNewTaskProxy("WriteVrd", () =>
                {
                    WriteToFile();
                },
                (task) =>
                {
                    AfterWrite(task);
                });
            }

            /// <summary>
            /// Runs on the task: creates or overwrites the target file and copies the first _size
            /// bytes of the native buffer into it. The buffer must stay alive until this finishes,
            /// which is why only AfterWrite disposes it.
            /// </summary>
            private unsafe void WriteToFile()
            {
                CpuClock clock = CpuClock.Now;
                using (AlsarenFileStream fileStream = new AlsarenFileStream(_filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    using (UnmanagedMemoryStream memoryStream = new UnmanagedMemoryStream((byte*)_buffer.Start.ToPointer(), _size))
                    {
                        memoryStream.CopyTo(fileStream);
                    }
                }
                Logger.ForceWriteLine("StoreVrd:  Write to file stream:{0}ms.", clock.TotalMilliSeconds);
            }

            /// <summary>
            /// Runs after the write task: frees the native buffer whether or not the copy
            /// succeeded, then logs the task exception if there is one. Failures are only logged
            /// here and are not rethrown to whoever started the save.
            /// </summary>
            private void AfterWrite(TaskProxy proxy)
            {
                _buffer.Dispose();
                if (proxy.Task.Exception != null)
                {
                    Logger.WriteLineError("{0}", proxy.Task.Exception);
                }
            }

            /// <summary>
            /// Lets callers queue work after the file task; the action is run whether the task
            /// completed, faulted or was cancelled, and receives no information about which.
            /// </summary>
            public void ContinueWith(Action action)
            {
                _taskProxy.Task.ContinueWith((t) => action());
            }
        }

        /// <summary>
        /// Parses one stream in a fixed order: ReadStart for the header, ReadStoreRecord for
        /// frames, traces and the record tree, then ReadEnd. Frames and traces are loaded into flat
        /// lists before the tree because the tree stores only their positions in those lists.
        /// </summary>
        private class Reader
        {
            private readonly VrdReadWrite _owner;
            private readonly Stream _stream;
            /// <summary>
            /// Offset of the frame section taken from the header; ReadStoreRecord seeks here before
            /// reading any frame.
            /// </summary>
            private long _frameStartTagPostion;
            /// <summary>
            /// Offset of the trace section taken from the header; read after the frames and before
            /// the tree.
            /// </summary>
            private long _traceStartTagPostion;
            private readonly FrameList _frameList = new FrameList();
            private readonly TraceList _traceList = new TraceList();
            /// <summary>
            /// Frame payloads read from the file are copied into this shared memory;
            /// ReadStoreRecord frees them again when the frame section fails to read.
            /// </summary>
            internal readonly ISharedMemory _sharedMemory = StoreObjectBase.SharedMemory;

            public Reader(VrdReadWrite owner, Stream stream)
            {
                _owner = owner;
                _stream = stream;
            }

            /// <summary>
            /// Reads a 4-byte byte count followed by that many UTF-16 bytes, the layout
            /// Writer.WriteString produces. A count that reaches past the end of the stream throws
            /// before allocating, e.g. a count of 1,000,000 with 50 bytes left.
            /// </summary>
            private string ReadString()
            {
                int length = ReadInt();
                if (_stream.Position + length > _stream.Length)
                {
                    throw new Exception(string.Format("ReadString:Invalid length {0}", length));
                }
                byte[] bytes = new byte[length];
                _stream.Read(bytes, 0, length);
                return Encoding.Unicode.GetString(bytes);
            }

            /// <summary>
            /// Reads four bytes through BitConverter, so the byte order is the machine's own, the
            /// same order Writer.WriteInt uses.
            /// </summary>
            private int ReadInt()
            {
                byte[] bytes = new byte[sizeof(int)];
                _stream.Read(bytes, 0, 4);
                return BitConverter.ToInt32(bytes, 0);
            }

            /// <summary>
            /// Eight-byte counterpart used for the two section offsets in the header.
            /// </summary>
            private long ReadLong()
            {
                byte[] bytes = new byte[sizeof(long)];
                _stream.Read(bytes, 0, 8);
                return BitConverter.ToInt64(bytes, 0);
            }

            /// <summary>
            /// Reads an 8-byte double as written by Writer.WriteDouble; used for times of frames
            /// and parameters.
            /// </summary>
            private double ReadDouble()
            {
                byte[] bytes = new byte[sizeof(double)];
                _stream.Read(bytes, 0, 8);
                return BitConverter.ToDouble(bytes, 0);
            }

            /// <summary>
            /// At end of stream ReadByte gives -1, which the cast turns into 255; since no tag has
            /// that value, a truncated file shows up as a tag mismatch.
            /// </summary>
            private byte ReadByte()
            {
                return (byte)_stream.ReadByte();
            }

            /// <summary>
            /// Reads a length-prefixed block, checked against the stream length, and hands the
            /// bytes to ParameterSerializeUtility to rebuild the parameter value written by
            /// Writer.WriteBinary.
            /// </summary>
            private object ReadBinary()
            {
                int length = ReadInt();
                if (_stream.Position + length > _stream.Length)
                {
                    throw new Exception(string.Format("ReadBinary:Invalid length {0}", length));
                }
                byte[] bytes = new byte[length];
                _stream.Read(bytes, 0, length);
                return ParameterSerializeUtility.Deserialize(bytes);
            }

            /// <summary>
            /// Reinterprets raw bytes as 16-bit values without conversion; e.g. 8 bytes become 4
            /// shorts.
            /// </summary>
            private short[] ToShorts(byte[] bytes)
            {
                short[] shorts = new short[bytes.Length / sizeof(short)];
                System.Buffer.BlockCopy(bytes, 0, shorts, 0, bytes.Length);
                return shorts;
            }

            /// <summary>
            /// Reinterprets raw bytes as doubles; e.g. 24 bytes become 3 doubles.
            /// </summary>
            private double[] ToDoubles(byte[] bytes)
            {
                double[] doubles = new double[bytes.Length / sizeof(double)];
                System.Buffer.BlockCopy(bytes, 0, doubles, 0, bytes.Length);
                return doubles;
            }

            /// <summary>
            /// Reads the byte-count prefix and array body written by Writer.WriteArray; the prefix
            /// counts bytes, not elements, so a prefix of 200 yields 100 shorts.
            /// </summary>
            private short[] ReadShorts()
            {
                var length = ReadInt();
                if (_stream.Position + length > _stream.Length)
                {
                    throw new Exception(string.Format("ReadShorts:Invalid length {0}", length));
                }
                byte[] bytes = new byte[length];
                _stream.Read(bytes, 0, bytes.Length);
                return ToShorts(bytes);
            }

            /// <summary>
            /// Same layout for doubles; a prefix of 200 yields 25 values.
            /// </summary>
            private double[] ReadDoubles()
            {
                var length = ReadInt();
                if (_stream.Position + length > _stream.Length)
                {
                    throw new Exception(string.Format("ReadDoubles:Invalid length {0}", length));
                }
                byte[] bytes = new byte[length];
                _stream.Read(bytes, 0, bytes.Length);
                return ToDoubles(bytes);
            }

            /// <summary>
            /// Called after each length-prefixed item to compare where parsing stopped with where
            /// the length said the item ends. A mismatch is only logged because callers seek to
            /// nextPosition afterwards anyway; a target beyond the last byte is clamped to Length -
            /// 1 so that seek stays inside the stream.
            /// </summary>
            private void CheckNextPosition(ref long nextPosition)
            {
                if (_stream.Position != nextPosition)
                {
                    Logger.WriteLineWarning("Current position is {0}, but the expected position is{1}.", _stream.Position, nextPosition);
                }
                if (nextPosition > _stream.Length - 1)
                {
                    Logger.WriteLineWarning("Next position is out of range");
                    nextPosition = _stream.Length - 1;
                }
            }

            /// <summary>
            /// Reads RenderRecordStart, a count, then for each render record its name, parameters,
            /// render caches and mode records in the order Writer.WriteRecord emits them, and
            /// finally RenderRecordEnd. Any failure below clears the partly filled parent record
            /// and returns false.
            /// </summary>
            private bool ReadRenderRecords(IStoreRecord record)
            {
                Logger.WriteLineInfoIf(_debugRead, "VrdReadWrite.ReadRenderRecords start. ");
                byte tag = ReadByte();
                if (tag != Tags.RenderRecordStart)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.RenderRecordStart);
                    return false;
                }
                int count = ReadInt();
                // A count of zero or less reads no items and goes straight to the end tag.
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        StoreRenderRecord renderRecord = new StoreRenderRecord() { Name = ReadString() };
                        Logger.WriteLineInfoIf(_debugRead, @"VrdReadWrite.ReadRenderRecord({0}) start. ", renderRecord.Name);
                        if (!ReadParameters(renderRecord))
                        {
                            record.Clear(false);
                            return false;
                        }
                        Logger.WriteLineInfoIf(_debugRead, "VrdReadWrite.ReadRenderCaches start");
                        if (!ReadRenderCaches(renderRecord))
                        {
                            record.Clear(false);
                            return false;
                        }
                        Logger.WriteLineInfoIf(_debugRead, "VrdReadWrite.ReadModeRecords start");
                        if (!ReadModeRecords(renderRecord))
                        {
                            record.Clear(false);
                            return false;
                        }
                        record.Add(renderRecord);
                    }
                }
                tag = ReadByte();
                if (tag != Tags.RenderRecordEnd)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.RenderRecordEnd);
                    record.Clear(false);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Each render cache consists of a name, its parameters and a frame index block; caches
            /// are added to the render record in file order.
            /// </summary>
            private bool ReadRenderCaches(IStoreRenderRecord renderRecord)
            {
                byte tag = ReadByte();
                if (tag != Tags.RenderCacheStart)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.RenderCacheStart);
                    return false;
                }
                int count = ReadInt();
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        StoreRenderCache renderCache = new StoreRenderCache() { Name = ReadString() };
                        Logger.WriteLineInfoIf(_debugRead, "VrdReadWrite.ReadRenderCache({0}) start", renderCache.Name);
                        if (!ReadParameters(renderCache))
                        {
                            renderRecord.Clear(false);
                            return false;
                        }
                        if (!ReadFrames(renderCache))
                        {
                            renderRecord.Clear(false);
                            return false;
                        }
                        renderRecord.Add(renderCache);
                    }
                }
                tag = ReadByte();
                if (tag != Tags.RenderCacheEnd)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.RenderCacheEnd);
                    renderRecord.Clear(false);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Each mode record consists of a name, parameters, frame indices, trace indices and
            /// then its processing caches.
            /// </summary>
            private bool ReadModeRecords(IStoreRenderRecord renderRecord)
            {
                byte tag = ReadByte();
                if (tag != Tags.ModeRecordStart)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.ModeRecordStart);
                    return false;
                }
                int count = ReadInt();
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        StoreModeRecord modeRecord = new StoreModeRecord() { Name = ReadString() };
                        Logger.WriteLineInfoIf(_debugRead, "VrdReadWrite.ReadModeRecord({0}) start", modeRecord.Name);
                        // The short-circuit stops at the first part that fails, so the stream is
                        // not read further into a broken section.
                        if (!ReadParameters(modeRecord) || !ReadFrames(modeRecord) || !ReadTraces(modeRecord))
                        {
                            renderRecord.Clear(false);
                            return false;
                        }
                        Logger.WriteLineInfoIf(_debugRead, "VrdReadWrite.ReadProcessingCaches start");
                        if (!ReadProcessingCaches(modeRecord))
                        {
                            renderRecord.Clear(false);
                            return false;
                        }
                        Logger.WriteLineInfoIf(_debugRead, "VrdReadWrite.ReadProcessingCaches end");
                        renderRecord.Add(modeRecord);
                    }
                }

                tag = ReadByte();
                if (tag != Tags.ModeRecordEnd)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.ModeRecordEnd);
                    renderRecord.Clear(false);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Processing caches carry only a name and parameters; the writer emits no frame or
            /// trace indices for them.
            /// </summary>
            private bool ReadProcessingCaches(IStoreModeRecord modeRecord)
            {
                byte tag = ReadByte();
                if (tag != Tags.ProcessingCacheStart)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.ProcessingCacheStart);
                    return false;
                }
                int count = ReadInt();
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        StoreProcessingCache processingCache = new StoreProcessingCache() { Name = ReadString() };
                        if (!ReadParameters(processingCache))
                        {
                            modeRecord.Clear(false);
                            return false;
                        }
                        modeRecord.Add(processingCache);
                    }
                }
                tag = ReadByte();
                if (tag != Tags.ProcessingCacheEnd)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.ProcessingCacheEnd);
                    modeRecord.Clear(false);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Only render caches and mode records have a frame index block, matching the types for
            /// which Writer.WriteObject writes one; for other objects nothing is consumed and true
            /// is returned. Each entry is a 4-byte position in _frameList.
            /// </summary>
            private bool ReadFrames(IStoreObject obj)
            {
                if (obj is IStoreRenderCache || obj is IStoreModeRecord)
                {
                    byte tag = ReadByte();
                    if (tag != Tags.FrameIndexStart)
                    {
                        Logger.WriteLineError("Can not find the tag:{0}.", Tags.FrameIndexStart);
                        return false;
                    }
                    int count = ReadInt();
                    if (count > 0)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            // The target is fixed before reading, so even when resolving the index
                            // throws, the stream advances exactly 4 bytes per entry.
                            var nextPos = _stream.Position + 4;
                            try
                            {
                                var index = ReadInt();
                                // Null entries stand for frames that could not be read and indices
                                // past the list are ignored, so a damaged frame drops out of this
                                // object instead of failing the whole load.
                                if (index < _frameList.Count && _frameList[index] != null)
                                {
                                    obj.Add(_frameList[index]);
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.WriteLineError("Read frame index error:{0}", e);
                            }
                            CheckNextPosition(ref nextPos);
                            _stream.Position = nextPos;
                        }
                    }
                    tag = ReadByte();
                    if (tag != Tags.FrameIndexEnd)
                    {
                        Logger.WriteLineError("Can not find the tag:{0}.", Tags.FrameIndexEnd);
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Only mode records have a trace index block; entries are 4-byte positions in
            /// _traceList, filled earlier by ReadAllTraces, and indices past its end are skipped.
            /// </summary>
            private bool ReadTraces(IStoreObject obj)
            {
                if (obj is IStoreModeRecord)
                {
                    byte tag = ReadByte();
                    if (tag != Tags.TraceIndexStart)
                    {
                        Logger.WriteLineError("Can not find the tag:{0}.", Tags.TraceIndexStart);
                        return false;
                    }
                    int count = ReadInt();
                    if (count > 0)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            var nextPos = _stream.Position + 4;
                            try
                            {
                                var index = ReadInt();
                                if (index < _traceList.Count)
                                {
                                    obj.Add(_traceList[index]);
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.WriteLineError("Read trace index error:{0}", e);
                            }
                            CheckNextPosition(ref nextPos);
                            _stream.Position = nextPos;
                        }
                    }
                    tag = ReadByte();
                    if (tag != Tags.TraceIndexEnd)
                    {
                        Logger.WriteLineError("Can not find the tag:{0}.", Tags.TraceIndexEnd);
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Reads ParameterStart, a count and that many entries, each a 4-byte length followed
            /// by the full name, a time as a double and a serialized value, then ParameterEnd. The
            /// length lets the loop seek to the next entry regardless of how far parsing got.
            /// </summary>
            private bool ReadParameters(IStoreObject obj)
            {
                byte tag = ReadByte();
                if (tag != Tags.ParameterStart)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.ParameterStart);
                    return false;
                }
                int count = ReadInt();
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        // The length covers name, time and value but not this 4-byte prefix, as
                        // Writer.WriteParameter computes it; e.g. a 10-byte name block, an 8-byte
                        // time and a 20-byte value block give 38.
                        int length = ReadInt();
                        var nextPos = _stream.Position + length;
                        string paramName = string.Empty;
                        try
                        {
                            paramName = ReadString();
                            // A full name may hold a category before a dot; e.g. "5.Gain" splits
                            // into category "5" and name "Gain", and only the first two pieces are
                            // used. A name without a dot keeps an empty category, which maps to
                            // BuiltIn.
                            var names = paramName.Split('.');
                            string category = string.Empty;
                            if (names.Length > 1)
                            {
                                category = names[0];
                                paramName = names[1];
                            }
                            var paramCategory = ToParamCategory(category);
                            var time = new TimeStamp(ReadDouble());
                            var value = ReadBinary();
                            obj.Add(new StoreParameter(paramCategory, VName.ToEnum(paramName), time, value));
                        }
                        catch (Exception e)
                        {
                            // Logs the failing name, also as a RecordParams value when it is
                            // numeric, then rethrows, so one bad parameter aborts the whole read
                            // up to the caller's exception handler.
                            int num;
                            RecordParams name = RecordParams.B_UnkownParameter;
                            if (int.TryParse(paramName, out num))
                            {
                                name = (RecordParams)num;
                            }
                            Logger.WriteLineError("Read parameter {0}<{1}> failed. ex:{2}", paramName, name, e);
                            throw;
                        }


                        CheckNextPosition(ref nextPos);
                        _stream.Position = nextPos;
                    }
                }
                tag = ReadByte();
                if (tag != Tags.ParameterEnd)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.ParameterEnd);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Maps the text before the dot: empty gives BuiltIn, a number is cast directly, and a
            /// name is resolved through the static Converter when one is set; without a Converter a
            /// non-numeric category stays BuiltIn.
            /// </summary>
            private ParamCategoryEnum ToParamCategory(string category)
            {
                ParamCategoryEnum paramCategory = ParamCategoryEnum.BuiltIn;
                if (string.IsNullOrEmpty(category))
                    return paramCategory;
                int categoryValue;
                if (int.TryParse(category, out categoryValue))
                {
                    paramCategory = (ParamCategoryEnum)categoryValue;
                }
                else
                {
                    if (VrdReadWrite.Converter != null)
                    {
                        paramCategory = VrdReadWrite.Converter.ToParamCategory(category);
                    }
                }
                return paramCategory;
            }

            /// <summary>
            /// Read logging is on by default; the outer read path checks the same flag.
            /// </summary>
            internal static bool _debugRead = true;

            /// <summary>
            /// Reads FrameStart, a count, then per frame a 4-byte item length, a type byte, a time,
            /// a payload length, an optional line-frame header and the payload, and finally
            /// FrameEnd. Every item, valid or not, leaves exactly one entry in _frameList so that
            /// the frame indices in the tree still line up.
            /// </summary>
            private bool ReadAllFrames()
            {
                byte tag = ReadByte();
                if (tag != Tags.FrameStart)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.FrameStart);
                    return false;
                }
                int count = ReadInt();
                Logger.WriteLineInfoIf(_debugRead, "VrdReadWrite.ReadAllFrames() start. total:{0}", count);
                if (count > 0)
                {
                    // One rented staging buffer serves all frames and is swapped for a larger
                    // rented one only when a frame needs more room.
                    byte[] frameBuffer = ArrayCache.Byte.Rent(ReadWriteCacheSize);
                    for (int i = 0; i < count; i++)
                    {
                        int itemLength = ReadInt();
                        // The item length excludes its own 4-byte prefix, so the next item starts
                        // at the current position plus itemLength.
                        long nextPos = _stream.Position + itemLength;
                        try
                        {
                            int width = 0;
                            int height = 0;
                            double[] times = new double[0];
                            FrameDataType frameType = (FrameDataType)ReadByte();
                            TimeStamp time = new TimeStamp(ReadDouble());
                            int frameLength = ReadInt();
                            // Only the two known frame types are accepted, and the payload must be
                            // smaller than the item holding it. The continue still runs the
                            // finally block, which pads the list and seeks past the item.
                            if ((frameType != FrameDataType.Normal && frameType != FrameDataType.LineFrame) ||
                                    frameLength >= itemLength)
                            {
                                Logger.WriteLineError("VrdReadWrite.ReadAllFrames. invalid frame({0}), type:{1}, length:{2}",
                                    i, frameType, frameLength);
                                continue;
                            }
                            if (frameType == FrameDataType.LineFrame)
                            {
                                width = ReadInt();
                                height = ReadInt();
                                times = ReadDoubles();
                                // A line frame must fit width × height bytes in its payload and
                                // have one time per line; e.g. width 512 and height 100 need at
                                // least 51,200 bytes and 100 times. The long cast keeps the
                                // product from overflowing int.
                                if (width < 0 || height < 0 || (long)width * height > frameLength || times.Length < height)
                                {
                                    Logger.WriteLineError("VrdReadWrite.ReadAllFrames. invalid line frame({0}), line length:{1}, line count:{2}, length:{3}",
                                        i, width, height, frameLength);
                                    continue;
                                }
                            }
                            if (frameBuffer.Length < frameLength)
                            {
                                ArrayCache.Byte.Return(frameBuffer);
                                frameBuffer = ArrayCache.Byte.Rent(frameLength);
                            }
                            // The payload passes through the managed buffer into newly allocated
                            // shared memory, which the new frame then points at.
                            IntPtr memPtr = _sharedMemory.Allocate(frameLength, null);

                            _stream.Read(frameBuffer, 0, frameLength);
                            System.Runtime.InteropServices.Marshal.Copy(frameBuffer, 0, memPtr, frameLength);

                            if (frameType == FrameDataType.LineFrame)
                            {
                                _frameList.Add(new StoreLineFrame(time, memPtr, frameLength, width, height, times, false));
                            }
                            else
                            {
                                _frameList.Add(new StoreFrame(time, memPtr, frameLength, true));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged and swallowed so one bad frame does not abort the
                            // section; the finally block records the gap.
                            Logger.WriteLineError("Read frame error:{0}", ex);
                        }
                        finally
                        {
                            if (_frameList.Count == i) _frameList.Add(null); // keeps later frame indices
                            // Seeking to nextPos on every path keeps the reader aligned even when
                            // a frame was skipped or its read threw partway through.
                            CheckNextPosition(ref nextPos);
                            _stream.Position = nextPos;
                        }
                    }
                    ArrayCache.Byte.Return(frameBuffer);
                }
                tag = ReadByte();
                if (tag != Tags.FrameEnd)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.FrameEnd);
                    return false;
                }
                Logger.WriteLineInfoIf(_debugRead, "VrdReadWrite.ReadAllFrames() end. total:{0}", count);
                return true;
            }

            /// <summary>
            /// Uses the same item framing as frames: a 4-byte length, then the type string, the
            /// mask, the samples as shorts and their times as doubles. A trace that fails to parse
            /// is logged and not added to _traceList.
            /// </summary>
            private bool ReadAllTraces()
            {
                byte tag = ReadByte();
                if (tag != Tags.TraceStart)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.TraceStart);
                    return false;
                }
                int count = ReadInt();
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        int itemLength = ReadInt();
                        long nextPos = _stream.Position + itemLength;
                        try
                        {
                            var traceType = ReadString();
                            var traceMask = ReadInt();
                            var traceData = ReadShorts();
                            var traceTime = ReadDoubles();
                            _traceList.Add(new StoreTrace(traceType, traceData, traceTime, traceMask));
                        }
                        catch (Exception e)
                        {
                            Logger.WriteLineError("Read frame error:{0}", e);
                        }
                        CheckNextPosition(ref nextPos);
                        _stream.Position = nextPos;
                    }
                }
                tag = ReadByte();
                if (tag != Tags.TraceEnd)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.TraceEnd);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Reads the header written by Writer.WriteStart: the identification string, the
            /// version, a product name that is read and discarded, and the two section offsets.
            /// Versions are compared by main version through integer division by 10: with Version
            /// 17, files of versions 10 to 19 pass and 20 fails.
            /// </summary>
            public bool ReadStart(ref int fileVersion)
            {
                string headerString = ReadString();
                if (headerString != "VINNOVRD")
                {
                    Logger.WriteLineError("Can not find the file header.");
                    return false;
                }
                fileVersion = ReadInt();
                if (fileVersion/10 != _owner.Version/10)
                {
                    Logger.WriteLineError("File main version {0} is not matched", fileVersion);
                    return false;
                }
                ReadString();// Product name
                _frameStartTagPostion = ReadLong();
                _traceStartTagPostion = ReadLong();
                return true;
            }

            /// <summary>
            /// Remembers where the tree starts, jumps to the frame and trace sections through the
            /// header offsets, then returns to read the tree, because the tree refers to frames and
            /// traces only by their list position.
            /// </summary>
            public IStoreRecord ReadStoreRecord()
            {
                long readRecordPosition = _stream.Position;
                _stream.Position = _frameStartTagPostion;
                if (!ReadAllFrames())
                {
                    // Frames already copied into shared memory are released before giving up,
                    // skipping the null placeholders.
                    foreach (var frame in _frameList.Where(f => f != null))
                    {
                        _sharedMemory.Free(frame.Address, frame.Length);
                    }
                    _frameList.Clear();
                    return null;
                }
                _stream.Position = _traceStartTagPostion;
                if (!ReadAllTraces())
                {
                    return null;
                }
                _stream.Position = readRecordPosition;
                byte tag = ReadByte();
                if (tag != Tags.RecordStart)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.RecordStart);
                    return null;
                }
                StoreRecord record = new StoreRecord() { Name = ReadString() };
                // When the record's own parameters fail to parse, render records are not read and
                // the next byte is checked against RecordEnd.
                if (ReadParameters(record))
                {
                    if (!ReadRenderRecords(record))
                    {
                        return null;
                    }
                }
                tag = ReadByte();
                if (tag != Tags.RecordEnd)
                {
                    Logger.WriteLineError("Can not find the tag:{0}.", Tags.RecordEnd);
                    return null;
                }

                return record;
            }

            /// <summary>
            /// The file ends with the string "#" written by WriteEnd: a 4-byte length plus 2 UTF-16
            /// bytes, so the check seeks to Length - 6 and reads it back.
            /// </summary>
            public bool ReadEnd()
            {
                byte[] endBytes = Encoding.Unicode.GetBytes("#");
                int totalLength = sizeof(int) + endBytes.Length;
                _stream.Position = _stream.Length - totalLength;
                string end = ReadString();
                if (end != "#")
                {
                    Logger.WriteLineError("Can not find the tag: #.");
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Drops the frame and trace lists and calls Dump on the shared memory.
            /// </summary>
            public void Clear()
            {
                _frameList.Clear();
                _traceList.Clear();
                _sharedMemory.Dump();
            }
        }

        /// <summary>
        /// Byte markers that open and close each section; the reader compares each with the
        /// expected value and fails on any mismatch. The values are stored inside files, so
        /// changing them makes existing files unreadable.
        /// </summary>
        internal class Tags
        {
            public const byte RecordStart = 1;
            public const byte RecordEnd = 2;
            public const byte RenderRecordStart = 3;
            public const byte RenderRecordEnd = 4;
            public const byte RenderCacheStart = 5;
            public const byte RenderCacheEnd = 6;
            public const byte ModeRecordStart = 7;
            public const byte ModeRecordEnd = 8;
            public const byte ProcessingCacheStart = 9;
            public const byte ProcessingCacheEnd = 10;
            public const byte ParameterStart = 11;
            public const byte ParameterEnd = 12;
            public const byte StaticParameter = 13;
            public const byte DynamicParameter = 14;
            public const byte FrameStart = 15;
            public const byte FrameEnd = 16;
            public const byte TraceStart = 17;
            public const byte TraceEnd = 18;
            public const byte FrameIndexStart = 19;
            public const byte FrameIndexEnd = 20;
            public const byte TraceIndexStart = 21;
            public const byte TraceIndexEnd = 22;
        }

        /// <summary>
        /// Emits the layout Reader expects. WriteStart must run first to reserve the two section
        /// offsets; WriteRecord writes the tree while collecting every referenced frame and trace,
        /// then writes those two sections and patches their offsets; WriteEnd closes the file.
        /// </summary>
        private class Writer
        {
            private readonly VrdReadWrite _owner;

            private readonly Stream _stream; // Output stream

            /// <summary>
            /// Frames and traces met while writing the tree are gathered here in visiting order and
            /// written later as the frame and trace sections.
            /// </summary>
            private readonly FrameList _frameList = new FrameList();
            private readonly TraceList _traceList = new TraceList();
            private long _frameStartTagPostion;
            private long _traceStartTagPostion;

            public Writer(VrdReadWrite owner, Stream stream)
            {
                _owner = owner;
                _stream = stream;
            }

            /// <summary>
            /// Writes the UTF-16 byte count and bytes and returns the total written; e.g. "abc" is
            /// 6 bytes, so 10 is returned. Callers add these return values up to build item
            /// lengths.
            /// </summary>
            private int WriteString(string value)
            {
                byte[] bytes = Encoding.Unicode.GetBytes(value);
                WriteInt(bytes.Length);
                _stream.Write(bytes, 0, bytes.Length);
                return (4 + bytes.Length);
            }

            private int WriteInt(int value)
            {
                _stream.Write(BitConverter.GetBytes(value), 0, 4);
                return 4;
            }

            private void WriteLong(long value)
            {
                _stream.Write(BitConverter.GetBytes(value), 0, 8);
            }

            private int WriteDouble(double value)
            {
                _stream.Write(BitConverter.GetBytes(value), 0, 8);
                return 8;
            }

            private int WriteByte(byte value)
            {
                _stream.WriteByte(value);
                return 1;
            }

            /// <summary>
            /// Copies an array of primitives into bytes; elementSize must match the element type,
            /// e.g. 100 doubles with size 8 give 800 bytes.
            /// </summary>
            private byte[] ToBytes(Array array, int elementSize)
            {
                byte[] bytes = new byte[array.Length * elementSize];
                System.Buffer.BlockCopy(array, 0, bytes, 0, bytes.Length);
                return bytes;
            }

            /// <summary>
            /// Writes the byte count then the bytes and returns 4 plus that count;
            /// Reader.ReadShorts and ReadDoubles read the same layout.
            /// </summary>
            private int WriteArray(Array array, int elementSize)
            {
                int writeCount = 0;
                byte[] bytes = ToBytes(array, elementSize);
                writeCount += WriteInt(bytes.Length);
                _stream.Write(bytes, 0, bytes.Length);
                writeCount += bytes.Length;
                return writeCount;
            }

            /// <summary>
            /// Serializes into the cache, which Serialize may replace with a larger array through
            /// the ref argument, then writes the length and the used prefix. The caller must keep
            /// using the returned cache and hand that one back to the pool.
            /// </summary>
            private int WriteBinary(object obj, ref byte[] cache)
            {
                int length = ParameterSerializeUtility.Serialize(obj, ref cache);
                WriteInt(length);
                _stream.Write(cache, 0, length);
                return (4 + length);
            }

            /// <summary>
            /// Writes the name and parameters and, for render caches and mode records, a frame
            /// index block, plus a trace index block for mode records. Every frame and trace listed
            /// is also appended to the writer's lists, so the later sections include everything the
            /// tree references; the value written per entry is the item's Index.
            /// </summary>
            private void WriteObject(IStoreObject obj)
            {
                WriteString(obj.Name);
                WriteParameters(obj);
                if (obj is IStoreRenderCache || obj is IStoreModeRecord)
                {
                    WriteByte(Tags.FrameIndexStart);
                    WriteInt(obj.Frames.Count);
                    foreach (var frame in obj.Frames)
                    {
                        _frameList.Add(frame);
                        WriteInt(frame.Index);
                    }
                    WriteByte(Tags.FrameIndexEnd);
                }
                if (obj is IStoreModeRecord)
                {
                    WriteByte(Tags.TraceIndexStart);
                    WriteInt(obj.Traces.Count);
                    foreach (var trace in obj.Traces)
                    {
                        _traceList.Add(trace);
                        WriteInt(trace.Index);
                    }
                    WriteByte(Tags.TraceIndexEnd);
                }

            }

            /// <summary>
            /// Writes a placeholder length, the frame fields and payload, then seeks back to fill
            /// in the length and returns to the end. For a normal 1000-byte frame the stored length
            /// is 1 + 8 + 4 + 1000 = 1013, excluding the 4-byte prefix.
            /// </summary>
            private void WriteFrame(IStoreFrame frame, ref byte[] cache)
            {
                long tagPosition = _stream.Position;
                int length = 0;
                WriteInt(length);
                var lineFrame = frame as IStoreLineFrame;
                length += (lineFrame != null) ? WriteByte((byte)FrameDataType.LineFrame) : WriteByte((byte)FrameDataType.Normal);
                length += WriteDouble(frame.Time.Time);
                length += WriteInt(frame.Length);
                if (lineFrame != null)
                {
                    length += WriteInt(lineFrame.LineLength);
                    length += WriteInt(lineFrame.LineCount);
                    length += WriteArray(lineFrame.LineTimeMarks, sizeof(double));
                }

                // Frame data lives in native memory, so it is copied through a managed buffer; the
                // buffer is swapped for a larger rented one when a frame exceeds it.
                if (cache.Length < frame.Length)
                {
                    ArrayCache.Byte.Return(cache);
                    cache = ArrayCache.Byte.Rent(frame.Length);
                }
                System.Runtime.InteropServices.Marshal.Copy(frame.Address, cache, 0, frame.Length);
                _stream.Write(cache, 0, frame.Length);

                length += frame.Length;
                long endPosition = _stream.Position;
                _stream.Position = tagPosition;
                WriteInt(length);
                _stream.Position = endPosition;
            }

            /// <summary>
            /// Uses the same patched-length scheme as WriteFrame, covering the trace type, mask,
            /// samples as shorts and times as doubles.
            /// </summary>
            private void WriteTrace(IStoreTrace trace)
            {
                long tagPosition = _stream.Position;
                int length = 0;
                WriteInt(length);
                length += WriteString(trace.Type);
                length += WriteInt(trace.TraceMask);
                length += WriteArray(trace.TraceData, sizeof(short));
                length += WriteArray(trace.TraceTimes, sizeof(double));
                long endPosition = _stream.Position;
                _stream.Position = tagPosition;
                WriteInt(length);
                _stream.Position = endPosition;
            }

            /// <summary>
            /// Writes one length-prefixed entry with the full name, time and serialized value, the
            /// structure Reader.ReadParameters walks. Failures are logged together with the
            /// parameter and rethrown, which aborts the whole write.
            /// </summary>
            private void WriteParameter(IStoreParameter parameter, ref byte[] cache)
            {
                try
                {
                    var tagPostion = _stream.Position;
                    int length = 0;
                    WriteInt(length);
                    length += WriteString(parameter.FullName);
                    length += WriteDouble(parameter.Time.Time);
                    length += WriteBinary(parameter.Param, ref cache);
                    var endPostion = _stream.Position;
                    _stream.Position = tagPostion;
                    WriteInt(length);
                    _stream.Position = endPostion;
                }
                catch (Exception e)
                {
                    Logger.WriteLineError("WriteParameter {0} -{1} failed, ex:{2}", parameter.FullName, parameter.Param, e);
                    throw;
                }

            }

            /// <summary>
            /// Only parameters with a non-null value are written, and the count written is that
            /// filtered count so the reader expects exactly as many entries; an object with none
            /// still gets an empty ParameterStart/ParameterEnd pair.
            /// </summary>
            private void WriteParameters(IStoreObject obj)
            {
                WriteByte(Tags.ParameterStart);
                var validParameters = obj.Params.Where(x => x.Param != null).ToArray();
                if (validParameters.Length == 0)
                {
                    Logger.WriteLineWarning("No parameter for object {{0}}", obj);
                }
                WriteInt(validParameters.Length);
                // One cache is rented per object and passed by reference through WriteParameter,
                // so whichever array it ends up as is the one returned.
                var cache = ArrayCache.Byte.Rent(ReadWriteCacheSize);
                foreach (var p in validParameters)
                {
                    WriteParameter(p, ref cache);
                }
                ArrayCache.Byte.Return(cache);
                WriteByte(Tags.ParameterEnd);
            }

            /// <summary>
            /// Writes FrameStart, the number of collected frames, each frame, and FrameEnd; this
            /// order is the order in which Reader rebuilds its frame list.
            /// </summary>
            private void WriteFrames()
            {
                Logger.WriteLineInfoIf(_debugWrite, "VrdReadWrite.WriteFrames start. total:{0}", _frameList.Count);
                WriteByte(Tags.FrameStart);
                if (!_frameList.Any())
                {
                    Logger.WriteLineWarning("No frames");
                }
                WriteInt(_frameList.Count);
                var cache = ArrayCache.Byte.Rent(ReadWriteCacheSize);
                foreach (var frame in _frameList)
                {
                    WriteFrame(frame, ref cache);
                }
                ArrayCache.Byte.Return(cache);
                WriteByte(Tags.FrameEnd);
                Logger.WriteLineInfoIf(_debugWrite, "VrdReadWrite.WriteFrames end. ");
            }

            /// <summary>
            /// Writes the collected traces in the same way; Reader rebuilds its trace list in this
            /// order.
            /// </summary>
            private void WriteTraces()
            {
                WriteByte(Tags.TraceStart);

                if (!_traceList.Any())
                {
                    Logger.WriteLineWarning("No trace");
                }
                WriteInt(_traceList.Count);
                foreach (var trace in _traceList)
                {
                    WriteTrace(trace);
                }
                WriteByte(Tags.TraceEnd);
            }

            /// <summary>
            /// Walks the tree depth first: record, its render records, each render record's caches
            /// and mode records, and each mode record's processing caches, with a tag pair and a
            /// count around every list. After RecordEnd it patches the header offsets and writes
            /// the frame and then the trace section.
            /// </summary>
            public void WriteRecord(IStoreRecord record)
            {
                WriteByte(Tags.RecordStart);
                WriteObject(record);

                WriteByte(Tags.RenderRecordStart);
                WriteInt(record.RenderRecords.Count);
                foreach (var renderRecord in record.RenderRecords)
                {
                    Logger.WriteLineInfoIf(_debugWrite, "VrdReadWrite.RenderRecord({0}) start", renderRecord);
                    WriteObject(renderRecord);
                    WriteByte(Tags.RenderCacheStart);
                    WriteInt(renderRecord.RenderCaches.Count);
                    foreach (var renderCache in renderRecord.RenderCaches)
                    {
                        Logger.WriteLineInfoIf(_debugWrite, "VrdReadWrite.RenderCache({0}) start", renderCache);
                        WriteObject(renderCache);
                    }
                    WriteByte(Tags.RenderCacheEnd);
                    WriteByte(Tags.ModeRecordStart);
                    WriteInt(renderRecord.ModeRecords.Count);
                    foreach (var modeRecord in renderRecord.ModeRecords)
                    {
                        Logger.WriteLineInfoIf(_debugWrite, "VrdReadWrite.ModeRecord({0}) start", modeRecord);
                        WriteObject(modeRecord);
                        WriteByte(Tags.ProcessingCacheStart);
                        WriteInt(modeRecord.ProcessingCaches.Count);
                        foreach (var processingCache in modeRecord.ProcessingCaches)
                        {
                            WriteObject(processingCache);
                        }
                        WriteByte(Tags.ProcessingCacheEnd);
                    }
                    WriteByte(Tags.ModeRecordEnd);
                }
                Logger.WriteLineInfoIf(_debugWrite, "VrdReadWrite.RenderRecords end");
                WriteByte(Tags.RenderRecordEnd);

                WriteByte(Tags.RecordEnd);

                // The frame section starts right after the tree; its offset goes into the slot
                // reserved by WriteStart, then the stream returns to the end to continue.
                var endTagPostion = _stream.Position;
                _stream.Position = _frameStartTagPostion;
                WriteLong(endTagPostion);
                _stream.Position = endTagPostion;
                WriteFrames();

                // The trace section follows the frames, and its offset is patched into the second
                // header slot the same way.
                var endTraceTagPostion = _stream.Position;
                _stream.Position = _traceStartTagPostion;
                WriteLong(endTraceTagPostion);
                _stream.Position = endTraceTagPostion;
                WriteTraces();
            }

            /// <summary>
            /// Writes the identification string, Version, a product name from settings with a
            /// fallback, and two 8-byte zero placeholders whose positions are remembered for
            /// WriteRecord to fill.
            /// </summary>
            public void WriteStart()
            {
                WriteString("VINNOVRD");
                WriteInt(_owner.Version);
                string product = ResourceManager.GetValue<string>("SystemSettings", "ProductName", "ALSAREN60");
                WriteString(product);
                _frameStartTagPostion = _stream.Position;
                WriteLong(0);
                _traceStartTagPostion = _stream.Position;
                WriteLong(0);
            }

            /// <summary>
            /// The trailing "#" string is what Reader.ReadEnd looks for in the last six bytes.
            /// </summary>
            public void WriteEnd()
            {
                WriteString("#");
            }

            public void Clear()
            {
                _frameList.Clear();
                _traceList.Clear();
            }

            /// <summary>
            /// Write logging is off by default; the outer Write methods check the same flag.
            /// </summary>
            internal static bool _debugWrite = false;
        }

        /// <summary>
        /// Render records with more parameters than this take the bulk paths in BuildRecord and
        /// BuildStoreRecord.
        /// </summary>
        private const int ParamOptimizeThreshold = 3000;
        /// <summary>
        /// Starting size in bytes of the rented arrays used for parameter values and frame
        /// payloads.
        /// </summary>
        private const uint ReadWriteCacheSize = 4096000u;
        /// <summary>
        /// Parameters that get separate treatment on large render records: deferred to
        /// FastRestoreParams when restoring, and dropped before the first stored tissue frame when
        /// saving.
        /// </summary>
        private static readonly HashSet<RecordParams> ParamsNeedSpecialHandle = new HashSet<RecordParams>()
        {
            RecordParams.RawInput_HistoryDataBase,
        };

        /// <summary>
        /// Enables a log line for every parameter restored by RestoreParam.
        /// </summary>
        private static bool _debugRestoreParam = false;

        /// <summary>
        /// Optional external converter for category names and for frame data of older files; when
        /// it is null, DoConvertVFusionModes runs instead.
        /// </summary>
        internal static IDataConverter Converter;

        /// <summary>
        /// 63 consecutive parameter ids starting at URM_Binary_ParameterSet_Enable, filled from
        /// other ids in RestoreModeRecordData.
        /// </summary>
        private static readonly RecordParams[] NeedResetUrmParameters = Enumerable.Range(0, 63)
            .Select(offset => RecordParams.URM_Binary_ParameterSet_Enable + offset)
            .ToArray();

        #region interface 

        /// <summary>
        /// Builds the store record for the given intervals and writes it either straight to the
        /// file or through an AsyncFileWriter; only the background path returns a non-null writer.
        /// Errors are logged and give null, except VolumeNotReadyException, which reaches the
        /// caller.
        /// </summary>
        public IAsyncWriter Write(string filePath, Record record, TimeInterval intervalRecord, TimeInterval intervalFrames, TimeInterval intervalTrace)
        {
            Logger.WriteLineInfoIf(Writer._debugWrite, "VrdReadWrite.Write(file: {0}. Record:{1}, frames:{2}, traces:{3})", filePath, intervalRecord, intervalFrames, intervalTrace);
            IStoreRecord storeRecord = null;
            IAsyncWriter asyncWriter = null;
            try
            {
                storeRecord = BuildStoreRecord(record, intervalRecord, intervalFrames, intervalTrace, false);
                Logger.WriteLineInfoIf(Writer._debugWrite, "VrdReadWrite.BuildStoreRecord done");
                if (storeRecord == null) return null;

                // Total frame bytes over all mode records decide whether the save runs in the
                // background.
                long memorySize = (from renderRecord in storeRecord.RenderRecords
                                   from modeRecord in renderRecord.ModeRecords
                                   from frame in modeRecord.Frames
                                   select (long)frame.Length).Sum();
                long asyncStore = ResourceManager.GetValue<long>("IO", "AsyncStoreVrdIfLargerThan", -1L);
                // The setting is in megabytes and is shifted by 20 bits into bytes; e.g. 100 gives
                // 104,857,600. A value of zero or below turns background saving off.
                if (asyncStore > 0 && memorySize > (asyncStore << 20))
                {
                    const double compressRatio = 1.1;
                    const double spareRatio = 1.5;
                    long nativeArraySize = (from renderRecord in storeRecord.RenderRecords
                                            from modeRecord in renderRecord.ModeRecords
                                            from parameter in modeRecord.Params
                                            select parameter.Param).OfType<RecordNativeArray>().Sum(x => (long)x.Length);
                    // The buffer estimate is the larger of 1.5 × frame bytes and 1.1 × (frame
                    // bytes + native-array parameter bytes); e.g. 200 MB of frames and 50 MB of
                    // arrays give max(300, 275) = 300 MB.
                    var needSize = (long)Math.Max(memorySize * spareRatio, (memorySize + nativeArraySize) * compressRatio);
                    asyncWriter = new AsyncFileWriter(this, storeRecord, filePath, needSize);
                }
                else
                {
                    using (AlsarenFileStream fileStream = new AlsarenFileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        Write(storeRecord, fileStream);
                    }
                }
            }
            catch (VolumeNotReadyException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("Write failed, ex:{0}", ex);
                return null;
            }
            finally
            {
                // The store record is cleared on every path; the async writer has already copied
                // everything into its own buffer in its constructor, so this does not affect the
                // pending file write.
                storeRecord?.Clear(false);
            }
            return asyncWriter;
        }

        #endregion


        #region Read/Write on storeRecord

        /// <summary>
        /// Read with filePath
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="clientId"></param>
        /// <param name="record"></param>
        /// <returns></returns>
        public bool Read(string filePath, object clientId, out Record record)
        {
            // Reads the file into a store record, converts older V-fusion layouts, builds the
            // Record and tells it reading finished; any exception, including one rethrown from
            // parameter parsing, becomes false.
            Logger.WriteLineVerbose("Read vrd start.");
            record = null;
            IStoreRecord storeRecord = null;
            try
            {
                // Opened for reading with a 64 KB buffer while others may still read; the file is
                // closed before the Record is built because everything needed is in memory by
                // then.
                using (AlsarenFileStream fileStream = new AlsarenFileStream(filePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, 65536, FileOptions.None))
                {
                    if (!Read(fileStream, out storeRecord))
                    {
                        return false;
                    }
                }
                Logger.WriteLineInfoIf(Reader._debugRead, "VrdReadWrite.BuildRecord start");
                ConvertVFusionModes(storeRecord);
                record = BuildRecord(clientId, storeRecord, false);
                Logger.WriteLineInfoIf(Reader._debugRead, "VrdReadWrite.BuildRecord end");
                record.ReadFromFileFinished(filePath, true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("Read failed, ex:{0}", ex);
                return false;
            }
            finally
            {
                // Clearing the store record and dumping shared memory run on success and failure
                // alike.
                storeRecord?.Clear(true);
                StoreObjectBase.SharedMemory.Dump();
                Logger.WriteLineVerbose("Read vrd end.");
            }
        }

        /// <summary>
        /// Runs the same building step as a file save but with forceCopyFrame, so frame data is
        /// copied into shared memory instead of pointing at live buffers.
        /// </summary>
        public void WriteToData(Record record, TimeInterval intervalRecord, TimeInterval intervalFrames, TimeInterval intervalTrace, out IStoreRecord storeRecord)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            storeRecord = BuildStoreRecord(record, intervalRecord, intervalFrames, intervalTrace, true);
        }

        /// <summary>
        /// only4Snapshot is passed to RestoreModeRecordData, where it thins long frame sequences.
        /// </summary>
        public void ReadFromData(IStoreRecord storeRecord, out Record record, bool only4Snapshot)
        {
            if (storeRecord == null) throw new ArgumentNullException(nameof(storeRecord));
            _fileVersion = Version; // a snapshot is in this version, not in that of the last file read
            ConvertVFusionModes(storeRecord);
            record = BuildRecord(null, storeRecord, only4Snapshot);
        }
        #endregion

        #region Restore from IStoreRecord

        /// <summary>
        /// Applies one stored parameter to a data model; null values are ignored. A nonzero
        /// category sends the value to that category, while category 0 values are set directly
        /// apart from a few names with special handling.
        /// </summary>
        private void RestoreParam(IStoreParameter param, IStoreObject source, DataModelBase dest)
        {
            var time = param.Time;
            object value = param.Param;
            ParamCategoryEnum category = 0;
            if (param.Param != null)
            {
                var name = param.Name;
                category = param.Category;
                Logger.WriteLineInfoIf(_debugRestoreParam, "RestoreParam {0}:{1}. type:{2}", param, param.Param, dest.GetType().Name);
                if (category != 0)
                {
                    dest.SetParameter(category, name, value, time);
                }
                else
                {
                    if (name == RecordParams.RawInput_3DData ||
                        name == RecordParams.RawInput_3DSpatialData)
                    {
                        //ModeRecordData will be restored separately.
                    }
                    else if (name == RecordParams.RawInput_2DLineDensityTimes)
                    {
                    }
                    else if (name == RecordParams.RawInput_SampleType)
                    {
                        // The sample type belongs to a processing cache: dest itself when it is
                        // one, otherwise the mode record's RawInput.
                        ProcessingCache processingCache = dest as ProcessingCache ?? ((ModeRecord)dest).RawInput;
                        processingCache.SetParameter(name, value, time);
                    }
                    else if (name == RecordParams.TransducerName)
                    {
                        // One specific transducer name from files older than version 17 is renamed
                        // when the product setting asks for it.
                        if (ResourceManager.GetValue<bool>("Product-GeneralSpecification", "ChangeProbeNameToS1-8CM", false) && value is string && (string)value == "Convex_S1-8C" && FileVersion < 17)
                        {
                            value = "Convex_S1-8CM";
                        }
                        dest.SetParameter(name, value, time);
                    }
                    else if (name == RecordParams.EndPointSearch_SubSampleCount)
                    {
                        // This value is restored under the _Current id rather than under its own.
                        dest.SetParameter(RecordParams.EndPointSearch_SubSampleCount_Current, value, time);
                    }
                    else
                    {
                        dest.SetParameter(name, value, time);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the last non-null vector alignment entry as the value and its time, logging a
        /// warning when earlier entries disagree; returns false and leaves both ref values
        /// untouched when there is none.
        /// </summary>
        private bool RestoreVectorAlignment(IStoreObject storeObject, ref int vectorAlignment, ref TimeStamp time)
        {
            var vectorAlignments = storeObject.Params.Where(x => x.Name == RecordParams.RawInput_VectorAlignment && x.Param != null).ToList();
            if (vectorAlignments.Count > 0)
            {
                var lastAlign = vectorAlignments[vectorAlignments.Count - 1];
                vectorAlignment = Convert.ToInt32(lastAlign.Param);
                time = lastAlign.Time;
                for (int i = 0; i < vectorAlignments.Count - 1; i++)
                {
                    var item = vectorAlignments[i];
                    if (Convert.ToInt32(item.Param) != vectorAlignment)
                    {
                        Logger.WriteLineWarning("Conflict vector alignment in {0}.", storeObject);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds one ModeRecord from a stored mode record: decides whether to restore it at all,
        /// creates it with the matching mode type, applies parameters and additional inputs, then
        /// fills either the trace channels or a frame buffer from the stored data.
        /// </summary>
        private void RestoreModeRecordData(IStoreModeRecord storeModeRecord, RenderRecord renderRecord, bool only4Snapshot)
        {
            var record = renderRecord.GetRecord();
            // Private records are restored only for data versions from a threshold on and only
            // when they are a trace or a time-motion record with PWV active; public Trace records
            // are skipped from another data version on.
            if (storeModeRecord.IsPrivate)
            {
                int acqVersion = record.GetDirectValue<int>(RecordParams.B_TissueDataVersion, 0, true);
                bool isTrm = storeModeRecord.Name == N.TM && record.GetParameter<bool>(RecordParams.M_TM_PWVActive, false);
                if (acqVersion < 14163 ||
                    !(isTrm ||
                    storeModeRecord.Name == N.Trace)) // Only need to restore private trace & trace motion 
                {
                    return;
                }
            }
            else
            {
                int acqVersion = record.GetDirectValue<int>(RecordParams.B_TissueDataVersion, 0, true);
                if (acqVersion >= 20010 && storeModeRecord.Name == N.Trace)
                {
                    return;
                }
            }
            var pm = string.Empty;
            // The URM parameter name, or the pre-associated name when the first is missing or
            // null, selects the concrete mode type together with the record name.
            var pmParam = storeModeRecord.Params.FirstOrDefault(x => x.Category == ParamCategoryEnum.Urm && x.Name == RecordParams.URM_ParameterName);
            if (pmParam?.Param == null)
            {
                pmParam = storeModeRecord.Params.FirstOrDefault(x => x.Category == ParamCategoryEnum.Urm && x.Name == RecordParams.URM_PreAssocParameter);
            }
            if (pmParam != null && pmParam.Param != null)
            {
                pm = pmParam.Param.ToString();
            }

            var modeType = ModeType.GetModeTypeFromName(storeModeRecord.Name, pm);
            ModeRecord modeRecord = record.CreateModeRecord(AcqStreamId.Undefined, modeType, renderRecord, false);
            var rawInput = modeRecord.RawInput;

            if (storeModeRecord.Name == N.Trace)
            {
                rawInput.SetParameter(RecordParams.RawInput_SampleType, (int)SampleTypeEnum.TraceFromAcq, TimeStamp.StaticTime);
            }

            // Grid sizes are collected over time instead of being applied as parameters, and are
            // looked up later per frame or line time.
            TimeVector<IVector3D> gridSizes = new TimeVector<IVector3D>(20);
            List<IStoreParameter> serialImages = new List<IStoreParameter>();
            bool parseTrace = true;
            foreach (IStoreParameter param in storeModeRecord.Params)
            {
                if (param.Name == RecordParams.RawInput_GridSize)
                {
                    gridSizes.Insert((IVector3D)param.Param, param.Time, ValueInsertRuleEnum.RemoveEqual);
                }
                else if (param.Name == RecordParams.RawInput_UrmSubBaseImages && storeModeRecord.AdditionalInputs.Count > 0)
                {
                    // These are held back and applied after the other parameters, and only when no
                    // original-frame parameter was met.
                    serialImages.Add(param);
                }
                else if (param.Name == RecordParams.B_OriginalFrame)
                {
                    // An original-frame parameter is neither restored nor lets the held-back
                    // images through.
                    parseTrace = false;
                }
                else
                {
                    RestoreParam(param, storeModeRecord, modeRecord);
                }
            }
            // For data older than a version threshold (a missing version counts as 20030, i.e. not
            // older) that has the input enable flag but lacks the binary one,
            // NeedResetUrmParameters are filled from the ids 10000 below them, both uncategorized
            // and in the Urm category.
            bool recordGetBinaryParameter = modeRecord.Record.GetDirectValue<int>(RecordParams.B_TissueDataVersion, 20030, true) < 20030 &&
                                            storeModeRecord.Params.FirstOrDefault(x => x.Name == RecordParams.URM_Input_ParameterSet_Enable)?.Param is bool;
            bool binaryGetBinaryParameter = storeModeRecord.Params.FirstOrDefault(x => x.Name == RecordParams.URM_Binary_ParameterSet_Enable)?.Param is bool;

            if (recordGetBinaryParameter && !binaryGetBinaryParameter)
            {
                foreach (var parameter in NeedResetUrmParameters)
                {
                    modeRecord.TryGetParameter<object>(0, parameter - 10000, out object paramValue);
                    if (paramValue != null) modeRecord.SetParameter(ParamCategoryEnum.BuiltIn, parameter, paramValue);
                    modeRecord.TryGetParameter<object>(ParamCategoryEnum.Urm, parameter - 10000, out object paramUrmValue);
                    if (paramUrmValue != null) modeRecord.SetParameter(ParamCategoryEnum.Urm, parameter, paramUrmValue);
                }
            }
            if (parseTrace)
            {
                foreach (IStoreParameter param in serialImages)
                {
                    RestoreParam(param, storeModeRecord, modeRecord);
                }
            }
            // Additional inputs are sized to the stored count, and each gets its callback id and
            // dynamic parameters.
            modeRecord.ResetAdditionalInputs(storeModeRecord.AdditionalInputs.Count);
            for (int i = 0; i < modeRecord.AdditionalInputs.Count; i++)
            {
                var storeGeoParam = storeModeRecord.AdditionalInputs[i];
                modeRecord.AdditionalInputs[i].AcqCallbackId = storeGeoParam.DataId;
                foreach (var storeDynParam in storeGeoParam.Params)
                {
                    modeRecord.AdditionalInputs[i].Update(storeDynParam.Name, storeDynParam.Param, storeDynParam.Time);
                }
            }
            // Parameter restore is closed and the callback cache built over the whole time axis
            // before any data is inserted.
            modeRecord.ParamRestoreComplete();

            modeRecord.MakeCallbackCache(TimeInterval.WholeTimeAxis);

            bool isMode2D = modeRecord.Kind() == ModeType.Tissue2D;
            if (isMode2D)
            {
                modeRecord.SetParameter(RecordParams.B_2D_Line_Density_Last, modeRecord.GetParameter<int>(RecordParams.B_2D_Line_Density, TimeStamp.LastTime));
            }

            // Without a known sample type no data is restored and SetRecallValidTo is not reached.
            int sampleType = rawInput.GetParameter<int>(RecordParams.RawInput_SampleType, (int)SampleTypeEnum.Unknown);
            if (sampleType == (int)SampleTypeEnum.Unknown)
                return;
            rawInput.SetSampleType((SampleTypeEnum)sampleType);
            int sampleSize = rawInput.GetSampleSize();

            // Trace path: one line buffer whose vectors hold a short per trace channel, so
            // sampleSize is scaled by the number of stored traces; e.g. a sample size of 2 with
            // three traces gives 6 bytes per vector.
            if (modeRecord.IsTrace() && storeModeRecord.Traces.Any())
            {
                sampleSize *= storeModeRecord.Traces.Count;

                int channel = 0;
                var storeTrace = storeModeRecord.Traces[0];
                TimeStamp firstTime = new TimeStamp(storeTrace.StartTime);

                var lineBuffer = rawInput.GetLineBuffer();
                if (lineBuffer == null)
                {
                    lineBuffer = new LineBuffer(rawInput);
                    lineBuffer.AllocateVectors(storeTrace.TraceTimes, sampleSize);
                }
                modeRecord.RemoveParameter(ParamCategoryEnum.BuiltIn, RecordParams.RawInput_RawLineIncrement);

                // The frame rate is the reciprocal of the first trace's time increment; e.g. an
                // increment of 0.002 gives 500.
                var traceFrequency = 1.0 / storeTrace.TimeIncrement;
                rawInput.SetParameter(DMParam.FrameRateChange, traceFrequency, firstTime);

                VectorContainer container = new VectorContainer();
                TimeInterval interval = new TimeInterval(TimeStamp.FirstTime, TimeStamp.LastTime);
                if (lineBuffer.GetVectors(interval, container, IntervalHandlingEnum.InsideInterval, GeomChangeEnum.IgnoreGeomChanges))
                {
                    foreach (IStoreTrace storeTraceData in storeModeRecord.Traces)
                    {
                        // Channel slots are fixed: ECG 0, CardiacSounds 1, PulseTrace 2; other
                        // trace types are not restored.
                        if (storeTraceData.Type == "ECG")
                        {
                            channel = 0;
                        }
                        else if (storeTraceData.Type == "PulseTrace")
                        {
                            channel = 2;
                        }
                        else if (storeTraceData.Type == "CardiacSounds")
                        {
                            channel = 1;
                        }
                        else continue;
                        var trace = record.addTrace(channel, storeTraceData.Type);
                        for (int index = 0; index < container.Count; index++)
                        {
                            // Each vector receives the trace sample with the same index, written
                            // as a short at the channel's slot.
                            WriteShortValue(channel, container[index].address, storeTraceData.TraceData[index]);
                        }
                        // The stored mask packs trigger bits in the low 16 bits and the trace mask
                        // in the high 16, as StoreModeRecordData builds it; e.g. 0x00030005 has
                        // bit 0x04 set in its low half, so the Frame trigger is set, and a trace
                        // mask of 3.
                        int value = storeTraceData.TraceMask;
                        short traceMask = (short)(value);
                        if (trace.Type() == "ECG")
                        {
                            trace.SetTrigBit(0, "RWave");
                            if ((traceMask & 0x04) != 0) trace.SetTrigBit(2, "Frame");
                        }
                        trace.SetTraceMask((short)(value >> 16));
                    }
                }

                // Trigger points of the ECG trace, when there is one, are computed after all
                // channels are filled.
                var ecgTrace = record.GetTrace("ECG");
                ecgTrace?.CalculateTrigPointCache(lineBuffer);
            }
            else
            {
                // Frame path: frames go into a new frame buffer that keeps at least as many copies
                // as the mode record has input ids.
                FrameBuffer frameBuffer = new FrameBuffer(rawInput, true, false)
                                          {
                                              MinimumCopyCount = modeRecord.GetTotalInputIds().Count
                                          };
                // Defaults to LittleEndian when no alignment parameter is stored; only a stored
                // NoAlignment avoids the repacking branch below.
                int vectorAlignment = (int) VectorAlignmentEnum.LittleEndian;
                TimeStamp time = TimeStamp.StaticTime;
                RestoreVectorAlignment(storeModeRecord, ref vectorAlignment, ref time);

                var firstFrame = storeModeRecord.Frames.FirstOrDefault();
                // A line frame is one block of LineCount lines spaced LineLength bytes apart,
                // split here into one inserted frame per line.
                if (firstFrame is IStoreLineFrame lineFrame)
                {
                    var alloc = record.Allocator;
                    for (int i = 0; i < lineFrame.LineCount; i++)
                    {
                        IntPtr address = lineFrame.Address + i * lineFrame.LineLength;
                        time = new TimeStamp(lineFrame.LineTimeMarks[i]);
                        IVector3D gridSize = gridSizes.At(time).Element;
                        // Each line must hold samples × sample size × beams bytes, with beams
                        // counted as at least 1; e.g. 512 samples of 2 bytes need 1024 bytes. A
                        // line needing more than LineLength is skipped.
                        long requiredLength = (long)gridSize.Samples * sampleSize * Math.Max(1, gridSize.Beams);
                        if (requiredLength < 0 || requiredLength > lineFrame.LineLength)
                        {
                            Logger.WriteLineError("DebugBreak at RestoreModeRecordData, calculated frame size is larger than store value.");
                            Debugger.Break();
                            continue;
                        }
                        int length = (int)requiredLength;

                        // Line data is copied into memory from the record's allocator, so the
                        // inserted frame no longer depends on the stored block.
                        IntPtr temp = alloc.Allocate(length);
                        Memory.NativeMemory.Copy(temp, address, length);
                        int key = lineFrame.DataId;
                        var frame = frameBuffer.InsertFrame(time, temp, length, gridSize, sampleSize, (SampleTypeEnum)sampleType);
                        if (modeRecord.TryGetParameter(key, RecordParams.B_SAngle, out double startAngle, TimeStamp.LastTime))
                        {
                            frame.SetSAngle(startAngle, key);
                        }
                        frame.ProcessLevel = 0;
                    }
                    frameBuffer.Discontinue.CalculateDiscontinuities();
                }
                else if (firstFrame != null)
                {
                    var alloc = record.Allocator;
                    int frameCount = storeModeRecord.Frames.Count;

                    var lastTime = storeModeRecord.Frames[frameCount - 1].Time;
                    var firstTime = storeModeRecord.Frames[0].Time;
                    // Snapshots spanning more than 4 time units keep only frames within 1.5 of the
                    // first or the last one; e.g. from 0 to 10, frames up to 1.5 and from 8.5 on
                    // survive.
                    bool replayMView = only4Snapshot && lastTime - firstTime > 4;

                    for (int i = 0; i < frameCount; i++)
                    {
                        firstFrame = storeModeRecord.Frames[i];
                        if (replayMView)
                        {
                            var keepFrame = firstFrame.Time - firstTime < 1.5 || (lastTime - firstFrame.Time < 1.5);
                            if (!keepFrame)
                                continue;
                        }

                        bool vectorCopied = true;
                        time = firstFrame.Time;
                        int length = firstFrame.Length;
                        IntPtr address = firstFrame.Address;
                        var gridSize = gridSizes.At(time).Element;
                        // Aligned vectors are repacked tightly: the source spans increment ×
                        // (beams − 1) + expected bytes, the target expected × beams. E.g. 500-byte
                        // vectors at an increment of 512 over 128 beams span 65,524 bytes and pack
                        // into 64,000; sizes that do not fit the stored length skip the frame.
                        if ((VectorAlignmentEnum) vectorAlignment != VectorAlignmentEnum.NoAlignment)
                        {
                            if (gridSize.Dim == 3)
                            {
                                throw new NotSupportedException(@"3D volume data is not supported to change VectorAlignment.");
                            }
                            int expectedSize = gridSize.Samples * sampleSize;
                            int vectorIncrement = DataPostProcess.VectorIncrementFromSize(expectedSize, (VectorAlignmentEnum)vectorAlignment);
                            long sourceLength = gridSize.Beams > 0 ? (long)vectorIncrement * (gridSize.Beams - 1) + expectedSize : 0;
                            long targetLength = (long)expectedSize * Math.Max(1, gridSize.Beams);
                            if (expectedSize < 0 || vectorIncrement < 0 || sourceLength > length || targetLength > int.MaxValue)
                            {
                                Logger.WriteLineError("RestoreModeRecordData, calculated frame size is larger than store value.");
                                continue;
                            }
                            length = (int)targetLength;
                            IntPtr temp = alloc.Allocate(length);
                            Frame.CopyData(temp, expectedSize, address, vectorIncrement, gridSize.Beams);
                            address = temp;
                        }
                        else
                        {
                            // Unaligned data keeps the stored address; a StoreFrame that did not
                            // allocate its data gives a frame without the AllocatedData flag.
                            firstFrame.ResetAddress();

                            StoreFrame storeFrame = firstFrame as StoreFrame;
                            if (storeFrame != null && !storeFrame.Allocated)
                            {
                                vectorCopied = false;
                            }
                        }
                        int key = firstFrame.DataId;
                        var frame = frameBuffer.InsertFrame(time, address, length, gridSize, sampleSize, (SampleTypeEnum)sampleType);
                        frame.Set(FrameFlagsEnum.AllocatedData, vectorCopied);

                        if (modeRecord.TryGetParameter(key, RecordParams.B_SAngle, out double startAngle, TimeStamp.LastTime))
                        {
                            frame.SetSAngle(startAngle, key);
                        }
                        frame.ProcessLevel = 0;
                        // Frames saved at the IOData stage come back with process level 1 and the
                        // rest with 0, the reverse of how StoreModeRecordData chose the stage.
                        if (firstFrame.Stage == PostProcessingStage.IOData)
                        {
                            frame.ProcessLevel = 1;
                        }
                    }
                    frameBuffer.Discontinue.CalculateDiscontinuities();
                }
            }
            // Marks the recall validity once all data is in; the early returns above skip this.
            modeRecord.SetRecallValidTo();
        }

        /// <summary>
        /// Creates the Record, restores its parameters, then for each public render record its
        /// parameters and mode records, and finally decides whether the image cache should be
        /// stored.
        /// </summary>
        private Record BuildRecord(object clientId, IStoreRecord storeRecord, bool only4Snapshot)
        {
            Record record = new Record();
            foreach (IStoreParameter param in storeRecord.Params)
            {
                RestoreParam(param, storeRecord, record);
            }
            foreach (IStoreRenderRecord storeRenderRecord in storeRecord.RenderRecords)
            {
                if (storeRenderRecord.IsPrivate)
                {
                    continue;
                }
                RenderRecord renderRecord = new RenderRecord(true);
                record.AddRenderRecord(renderRecord);
                Logger.WriteLineInfoIf(Reader._debugRead, "VrdReadWrite.BuildRenderRecord start");
                List<IStoreParameter> toRestoreBulkParams = null;
                // Large render records restore most parameters one by one but collect the
                // special-handle ones of the default category for a single FastRestoreParams call
                // after the loop.
                if (storeRenderRecord.Params.Count > ParamOptimizeThreshold)
                {
                    toRestoreBulkParams = new List<IStoreParameter>(storeRenderRecord.Params.Count);
                    foreach (var renderBulkParam in storeRenderRecord.Params)
                    {
                        if (ParamsNeedSpecialHandle.Contains(renderBulkParam.Name) &&
                            ParameterCollection.IsDefaultCategory(renderBulkParam.Category))
                        {
                            toRestoreBulkParams.Add(renderBulkParam);
                        }
                        else
                        {
                            RestoreParam(renderBulkParam, storeRenderRecord, renderRecord);
                        }
                    }
                }
                else
                {
                    foreach (IStoreParameter param in storeRenderRecord.Params)
                    {
                        RestoreParam(param, storeRenderRecord, renderRecord);
                    }
                }

                if (toRestoreBulkParams != null)
                {
                    renderRecord.FastRestoreParams(toRestoreBulkParams);
                }

                renderRecord.ParamRestoreComplete();
                Logger.WriteLineInfoIf(Reader._debugRead, "VrdReadWrite.BuildModeRecord start");
                Indexable<IStoreModeRecord> validModeRecords = storeRenderRecord.ModeRecords;
                // When the first mode record is a Trace, the list is narrowed by
                // GetValidTraceRecord before restoring.
                if (validModeRecords.Count > 0 &&
                    validModeRecords[0].Name == N.Trace)
                {
                    validModeRecords = GetValidTraceRecord(storeRenderRecord.ModeRecords);
                }
                foreach (IStoreModeRecord storeModeRecord in validModeRecords)
                {
                    RestoreModeRecordData(storeModeRecord, renderRecord, only4Snapshot);
                }
            }

            double startTime = record.GetDirectValue<double>(RecordParams.FIRSTFRAMETIME, TimeStamp.FirstTime, false);
            double endTime = record.GetDirectValue<double>(RecordParams.LastFrameTime, TimeStamp.LastTime, false);
            TimeInterval fileInterval = new TimeInterval(startTime, endTime);
            TimeInterval validRange = record.GetTimeInterval(TimeIntervalType.Union);
            // Heart rate at the file end, defaulting to 60; a magnitude below 0.5 is also replaced
            // by 60 so the division below stays finite.
            double hr = record.GetDirectValue<double>(RecordParams.AcqHeartRate, fileInterval.End, 60.0, true);

            if (Math.Abs(hr) < 0.5)
                hr = 60;
            // The image cache flag is set whenever the file interval is longer than 65 / heart
            // rate; e.g. at 60 that is about 1.08, so a recording 2 units long qualifies.
            if (Math.Abs(fileInterval.Start - validRange.Start) < 0.05 &&
                Math.Abs(fileInterval.End - validRange.End) < 0.05 &&
                fileInterval.Length() > 65.0 / hr)
            {
                record.SetDirectValue(RecordParams.StoreImageCache, true);
            }
            else if (fileInterval.Length() > 65.0 / hr)
            {
                record.SetDirectValue(RecordParams.StoreImageCache, true);
            }

            return record;
        }

        /// <summary>
        /// Looks only at the leading run of Trace records and returns at most two of them: the
        /// first private and the first public one. When that run is empty the input list is
        /// returned as is.
        /// </summary>
        private Indexable<IStoreModeRecord> GetValidTraceRecord(Indexable<IStoreModeRecord> storeModeRecords)
        {
            List<int> privateModeRecords = new List<int>();
            List<int> publicModeRecords = new List<int>();
            IndexableList<IStoreModeRecord> validModeRecords = new IndexableList<IStoreModeRecord>();
            int index = 0;
            foreach (var item in storeModeRecords)
            {
                if (item.Name != N.Trace)
                {
                    break;
                }
                if (item.IsPrivate)
                {
                    privateModeRecords.Add(index);
                }
                else
                {
                    publicModeRecords.Add(index);
                }
                index++;
            }
            if (privateModeRecords.Count > 0)
            {
                validModeRecords.Add(storeModeRecords[privateModeRecords[0]]);
            }
            if (publicModeRecords.Count > 0)
            {
                validModeRecords.Add(storeModeRecords[publicModeRecords[0]]);
            }
            return validModeRecords.Count > 0 ? validModeRecords : storeModeRecords;
        }

        /// <summary>
        /// Writes one short at index channel from the address, i.e. at byte offset 2 × channel;
        /// e.g. channel 2 lands 4 bytes in.
        /// </summary>
        private unsafe void WriteShortValue(int channel, IntPtr intPtr, short value)
        {
            short* sPtr = (short*)intPtr.ToPointer();

            sPtr[channel] = value;
        }

        /// <summary>
        /// Chooses frame storage over line storage: anything that is neither ECG nor time motion, a
        /// non-ECG cache while PWV is active on a record of a recent version, and the PwvTm mode
        /// type all count as 2D.
        /// </summary>
        private bool Is2DFrame(ProcessingCache processingCache)
        {
            if (!processingCache.IsEcg() && !processingCache.ModeType.IsTimeMotion()) return true;


            object pwvActiveValue;
            var rec = processingCache.ModeRecord.Record;
            if (rec.Version >= 19010 &&
                processingCache.ModeRecord.Record.TryGetStaticParameter(ParamCategoryEnum.BuiltIn, RecordParams.M_TM_PWVActive, out pwvActiveValue))
            {
                bool pwvActive = (bool)pwvActiveValue;
                if (pwvActive)
                {
                    if (!processingCache.IsEcg())
                    {
                        return true;
                    }
                }
            }

            if (processingCache.ModeType == ModeType.PwvTm)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the data of one processing cache into the store mode record along one of three
        /// paths: frames for 2D data, a packed line block for non-ECG time-motion data, and
        /// per-channel traces for ECG.
        /// </summary>
        private void StoreModeRecordData(ProcessingCache processingCache, IStoreModeRecord storeModeRecord, TimeInterval storeInterval, TimeInterval storeTimeMotionInterval, bool traceCompitible, bool forceCopyFrame)
        {
            var modeRecord = processingCache.ModeRecord;
            var sharedMemory = StoreObjectBase.SharedMemory;
            if (Is2DFrame(processingCache))
            {
                byte[] rawFrame;
                // An original frame stored as a parameter takes precedence: grid size, line
                // increments and sample type are rewritten from that frame's time in place of the
                // entries stored earlier.
                if (modeRecord.TryGetParameter(0, RecordParams.B_OriginalFrame, out rawFrame))
                {
                    FrameCache frameCache = FrameCache.LoadFrom(rawFrame);
                    var frameTime = frameCache.FrameTime;
                    StoreVariantParam(RecordParams.RawInput_GridSize, frameTime, storeModeRecord, frameCache.GridSize);
                    // Walking backwards lets RemoveAt drop entries without shifting the ones still
                    // to be checked.
                    for (int i = storeModeRecord.Params.Count - 1; i >= 0; i--)
                    {
                        // ReSharper disable once SwitchStatementMissingSomeCases
                        switch (storeModeRecord.Params[i].Name)
                        {
                            case RecordParams.RawInput_RawLineIncrement:
                            case RecordParams.RawInput_ValidLineIncrement:
                            case RecordParams.RawInput_SampleType:
                            case RecordParams.RawInput_UrmSubBaseImages:
                                ((IndexableList<IStoreParameter>)storeModeRecord.Params).RemoveAt(i);
                                break;
                        }
                    }
                    var vectorIncrement = modeRecord.ProcessingOutput.GetParameter<double>(RecordParams.RawInput_ValidLineIncrement, frameTime);
                    StoreVariantParam(RecordParams.RawInput_ValidLineIncrement, frameTime, storeModeRecord, vectorIncrement);
                    var rawVectorIncrement = modeRecord.ProcessingOutput.GetParameter<double>(RecordParams.RawInput_RawLineIncrement, frameTime);
                    StoreVariantParam(RecordParams.RawInput_RawLineIncrement, frameTime, storeModeRecord, rawVectorIncrement);
                    var sampleType = modeRecord.ProcessingOutput.GetParameter<SampleTypeEnum>(RecordParams.RawInput_SampleType, frameTime);
                    StoreVariantParam(RecordParams.RawInput_SampleType, TimeStamp.StaticTime, storeModeRecord, sampleType);
                    var totalSize = frameCache.VectorIncrement * frameCache.GridSize.Beams;
                    if (totalSize != rawFrame.Length - FrameCache.HeaderLength)
                    {
                        Debugger.Break();
                    }
                    // With forceCopyFrame the data is copied into shared memory and the frame
                    // cache disposed at once; otherwise the store frame wraps the cache and takes
                    // over its disposal.
                    if (forceCopyFrame)
                    {
                        IntPtr frameData = sharedMemory.Allocate(totalSize);
                        Memory.NativeMemory.Copy(frameData, frameCache.FrameData, totalSize);
                        frameCache.Dispose();
                        storeModeRecord.Add(new StoreFrame(frameTime, frameData, totalSize, true));
                    }
                    else
                    {
                        storeModeRecord.Add(new DisposableStoreFrame(frameCache.FrameTime, frameCache.FrameData, totalSize, frameCache));
                    }
                }
                else
                {
                    // Save 2D frame
                    var frameBuffer = processingCache.GetFrameBuffer();

                    if (frameBuffer != null && frameBuffer.TotalFrames() > 0)
                    {
                        IVector3D lastGridSize = IVector3D.Zero;
                        // Shallow copies of the frames in the interval; they are disposed at the
                        // end once their data has been handed over.
                        IList<Frame> canReleaseFrames = frameBuffer.FastShallowCopy(storeInterval);
                        if (canReleaseFrames.Count > 0)
                        {
                            // With forceCopyFrame all frames are copied up front and GetFrameAddr
                            // supplies each copy's address; otherwise store frames point at the
                            // live frame data.
                            if (forceCopyFrame)
                            {
                                ((StoreModeRecord)storeModeRecord).ParallelCopy(canReleaseFrames);
                            }
                            bool isTissue2D = modeRecord.Kind() == ModeType.Tissue2D;
                            for (int i = 0; i < canReleaseFrames.Count; i++)
                            {
                                Frame frame = canReleaseFrames[i];
                                TimeStamp time = frame.GetTime();
                                int dataSize = frame.AllocatedSize();

                                if (frame.GridSize != lastGridSize)
                                {
                                    // Grid size is recorded on every change, while line density is
                                    // recorded for Tissue2D on the first grid size and on changes
                                    // that keep the same Y.
                                    bool gridSizeChanged = frame.GridSize.Y == lastGridSize.Y || lastGridSize == IVector3D.Zero;
                                    lastGridSize = frame.GridSize;
                                    StoreVariantParam(RecordParams.RawInput_GridSize, time, storeModeRecord, lastGridSize);
                                    if (isTissue2D && gridSizeChanged)
                                    {
                                        StoreVariantParam(RecordParams.B_2D_Line_Density, time, storeModeRecord, lastGridSize.X);
                                    }
                                }

                                bool rawData = true;

                                IntPtr originalAddress;
                                if (forceCopyFrame)
                                {
                                    originalAddress = ((StoreModeRecord)storeModeRecord).GetFrameAddr(i);
                                    rawData = false;
                                }
                                else
                                {
                                    originalAddress = frame.FrameAddress();
                                }
                                // The stage follows the process level: 0 means AcqData and
                                // anything else IOData, which RestoreModeRecordData maps back.
                                storeModeRecord.Add(new StoreFrame(time, originalAddress, dataSize, rawData)
                                                    {
                                                        DataId = frame.DataId,
                                                        Stage =
                                                            frame.ProcessLevel == 0
                                                                ? PostProcessingStage.AcqData
                                                                : PostProcessingStage.IOData
                                                    });
                            }
                            foreach (Frame frame in canReleaseFrames)
                            {
                                ((IDisposable)frame).Dispose();
                            }
                        }
                        else
                        {
                            Logger.WriteLineError(@"VrdReadWrite.StoreModeRecordData: No {0} frame found between {1}.", modeRecord.Kind(), storeInterval);
                        }
                    }
                    else
                    {
                        var processCache = modeRecord.ProcessingOutput;
                        // With no frames at all, a 3D mode whose processing parameter is SAngle
                        // throws VolumeNotReadyException, which Write passes on instead of
                        // returning null.
                        if (processCache != null &&
                            (processCache.ModeType == ModeType.Tissue3D || processCache.ModeType == ModeType.Flow3D))
                        {
                            var procParam = modeRecord.GetDirectValue<string>(RecordParams.PROCESSINGPARAM, string.Empty);
                            if (procParam == "SAngle")
                            {
                                throw new VolumeNotReadyException(@"No 3D volume data, can't store vrd image.");
                            }
                        }

                    }
                }
            }
            else if (!processingCache.IsEcg())
            {
                // Time-motion lines in the interval are packed into one block where every line
                // gets a slot as wide as the longest; e.g. lines of 256, 256 and 512 bytes make
                // 512-byte slots and a 1536-byte block. Grid size is recorded whenever the sample
                // count per line changes.
                Buffer useBuffer = processingCache.Buffer;
                if (useBuffer != null && useBuffer.GetTotalVectors() > 0)
                {
                    VectorContainer container = new VectorContainer();
                    var interval = forceCopyFrame ? storeTimeMotionInterval : storeInterval;
                    if (useBuffer.GetVectors(interval, container, IntervalHandlingEnum.InsideInterval, GeomChangeEnum.IgnoreGeomChanges))
                    {
                        Buffer.VectorPointer first = container.FirstOrDefault();
                        Buffer.VectorPointer last = container.LastOrDefault();
                        if (first != null && last != null)
                        {
                            int sampleSize = processingCache.GetSampleSize();
                            int maxBytesOfVector = 0;
                            foreach (Buffer.VectorPointer vectorPointer in container)
                            {
                                if (vectorPointer.VectorSize > maxBytesOfVector)
                                {
                                    maxBytesOfVector = vectorPointer.VectorSize;
                                }
                            }
                            int vectorCount = container.Count;
                            TimeStamp firstFrameTime = first.time;
                            int lineBlockBytes = vectorCount * maxBytesOfVector;
                            IntPtr vectorAddress;
                            bool needFree;
                            // forceCopyFrame allocates from shared memory; otherwise the block
                            // comes from a separate allocator and the store line frame is told to
                            // free it.
                            if (forceCopyFrame)
                            {
                                vectorAddress = sharedMemory.Allocate(lineBlockBytes);
                                needFree = false;
                            }
                            else
                            {
                                vectorAddress = MiscMemory.VCL_AlsarenMemoryAllocate("VrdReadWrite.BuildStoreData.cs", 148, lineBlockBytes);
                                needFree = true;
                            }
                            double[] times = new double[container.Count];
                            int index = 0;
                            int lastVectorSize = -1;
                            foreach (Buffer.VectorPointer vectorPointer in container)
                            {
                                times[index] = vectorPointer.time.Time;
                                int curVectorSize = vectorPointer.VectorSize / sampleSize;
                                if (lastVectorSize != curVectorSize)
                                {
                                    lastVectorSize = curVectorSize;
                                    StoreVariantParam(RecordParams.RawInput_GridSize, vectorPointer.time, storeModeRecord, new IVector3D(lastVectorSize));
                                }
                                IntPtr target = vectorAddress + index * maxBytesOfVector;
                                Memory.NativeMemory.Copy(target, vectorPointer.address, vectorPointer.VectorSize);
                                index++;
                            }
                            storeModeRecord.Add(new StoreLineFrame(firstFrameTime, vectorAddress, lineBlockBytes, maxBytesOfVector, vectorCount, times, needFree));
                        }
                    }
                }
            }
            else if (processingCache.IsEcg())
            {
                // ECG path: trace values over the interval, including vectors beyond its edges,
                // are collected into one StoreTrace per trace record, reading the short at each
                // record's first channel.
                Buffer traceBuffer = processingCache.Buffer; // Buffer of trace file
                if (traceBuffer != null && traceBuffer.GetTotalVectors() > 0)
                {
                    VectorContainer container = new VectorContainer();
                    var interval = forceCopyFrame ? storeTimeMotionInterval : storeInterval;
                    if (traceBuffer.GetVectors(interval, container, IntervalHandlingEnum.BeyondInterval, GeomChangeEnum.IgnoreGeomChanges))
                    {
                        IReadableList<TraceRecord> allTraces = modeRecord.Record.TraceRecords;
                        int traceIndex = 0;
                        foreach (TraceRecord traceRecord in allTraces)
                        {
                            double[] times = new double[container.Count];
                            short[] shorts = new short[container.Count];
                            for (int valueIndex = 0; valueIndex < container.Count; valueIndex++)
                            {
                                var vectorPointer = container[valueIndex];
                                times[valueIndex] = vectorPointer.time.Time;
                                shorts[valueIndex] = ReadShortValue(traceRecord.GetChannel(0), vectorPointer.address);
                            }
                            int trigMask = traceRecord.GetTrigMask(0) | traceRecord.GetTrigMask("Frame");
                            // Trigger bits go in the low 16 bits and the trace mask in the high
                            // 16; e.g. trigger mask 5 and trace mask 3 give 0x00030005.
                            int value = (ushort)trigMask | (traceRecord.GetTraceMask() << 16);
                            // The compatible form stores only the first trace, clears IsPrivate on
                            // a private record, and stops; otherwise every trace is stored and
                            // marked private, with a grid size entry added for each.
                            if (traceCompitible)
                            {
                                storeModeRecord.Add(new StoreTrace(traceRecord.Type(), shorts, times, value));
                                StoreVariantParam(RecordParams.RawInput_GridSize, TimeStamp.Zero, storeModeRecord, new IVector3D(1));
                                if (storeModeRecord.IsPrivate)
                                {
                                    StoreParameter storeParameter = storeModeRecord.Params.FirstOrDefault(x => x.Name == RecordParams.IsPrivate) as StoreParameter;
                                    storeParameter?.Update(false);
                                }
                                break;
                            }
                            storeModeRecord.Add(new StoreTrace(traceRecord.Type(), shorts, times, value));
                            storeModeRecord.Add(new StoreParameter(ParamCategoryEnum.BuiltIn, RecordParams.IsPrivate, TimeStamp.Dummy, true));
                            StoreVariantParam(RecordParams.RawInput_GridSize, TimeStamp.Zero, storeModeRecord, new IVector3D(1));
                            ++traceIndex;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the store tree from a live Record: record parameters, then per render record its
        /// parameters and one store mode record per reference mode, plus extra private records for
        /// fused inputs.
        /// </summary>
        private IStoreRecord BuildStoreRecord(Record record, TimeInterval intervalRecord, TimeInterval intervalFrames, TimeInterval intervalTrace, bool forceCopyFrame)
        {
            TimeStamp startTime = intervalRecord.Start;
            TimeStamp endTime = intervalRecord.End;
            string recordName = "Record";
            StoreRecord storeRecord = new StoreRecord(recordName);
            StoreAllParams(record, storeRecord, startTime, endTime);
            // 按Dimension进行排序，确保ModeRecord存储一致
            List<IReadableList<ModeRecord>> rawInputRenderRecords = new List<IReadableList<ModeRecord>>();
            // Render records are ordered by the dimensions of their first reference mode, highest
            // first; equal dimensions keep their order because insertion goes after them. E.g.
            // dimensions 2, 3, 2 become 3, 2, 2 with the two 2s in original order.
            foreach (RenderRecord renderRecord in record.GetAllRenderRecords())
            {
                IReadableList<ModeRecord> referenceModes = renderRecord.GetReferenceModes();
                if (referenceModes.Count == 0)
                {
                    continue;
                }
                int dim = referenceModes[0].Dimensions();
                int insertIndex = 0;
                while (insertIndex < rawInputRenderRecords.Count)
                {
                    int loopDim = rawInputRenderRecords[insertIndex][0].Dimensions();
                    if (loopDim < dim)
                    {
                        break;
                    }
                    insertIndex++;
                }
                rawInputRenderRecords.Insert(insertIndex, referenceModes);
            }
            foreach (IReadableList<ModeRecord> list in rawInputRenderRecords)
            {
                StoreRenderRecord renderRecord = new StoreRenderRecord();
                StoreAllParams(list[0].RenderRecord, renderRecord, startTime, endTime);
                storeRecord.Add(renderRecord);
                bool traceCompitible = false;
                foreach (ModeRecord modeRecord in list)
                {
                    {
                        //外部录波数据不存储
                        object isFromFileStreamId;
                        // Waves loaded from an external file stream are not saved.
                        if (modeRecord.RawInput.TryGetParameter(RecordParams.LoadFileWaveStreamId, out isFromFileStreamId) && (bool)isFromFileStreamId)
                        {
                            continue;
                        }
                    }

                    // Only the first trace mode is saved, and it is saved twice: once in the
                    // compatible form and once normally; later trace modes are skipped.
                    if (modeRecord.IsTrace())
                    {
                        if (traceCompitible)
                        {
                            continue;
                        }
                        BuildStoreModeRecord(intervalRecord, intervalFrames, intervalTrace, modeRecord, renderRecord, true, forceCopyFrame);
                        traceCompitible = true;
                    }
                    StoreModeRecord storeModeRecord = BuildStoreModeRecord(intervalRecord, intervalFrames, intervalTrace, modeRecord, renderRecord, false, forceCopyFrame);
                    if (modeRecord.Kind().IsTissue() && storeModeRecord.Frames.Count > 0)
                    {
                        // When a large render record's first tissue frame starts more than half a
                        // unit after the interval start, special-handle parameters older than that
                        // point are dropped from the render record.
                        TimeStamp firstFrameTime = storeModeRecord.Frames[0].Time - 0.5;
                        //如果第一帧的前面有大量不需存储的数据，则仅存储此Frame之后的数据。
                        if (firstFrameTime > startTime && renderRecord.Params.Count > ParamOptimizeThreshold)
                        {
                            IndexableList<IStoreParameter> renderParam = (IndexableList<IStoreParameter>)renderRecord.Params;
                            var backup = renderParam.ToArray();
                            renderParam.Clear();
                            foreach (var oldRenderParam in backup)
                            {
                                if (oldRenderParam.Time < firstFrameTime && ParamsNeedSpecialHandle.Contains(oldRenderParam.Name))
                                    continue;
                                renderParam.Add(oldRenderParam);
                            }
                            Logger.ForceWriteLine("RenderRecord param collection optimize, original count:{0}, current count:{1}.", backup.Length, renderParam.Count);
                        }
                    }

                    // Silhouette modes keep the record already built but get no fused-input
                    // processing.
                    if (modeRecord.GetParameter<bool>(RecordParams.RawInput_IsSilhouette, false))
                    {
                        continue;
                    }
                    var storeGridSizeParam = storeModeRecord.Params.FirstOrDefault(x => x.Category == ParamCategoryEnum.BuiltIn && x.Name == RecordParams.RawInput_GridSize);

                    // Fused inputs: for each additional input a fusion mode is built and its
                    // frames are split out of the main store mode record by data id.
                    if (modeRecord.AdditionalInputs.Count > 0 && storeGridSizeParam != null)
                    {
                        object trackThumbnail;
                        if (modeRecord.RawInput.TryGetParameter(RecordParams.A_TrackThumbnail, out trackThumbnail) && (bool)trackThumbnail)
                        {
                            continue;
                        }

                        // Collects the AcqData frames left after the per-input split into one
                        // private record with SAngle 0.
                        StoreModeRecord dtimeFrameCache = new StoreModeRecord(modeRecord.Kind().Name);
                        dtimeFrameCache.Add(new StoreParameter(ParamCategoryEnum.BuiltIn, RecordParams.IsPrivate, TimeStamp.Dummy, true));
                        dtimeFrameCache.Add(new StoreParameter(ParamCategoryEnum.BuiltIn, RecordParams.B_SAngle, TimeStamp.Dummy, 0));
                        foreach (GeometryParamCollection storeGeoParam in modeRecord.AdditionalInputs)
                        {
                            ModeRecord fusionMode = new ModeRecord(modeRecord.Kind());

                            // The URM parameter name, or the pre-associated one when it is empty,
                            // is set under both ids on the fusion mode.
                            var validPmName = modeRecord.GetParameter<string>(ParamCategoryEnum.Urm, RecordParams.URM_ParameterName);
                            //if pm does not exist, check old saved pm name
                            if (string.IsNullOrEmpty(validPmName))
                            {
                                validPmName = modeRecord.GetParameter<string>(ParamCategoryEnum.Urm, RecordParams.URM_PreAssocParameter);
                            }
                            fusionMode.SetParameter(ParamCategoryEnum.Urm, RecordParams.URM_PreAssocParameter, validPmName);
                            fusionMode.SetParameter(ParamCategoryEnum.Urm, RecordParams.URM_ParameterName, validPmName);

                            int rawSampleType = modeRecord.RawInput.GetParameter<int>(ParamCategoryEnum.BuiltIn, RecordParams.RawInput_SampleType);
                            fusionMode.RawInput.SetSampleType((SampleTypeEnum)rawSampleType);

                            // Each built-in parameter of the input replaces the matching one on
                            // the fusion mode or on its RawInput; names found on neither are
                            // ignored.
                            foreach (BuiltInParameter builtInParam in storeGeoParam.GetAllParameters())
                            {
                                BuiltInParameter target = fusionMode.BuiltInParams.TryGetItem(builtInParam.Name);
                                if (target == null)
                                {
                                    target = fusionMode.RawInput.BuiltInParams.TryGetItem(builtInParam.Name);
                                }
                                if (target != null)
                                {
                                    target.Free();
                                    target.CopyFrom(builtInParam, intervalRecord);
                                }
                            }
                            var urmStoreModeRecord = BuildStoreModeRecord(intervalRecord, intervalFrames, intervalTrace, fusionMode, renderRecord, false, forceCopyFrame);
                            urmStoreModeRecord.Add(storeGridSizeParam);
                            StoreModeRecord preRenderModeRecord = new StoreModeRecord(modeRecord.Kind().Name);
                            preRenderModeRecord.Add(new StoreParameter(ParamCategoryEnum.BuiltIn, RecordParams.IsPrivate, TimeStamp.Dummy, true));
                            double sAngle = Convert.ToDouble(storeGeoParam.GetParamter(RecordParams.B_SAngle).Back().Element);
                            preRenderModeRecord.Add(new StoreParameter(ParamCategoryEnum.BuiltIn, RecordParams.B_SAngle, TimeStamp.Dummy, sAngle));
                            List<int> removedFrames = new List<int>();
                            // Frames whose data id matches the input's callback id go to the URM
                            // record when at IOData stage and to the private pre-render record
                            // otherwise; their indices are removed from the main record afterwards
                            // in reverse so earlier removals don't shift later ones.
                            for (int i = 0; i < storeModeRecord.Frames.Count; ++i)
                            {
                                var storeFrame = storeModeRecord.Frames[i];
                                if (storeFrame.Stage == PostProcessingStage.IOData)
                                {
                                    if (storeFrame.DataId == storeGeoParam.AcqCallbackId)
                                    {
                                        urmStoreModeRecord.Add(storeFrame);
                                        removedFrames.Add(i);
                                    }
                                }
                                else
                                {
                                    if (storeFrame.DataId == storeGeoParam.AcqCallbackId)
                                    {
                                        preRenderModeRecord.Add(storeFrame);
                                        removedFrames.Add(i);
                                    }
                                }
                            }
                            for (int i = removedFrames.Count - 1; i >= 0; --i)
                            {
                                storeModeRecord.RemoveFrame(removedFrames[i]);
                            }
                            if (preRenderModeRecord.Frames.Count > 0)
                            {
                                renderRecord.Add(preRenderModeRecord);
                            }
                        }
                        List<int> indexList = new List<int>();
                        for (int i = 0; i < storeModeRecord.Frames.Count; ++i)
                        {
                            var storeFrame = storeModeRecord.Frames[i];
                            if (storeFrame.Stage == PostProcessingStage.AcqData)
                            {
                                dtimeFrameCache.Add(storeFrame);
                                indexList.Add(i);
                            }
                        }
                        for (int i = indexList.Count - 1; i >= 0; --i)
                        {
                            storeModeRecord.RemoveFrame(indexList[i]);
                        }
                        if (dtimeFrameCache.Frames.Count > 0)
                        {
                            renderRecord.Add(dtimeFrameCache);
                        }
                    }
                }
            }
            return storeRecord;
        }

        /// <summary>
        /// Adds a store mode record to the render record and fills it in a fixed order: mode record
        /// parameters, raw input sample type, raw input built-ins except for ECG, the line
        /// increment history under a dimension-dependent id, then the data itself.
        /// </summary>
        private StoreModeRecord BuildStoreModeRecord(TimeInterval interval, TimeInterval framesInterval, TimeInterval storeTimeMotionInterval, ModeRecord modeRecord, StoreRenderRecord storeRenderRecord, bool traceCompitible, bool forceCopyFrame)
        {
            StoreModeRecord storeModeRecord = new StoreModeRecord(modeRecord.Kind().Name);
            StoreAllParams(modeRecord, storeModeRecord, interval.Start, interval.End);
            storeRenderRecord.Add(storeModeRecord);
            ProcessingCache processingCache = modeRecord.RawInput;
            StoreSimpleParam(RecordParams.RawInput_SampleType, processingCache, storeModeRecord);
            //Don't store builtin param of ECG signal, ECG signal render mode should restore proper builtin params.
            if (!processingCache.IsEcg())
            {
                StoreAllBuiltInParams(processingCache, storeModeRecord, interval.Start, interval.End);
            }

            BuiltInParameter gridVectorSize = processingCache.BuiltInParams[RecordParams.RawInput_RawLineIncrement];
            // Data of one dimension or less stores the line increment history under the PRI id,
            // higher dimensions under the raw line increment id.
            StoreTimeDependentParam(processingCache.Dimensions() <= 1 ? RecordParams.RawInput_PRI : RecordParams.RawInput_RawLineIncrement, gridVectorSize, storeModeRecord, interval.Start, interval.End, ParamCategoryEnum.BuiltIn);
            StoreModeRecordData(modeRecord.RawInput, storeModeRecord, framesInterval, storeTimeMotionInterval, traceCompitible, forceCopyFrame);
            return storeModeRecord;
        }

        /// <summary>
        /// Stores persistent built-in parameters, then every persistent parameter of every
        /// persistent category, each under its category name.
        /// </summary>
        private void StoreAllParams(DataModelBase source, IStoreObject dest, TimeStamp firstTime, TimeStamp lastTime, IList<RecordParams> exceptions = null)
        {
            StoreAllBuiltInParams(source, dest, firstTime, lastTime, exceptions);
            if (source.Collection != null)
            {
                ParameterCollection collection = (ParameterCollection)source.Collection;
                int totalCategories = collection.TotalCategories();
                for (int catIndex = 0; catIndex < totalCategories; catIndex++)
                {
                    Category category = collection.GetCategory(catIndex);
                    if (category.Persistent)
                    {
                        foreach (BuiltInParameter bip in category.GetAllParams())
                        {
                            if (bip.Persistent)
                                StoreTimeDependentParam(bip.Meta.Name, bip, dest, firstTime, lastTime, category.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Simple parameters with a value are stored once at static time; time-dependent ones store
        /// their history within the interval.
        /// </summary>
        private void StoreAllBuiltInParams(DataModelBase source, IStoreObject dest, TimeStamp firstTime, TimeStamp lastTime, IList<RecordParams> exceptions = null)
        {
            foreach (BuiltInParameter bip in source.BuiltInParams)
            {
                var metaInfo = bip.Meta;
                if (!metaInfo.Persistent || (exceptions != null && exceptions.Contains(metaInfo.Name))) continue;
                if (bip.IsSimple)
                {
                    if (bip.Type != EmptyType.Type)
                    {
                        StoreVariantParam(metaInfo.Name, TimeStamp.StaticTime, dest, bip.Value);
                    }
                }
                else
                {
                    StoreTimeDependentParam(metaInfo.Name, bip, dest, firstTime, lastTime, ParamCategoryEnum.BuiltIn);
                }
            }
        }

        /// <summary>
        /// Stores the history of one parameter overlapping [firstTime, lastTime] plus the last
        /// value before firstTime, so the value at the start is known; string values are skipped.
        /// E.g. entries at 1, 3, 5, 7 with interval 4 to 6: 1 is skipped because 3 also precedes 4,
        /// 3 and 5 are stored, and 7 ends the loop.
        /// </summary>
        private void StoreTimeDependentParam(RecordParams name, BuiltInParameter builtInParameter, IStoreObject dest, TimeStamp firstTime, TimeStamp lastTime, ParamCategoryEnum category)
        {
            int index = 0;
            for (int paramDataIndex = 0; paramDataIndex < builtInParameter.Size(); paramDataIndex++)
            {
                TimeElement<object> dataElement = builtInParameter.At(paramDataIndex);
                if (VarParam.VType(dataElement.Element) == VarParamType.StringValue) continue;

                TimeStamp time = dataElement.Time;
                // 第一帧存储两个符合存储条件的动态参数
                if ((time == TimeStamp.StaticTime || time < firstTime)
                    && (paramDataIndex < builtInParameter.Size() - 1
                        && builtInParameter.At(paramDataIndex + 1).Time < firstTime))
                {
                    continue;
                }
                // The first entry that passes is stored even when it lies after lastTime, so a
                // parameter with any qualifying entry keeps at least one value.
                if (index == 0 || time <= lastTime)
                {
                    StoreVariantParam(name, time, dest, dataElement.Element, category);
                    index++;
                }
                else
                {
                    return;
                }
            }
        }

        private void StoreSimpleParam(RecordParams name, DataModelBase source, IStoreObject dest)
        {
            StoreParam(name, TimeStamp.StaticTime, source, dest);
        }

        /// <summary>
        /// Stores the value at the given time only when the source holds a non-null one.
        /// </summary>
        private void StoreParam(RecordParams name, TimeStamp time, DataModelBase source, IStoreObject dest)
        {
            object value = null;
            source.TryGetParameter(name, out value, time);
            if (value != null)
            {
                StoreVariantParam(name, time, dest, value);
            }
        }

        private void StoreVariantParam(RecordParams name, TimeStamp time, IStoreObject dest, object value, ParamCategoryEnum category = ParamCategoryEnum.BuiltIn)
        {
            dest.Add(new StoreParameter(category, name, time, value));
        }

        #endregion


        #region Additional IO helpers

        /// <summary>
        /// Reads the short at index channel from the address, the counterpart of WriteShortValue.
        /// </summary>
        private unsafe short ReadShortValue(int channel, IntPtr intPtr)
        {
            short* sPtr = (short*)intPtr.ToPointer();

            return sPtr[channel];
        }

        /// <summary>
        /// Name of the file format.
        /// </summary>
        public string Format { get { return "VRD"; } }

        /// <summary>
        /// Version written to the file header; files are accepted when the main version matches.
        /// </summary>
        public int Version { get { return 17; } }

        /// <summary>
        /// Version read from the last file header, or Version after ReadFromData; version checks
        /// during restore read it through FileVersion.
        /// </summary>
        private int _fileVersion;

        /// <summary>
        /// The version of the currently loaded file.
        /// </summary>
        public int FileVersion
        {
            get
            {
                return _fileVersion;
            }
        }

        /// <summary>
        /// Raised after the header is read; a handler may cancel to stop reading the rest of the
        /// file.
        /// </summary>
        public event CancelEventHandler VersionRead;


        #endregion

        #region VrdFormat

        /// <summary>
        /// Reads from the start of the stream: header, VersionRead, store record, end marker. A
        /// cancelled VersionRead returns true with storeRecord still null; any other failure
        /// returns false.
        /// </summary>
        public bool Read(Stream stream, out IStoreRecord storeRecord)
        {
            storeRecord = null;
            stream.Position = 0;
            Reader reader = new Reader(this, stream);
            // _fileVersion is assigned here even when the main version check then fails.
            if (!reader.ReadStart(ref _fileVersion))
            {
                return false;
            }

            CancelEventArgs e = new CancelEventArgs();
            OnVersionRead(e);
            if (e.Cancel)
            {
                return true;
            }
            if ((storeRecord = reader.ReadStoreRecord()) == null)
            {
                return false;
            }
            if (!reader.ReadEnd())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Files below version 16 go through the converter's frame-data conversion when one is set;
        /// without a converter the local V-fusion merge runs instead, for any version.
        /// </summary>
        private void ConvertVFusionModes(IStoreRecord storeRecord)
        {
            if (_fileVersion < 16)
            {
                Converter?.ConvertFrameData(storeRecord);
            }
            if (Converter == null)
            {
                DoConvertVFusionModes(storeRecord);
            }
        }

        /// <summary>
        /// For each render record with a master B mode, folds the other public B modes into it:
        /// each public B with a nonzero angle gets a new data id and a parameter collection of its
        /// angle, rotation and width tied to the master, every B frame is tagged with stage and
        /// data id, non-master B records are removed, and all their frames are merged into the
        /// master in time order.
        /// </summary>
        private void DoConvertVFusionModes(IStoreRecord storeRecord)
        {
            foreach (IStoreRenderRecord renderRecord in storeRecord.RenderRecords)
            {
                IStoreModeRecord masterMode = FindVFusionMasterMode(renderRecord);
                if (masterMode == null)
                {
                    continue;
                }
                var frameCachesPair = new Dictionary<List<IStoreFrame>, int>();
                int dataId = 0;
                List<int> toBeRemoved = new List<int>();
                for (int i = 0; i < renderRecord.ModeRecords.Count; i++)
                {
                    IStoreModeRecord curMode = renderRecord.ModeRecords[i];
                    if (curMode.Name != N.B)
                    {
                        continue;
                    }
                    double sAngle = double.NaN;
                    IStoreParameter sAngleParam = curMode.Params.FirstOrDefault(x => x.Category == ParamCategoryEnum.BuiltIn && x.Name == RecordParams.B_SAngle);
                    if (sAngleParam != null)
                    {
                        sAngle = Convert.ToDouble(sAngleParam.Param);
                    }
                    if (double.IsNaN(sAngle))
                    {
                        Logger.WriteLineError("Can't find SAngle param in mode record.");
                        continue;
                    }
                    if (!sAngle.NearlyEqual(0) && !curMode.IsPrivate)
                    {
                        dataId++;
                        StoreParamCollection fusionParams = new StoreParamCollection(dataId, masterMode);
                        fusionParams.Add(sAngleParam);
                        foreach (IStoreParameter rotParam in curMode.Params.Where(x => x.Name == RecordParams.RawInput_Rotation))
                        {
                            fusionParams.Add(rotParam);
                        }
                        foreach (IStoreParameter widthParam in curMode.Params.Where(x => x.Name == RecordParams.RawInput_TransducerWidth))
                        {
                            fusionParams.Add(widthParam);
                        }
                    }
                    foreach (IStoreFrame frame in curMode.Frames)
                    {
                        frame.Stage = curMode.IsPrivate ? PostProcessingStage.AcqData : PostProcessingStage.IOData;
                        // Zero-angle frames get data id 0; others get the current dataId, which is
                        // the one assigned to this record when its angle is nonzero.
                        frame.DataId = sAngle.NearlyEqual(0) ? 0 : dataId;
                    }
                    if (curMode.Frames.Count > 0)
                    {
                        // Frame lists are copied before the master's frames are cleared, so the
                        // master's own frames take part in the merge.
                        frameCachesPair.Add(curMode.Frames.ToList(), 0);
                    }
                    if (curMode != masterMode)
                    {
                        toBeRemoved.Add(i);
                        // Large parameter values of records about to be removed are freed here.
                        foreach (ILargeElement element in curMode.Params.Select(x => x.Param).OfType<ILargeElement>())
                        {
                            element.Free();
                        }
                    }
                }
                // Removal runs from the highest index down so the remaining indices stay valid.
                for (int i = toBeRemoved.Count - 1; i >= 0; --i)
                {
                    renderRecord.RemoveModeRecord(toBeRemoved[i]);
                }
                ((IndexableList<IStoreFrame>)masterMode.Frames).Clear();
                // Merges the lists by always taking the earliest head frame, advancing that list's
                // cursor and dropping a list once used up; e.g. lists with times 1, 3 and 2, 4
                // yield 1, 2, 3, 4.
                while (frameCachesPair.Count > 0)
                {
                    TimeStamp closestTime = TimeStamp.LastTime;
                    List<IStoreFrame> closestKey = null;
                    foreach (var keyValue in frameCachesPair)
                    {
                        if (keyValue.Key[keyValue.Value].Time < closestTime)
                        {
                            closestKey = keyValue.Key;
                            closestTime = keyValue.Key[keyValue.Value].Time;
                        }
                    }
                    int lastIndex = frameCachesPair[closestKey];
                    masterMode.Add(closestKey[lastIndex]);
                    if (lastIndex == closestKey.Count - 1)
                    {
                        frameCachesPair.Remove(closestKey);
                    }
                    else
                    {
                        frameCachesPair[closestKey] = lastIndex + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first public, non-thumbnail, non-URM B mode with an angle near zero, but
        /// only once a second such public B mode has been counted. E.g. B at 30 then B at 0 returns
        /// the second when it is reached; a single B returns null.
        /// </summary>
        private IStoreModeRecord FindVFusionMasterMode(IStoreRenderRecord renderRecord)
        {
            // 算法：找到master mode，如果是V fusion，一定有第二个B，而且A_SAngle等于0
            if (renderRecord.ModeRecords.Count <= 1)
            {
                return null;
            }
            int bModeCount = 0;
            IStoreModeRecord bMode = null;
            foreach (IStoreModeRecord storeMode in renderRecord.ModeRecords)
            {
                var trackThumbNail = storeMode.Params.FirstOrDefault(p => p.Category == ParamCategoryEnum.BuiltIn && p.Name == RecordParams.A_TrackThumbnail);
                if (trackThumbNail != null && Convert.ToBoolean(trackThumbNail.Param))
                {
                    //跳过缩略图
                    continue;
                }
                IStoreParameter urmFlag = storeMode.Params.FirstOrDefault(p => p.Category == ParamCategoryEnum.Urm && p.Name == RecordParams.URM_PreAssocParameter);
                if (urmFlag != null && Convert.ToString(urmFlag.Param) == "URM")
                {
                    //如果记录的是URM模式的图像，不能作为master
                    continue;
                }
                if (storeMode.Name == N.B && !storeMode.IsPrivate)
                {
                    bModeCount++;
                    if (bMode == null)
                    {
                        IStoreParameter sAgnle = storeMode.Params.FirstOrDefault(p => p.Category == ParamCategoryEnum.BuiltIn && p.Name == RecordParams.B_SAngle);
                        if (sAgnle != null)
                        {
                            if (Convert.ToDouble(sAgnle.Param).NearlyEqual(0))
                            {
                                bMode = storeMode;
                            }
                        }
                    }

                    if (bModeCount > 1)
                    {
                        if (bMode != null)
                        {
                            return bMode;
                        }
                    }
                }
            }
            return null;
        }
        #endregion


        /// <summary>
        /// Serializes a store record to any seekable stream, since the writer seeks back to patch
        /// lengths and offsets; used both for files and by AsyncFileWriter for its memory buffer.
        /// </summary>
        public void Write(IStoreRecord storeRecord, Stream stream)
        {
            VrdReadWrite.Writer writer = new VrdReadWrite.Writer(this, stream);
            writer.WriteStart();
            writer.WriteRecord(storeRecord);
            Logger.WriteLineInfoIf(Writer._debugWrite, "VrdReadWrite.WriteRecord done");
            writer.WriteEnd();
        }

        /// <summary>
        /// Event invoker method for the VersionRead event.
        /// </summary>
        /// <param name="e"></param>
        private void OnVersionRead(CancelEventArgs e)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a null call.
            CancelEventHandler eventHandler = VersionRead;
            if (eventHandler != null)
            {
                eventHandler(this, e);
            }
        }


    }
}
