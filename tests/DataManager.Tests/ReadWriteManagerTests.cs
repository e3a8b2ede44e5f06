/*
 * Checks the static format registry: fake formats are registered under a name with a version
 * number, then looked up by name alone or by name and asked version, and a file's version is read
 * back from a header built in the test. The registry keeps what each test adds, so the tests share
 * its state, and the xUnit "Host" collection keeps them from running in parallel.
 */
using System;
using System.IO;
using System.Text;
using Alsaren.DataManager.FileIO;
using Alsaren.DataManager.Data;
using Record = Alsaren.DataManager.Records.Record;
using Xunit;

namespace Alsaren.DataManager.Tests
{
    [Collection("Host")]
    public class ReadWriteManagerTests
    {
        /// <summary>
        /// Only the format name and version matter to the lookups tested here; every reading and
        /// writing member throws, so any I/O reached by a lookup would fail the test.
        /// </summary>
        private class FakeFormat : IReadWrite
        {
            public FakeFormat(string format, int version)
            {
                Format = format;
                Version = version;
            }

            public string Format { get; }
            public int Version { get; }

            public IAsyncWriter Write(string filePath, Record record, TimeInterval intervalRecord, TimeInterval intervalFrames, TimeInterval intervalTrace) => throw new NotSupportedException();
            public bool Read(string filePath, object clientId, out Record record) => throw new NotSupportedException();
            public void WriteToData(Record record, TimeInterval intervalRecord, TimeInterval intervalFrames, TimeInterval intervalTrace, out IStoreRecord storeRecord) => throw new NotSupportedException();
            public void Write(IStoreRecord storeRecord, Stream stream) => throw new NotSupportedException();
            public void ReadFromData(IStoreRecord storeRecord, out Record record, bool only4Snapshot) => throw new NotSupportedException();
        }

        [Fact]
        public void GetChoosesTheNewestVersionOfTheAskedMainVersion()
        {
            var v21 = new FakeFormat("TST", 21);
            var v10 = new FakeFormat("TST", 10);
            var v25 = new FakeFormat("TST", 25);
            ReadWriteManager.Add(v21);
            ReadWriteManager.Add(v10);
            ReadWriteManager.Add(v25);
            // The three adds in shuffled order show that Get picks by version, not by insertion
            // order.
            Assert.Same(v25, ReadWriteManager.Get("TST"));
            // The tens digit acts as the main version: asking for 20 keeps 21 and 25 and returns
            // the newest, 25; asking for 13 leaves only 10; asking for 30 finds nothing.
            Assert.Same(v25, ReadWriteManager.Get("TST", 20));
            Assert.Same(v10, ReadWriteManager.Get("TST", 13));
            Assert.Null(ReadWriteManager.Get("TST", 30));
            Assert.Null(ReadWriteManager.Get("NONE"));
            // This test does not add a VRD format itself, but expects one already registered, with
            // version 17, to answer main version 1.
            Assert.Equal(17, ReadWriteManager.Get("VRD", 12).Version);
        }

        [Fact]
        public void FileVersionFollowsTheVrdTag()
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, Header("VINNOVRD", 17));
                // The lower-case name is expected to match the tag, and a name that does not match
                // gives 0 rather than an exception.
                Assert.Equal(17, ReadWriteManager.GetFileVersion(path, "vrd"));
                Assert.Equal(0, ReadWriteManager.GetFileVersion(path, "TST"));
            }
            finally
            {
                // Runs even when an assert fails, so the temp file is always removed.
                File.Delete(path);
            }
        }

        /// <summary>
        /// Builds the header as an int byte count, the UTF-16 tag and an int version; for the
        /// eight-character tag used above, that is 4 + 16 + 4 = 24 bytes.
        /// </summary>
        private static byte[] Header(string tag, int version)
        {
            var text = Encoding.Unicode.GetBytes(tag);
            var stream = new MemoryStream();
            stream.Write(BitConverter.GetBytes(text.Length), 0, 4);
            stream.Write(text, 0, text.Length);
            stream.Write(BitConverter.GetBytes(version), 0, 4);
            return stream.ToArray();
        }
    }
}
