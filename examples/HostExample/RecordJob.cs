/*
 * Exercises the record model in four steps and collects one printed line per step. First it
 * creates, finds and disables mode records on a plain record. Next it sets timed, typed and
 * categorised parameters, with removal, temporary marking and copying. Then it runs a parameter
 * transaction on a live record through the acquisition adapter and records the callbacks raised.
 * Last it queries a time interval on a live record that has received frames. The records, the
 * render record and the copy are released before the live job runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager;
using Alsaren.DataManager.Acq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Enums;

namespace HostExample
{
    /// <summary>
    /// The data-model jobs: records and mode records, parameters on them, and a transaction through
    /// the acquisition parameter channel with its update callbacks. Returns the printed lines.
    /// </summary>
    public static class RecordJob
    {
        public static List<string> Run()
        {
            var lines = new List<string>();
            // With false the factory yields a plain Record; with true, as further down, it yields
            // a LiveRecord.
            var record = (Record)Factory.CreateScannerObject(ModeType.Record, false);
            var tissue = record.CreateModeRecord(AcqStreamId.TopTissue, (ModeType)ModeType.Tissue2D);
            var doppler = record.CreateModeRecord(AcqStreamId.TissueQA, (ModeType)ModeType.Doppler);
            var render = (RenderRecord)Factory.CreateScannerObject(ModeType.RenderRecord, false);
            // This is checked before ModeEnable is turned off, so it can be compared with the
            // lookup made after disabling.
            bool dopplerFound = record.FindModeRecord(ModeType.Doppler, 0) == doppler;
            doppler.SetParameter(RecordParams.ModeEnable, false);
            // The second number counts the distinct render records among the modes; the +1 stands
            // for the separate RenderRecord created above.
            lines.Add(string.Format("records: {0} modes, render records {1}+1, found {2}, Doppler found {3}, after disabling {4}",
                record.Modes.Count, record.Modes.Select(m => m.RenderRecord).Distinct().Count(), record.FindModeRecord(ModeType.Tissue2D, 0).GetParameter<string>(RecordParams.Mode, "?"),
                dopplerFound, record.FindModeRecord(ModeType.Doppler, 0) != null));

            record.SetParameter(RecordParams.ImagingSoundSpeed, 1480.0);
            // Two timed values go into the Analytics category, 42 at time 1.0 and 57 at 2.0;
            // GetDepth reads at 1.5 and 2.5, between and after the two changes.
            tissue.SetParameter(ParamCategoryEnum.Analytics, RecordParams.DisplayDepth, 42, new TimeStamp(1.0));
            tissue.SetParameter(ParamCategoryEnum.Analytics, RecordParams.DisplayDepth, 57, new TimeStamp(2.0));
            // The change times are keyed by the parameter's int id; times may stay null, hence the
            // empty-array fallback when printing.
            tissue.TryGetParameter(RecordParams.ParamChangeTimes, (int)RecordParams.DisplayDepth, out double[] times, TimeStamp.LastTime, ParamCategoryEnum.Analytics);
            // EndDepth has not been set yet (it is set later under Options), so this tests the
            // lookup of an unset name.
            bool unsetFound = tissue.TryGetParameter(RecordParams.EndDepth, out double _, TimeStamp.LastTime);
            bool wrongTypeSet = tissue.SetParameter(RecordParams.ImagingReferenceDepth, "deep");
            lines.Add(string.Format("parameters: sound speed {0}, depth at 1.5 {1}, at 2.5 {2}, changed at [{3}], unset name found {4}, wrong type accepted {5}",
                record.GetParameter(RecordParams.ImagingSoundSpeed, 0.0), GetDepth(tissue, 1.5), GetDepth(tissue, 2.5), string.Join(",", times ?? new double[0]), unsetFound, wrongTypeSet));

            tissue.SetParameter(ParamCategoryEnum.Options, RecordParams.Depth, 7.0);
            tissue.SetParameter(ParamCategoryEnum.Options, RecordParams.FocusNum, 8);
            tissue.SetParameter(ParamCategoryEnum.Options, RecordParams.EndDepth, new object[] { 3, "cm" });
            // Depth is removed and FocusNum marked temporary before the copy, so the copy shows
            // which of the three Options values CopyParameters carries across the whole time axis.
            tissue.RemoveParameter(RecordParams.Depth);
            tissue.SetTemporary(RecordParams.FocusNum);
            var copy = (ModeRecord)Factory.CreateScannerObject((ModeType)ModeType.Tissue2D, false);
            copy.CopyParameters(tissue, TimeInterval.WholeTimeAxis);
            lines.Add(string.Format("parameters: removed found {0}; copy has depth {1}, temporary {2}, array {3}",
                Has(tissue, RecordParams.Depth), Has(copy, RecordParams.Depth), Has(copy, RecordParams.FocusNum), Has(copy, RecordParams.EndDepth)));

            var live = (LiveRecord)Factory.CreateScannerObject(ModeType.Record, true);
            live.CreateModeRecord(AcqStreamId.TopTissue, (ModeType)ModeType.Tissue2D);
            var received = new List<UpdateIdEnum>();
            live.TriggerCallbackEvent += (s, m) => received.Add(m.Description);
            var acq = AcqAdapter.Instance;
            acq.OnSetParam(LiveRecord.Id, RecordParams.TAG_BEGIN, null);
            acq.OnSetParam(LiveRecord.Id, RecordParams.ImagingSoundSpeed, 1500.0);
            acq.OnSetParam(LiveRecord.Id, RecordParams.TAG_END, null);
            // Read over the full time range; a null result becomes an empty list so the join below
            // still works.
            var cached = live.CallbacksFromInterval(TimeStamp.FirstTime, TimeStamp.LastTime) ?? new List<Alsaren.DataManager.API.DataManageMessage>();
            lines.Add(string.Format("transaction: live {0}, sound speed {1}, callbacks [{2}], cached [{3}], has ParamChanged {4}",
                live.GetParameter(RecordParams.IsLiveRecord, false),
                live.GetParameter(RecordParams.ImagingSoundSpeed, 0.0),
                string.Join(",", received), string.Join(",", cached.Select(m => m.Description)),
                live.HasCallbacksInInterval(UpdateIdEnum.ParamChanged, -1e9, 1e9)));

            // Each reference is released through ref; the mode records made through record are not
            // released on their own.
            DataModelBase.Release(ref copy);
            DataModelBase.Release(ref render);
            DataModelBase.Release(ref record);
            DataModelBase.Release(ref live);
            // The time query answers on a record that holds frames: the live record after live frames.
            var fed = LiveJob.Run(3).Record;
            lines.Add("time query: interval B " + fed.GetTimeInterval("B"));
            DataModelBase.Release(ref fed);
            lines.ForEach(Console.WriteLine);
            return lines;
        }

        private static int GetDepth(ModeRecord mode, double time)
        {
            return mode.GetParameter(RecordParams.DisplayDepth, 0, new TimeStamp(time), ParamCategoryEnum.Analytics);
        }

        /// <summary>
        /// True when the name resolves in the Options category at the last time; the value itself
        /// is discarded.
        /// </summary>
        private static bool Has(ModeRecord mode, RecordParams name)
        {
            return mode.TryGetParameter(name, out object _, TimeStamp.LastTime, ParamCategoryEnum.Options);
        }
    }
}
