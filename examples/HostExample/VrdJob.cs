/*
 * Takes the record of a live run, stamps the Product string and each Params value onto it, and
 * writes it both as a VRD file and as in-memory data, then reads both back. Describe reduces a
 * record to one string of mode kinds, the count of matching parameters, frame times and a
 * checksum. Each round trip is judged by comparing that string with the one taken before saving.
 * Same lets array-valued parameters compare by their elements.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.DataTypes;
using Alsaren.Models.Base.ImageStorage;

namespace HostExample
{
    /// <summary>
    /// Saves the frozen live record (of LiveJob) to a VRD file and loads it back, then does
    /// the same through an in-memory snapshot; compares modes, parameters and frame checksums.
    /// </summary>
    public static class VrdJob
    {
        /// <summary>
        /// Describe strings of the record before saving and after each read, plus the record read
        /// from the file.
        /// </summary>
        public class VrdResult
        {
            public Record Loaded;
            public string Saves;
            public string Loads;
            public string SnapshotLoads;
        }

        /// <summary>A string is kept as a record's built-in; time-dependent ones skip strings.</summary>
        public const string Product = "probe L7";

        /// <summary>One parameter of each other kind that the VRD file serializes, in the Urm category.</summary>
        public static readonly Tuple<RecordParams, object>[] Params =
        {
            Tuple.Create(RecordParams.URM_Binary_ParameterSet_Enable, (object)true),
            Tuple.Create(RecordParams.TissueSoundSpeed, (object)1540.5),
            Tuple.Create(RecordParams.Version, (object)7),
            Tuple.Create(RecordParams.Xmax, (object)new[] { 1.5, -2.5 }),
            Tuple.Create(RecordParams.CreateTimeStamp, (object)new DateTime(2024, 5, 6, 7, 8, 9)),
            Tuple.Create(RecordParams.GridSize, (object)new[] { new IVector3D(64, 32), new IVector3D(8, 4) }),
            Tuple.Create(RecordParams.Origin, (object)new[] { new DVector3D(1.5, 2.5, 3.5) }),
            Tuple.Create(RecordParams.Xmin, (object)new[] { new DPoint(0.5, 1.5) }),
            Tuple.Create(RecordParams.StartTime, (object)new[] { new URMPoint { X = 1, Y = 2, vel = 3 } }),
        };

        public static VrdResult Run(int frames, string path)
        {
            // Only the first mode gets the Params values, and Describe checks only that mode.
            Record record = LiveJob.Run(frames).Record;
            var mode = record.Modes[0];
            record.SetParameter(RecordParams.Product, Product);
            foreach (var p in Params)
            {
                // StaticTime stores each value without a time.
                mode.SetParameter(ParamCategoryEnum.Urm, p.Item1, p.Item2, TimeStamp.StaticTime);
            }
            var writer = record.WriteToFile(path, TimeInterval.WholeTimeAxis, "VRD", new object[0]);
            // Taken before any read, so both reads are compared against it.
            var result = new VrdResult { Saves = Describe(record) };
            // Describe turns a null result into "no record", which never equals a real
            // description, so the match reports false.
            result.Loaded = Record.ReadFromFile(path, "VRD", null);
            result.Loads = Describe(result.Loaded);
            // Snapshot of the whole time axis into data, read back below without a file.
            record.WriteToData(TimeInterval.WholeTimeAxis, TimeInterval.Error, TimeInterval.Error, "VRD", out IStoreRecordData data);
            result.SnapshotLoads = Describe(Record.ReadFromData(data, "VRD", false));
            // The file length is read after the write call; the writer result only chooses the
            // sync or async label.
            Console.WriteLine("vrd: saved {0} bytes ({1}): {2}", new FileInfo(path).Length, writer == null ? "sync" : "async", result.Saves);
            Console.WriteLine("vrd: file round trip matches {0}, snapshot matches {1}",
                result.Loads == result.Saves, result.SnapshotLoads == result.Saves);
            return result;
        }

        /// <summary>Mode kinds, Urm parameters equal to Params, frame count, times and checksum.</summary>
        public static string Describe(Record record)
        {
            if (record == null)
            {
                return "no record";
            }
            var mode = record.Modes[0];
            // Counts the Params entries that are present in the first mode's Urm category with
            // equal values, plus one when Product is set on the record; the printed total is
            // Params.Length + 1.
            int same = Params.Count(p => mode.TryGetParameter(ParamCategoryEnum.Urm, p.Item1, out object v) && Same(v, p.Item2))
                + (record.GetParameter(RecordParams.Product, "") == Product ? 1 : 0);
            FrameBuffer fb = mode.RawInput.GetFrameBuffer();
            long sum = 0;
            double[] times = LiveJob.FrameTimes(fb);
            foreach (double t in times)
            {
                Frame f = fb.GetFrame(t);
                // The frame's AllocatedSize bytes are copied and checksummed.
                var bytes = new byte[f.AllocatedSize()];
                Marshal.Copy(f.FrameAddress(), bytes, 0, bytes.Length);
                // Order-sensitive combine: checksums 5 then 3 give 5*7+3 = 38, while 3 then 5 give
                // 26. Large sums wrap under the default unchecked arithmetic.
                sum = sum * 7 + LiveJob.Checksum(bytes);
            }
            return string.Format("modes [{0}], {1}/{2} parameters, {3} frames at [{4}], checksum {5}",
                string.Join(", ", record.Modes.Select(m => m.Kind().Name)), same, Params.Length + 1,
                times.Length, string.Join(", ", times), sum);
        }

        private static bool Same(object a, object b)
        {
            // Arrays match when their lengths match and their elements are pairwise Equals in
            // order. Other values use object.Equals, so boxed numbers must also share a type (7
            // and 7L differ).
            return a is Array x && b is Array y ? x.Cast<object>().SequenceEqual(y.Cast<object>()) : Equals(a, b);
        }
    }
}
