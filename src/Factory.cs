/*
 * Builds record objects chosen by mode type and holds process-wide hooks in static properties.
 * Each Register method stores its creator and replaces any creator registered before it.
 * CreateScannerObject also keeps the most recently built live Record in LiveRecord.
 */
using Alsaren.DataManager.Base;
using Alsaren.DataManager.FrameProcess;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Enums;

namespace Alsaren.DataManager
{
    /// <summary>
    /// brief Record factory class to create scanner records.
    /// </summary>
    public class Factory
    {
        /// <summary>
        /// Set only when CreateScannerObject builds a live Record, and each such call replaces the
        /// previous instance.
        /// </summary>
        internal static LiveRecord LiveRecord { get; private set; }

        public static IProcessUnitCreator ProcessModuleCreator { get; private set; }

        public static void RegisterProcessModuleCreator(IProcessUnitCreator creator)
        {
            ProcessModuleCreator = creator;
        }


        public static IImageLutCreator ImageLutProxyCreator { get; private set; }

        public static void RegisterImageLutProxyCreator(IImageLutCreator creator)
        {
            ImageLutProxyCreator = creator;
        }

        public static LiveModeRecord CreateLiveModeRecod(ModeType type, AcqStreamId streamId)
        {
            // The live queue's post-processing cache is invalidated before each new live mode
            // record is constructed and initialised.
            TransferManager.Instance.LiveQueueProcesss.InvalidPostProcessingCache(false);

            var obj = new LiveModeRecord(type, streamId);
            obj.Init(type);
            return obj;
        }

        public static ObjectBase CreateScannerObject(ModeType type, bool isLiveRecord)
        {
            ObjectBase obj = null;
            if (type == ModeType.Record)
            {
                if (isLiveRecord)
                {
                    LiveRecord = new LiveRecord();
                    obj = LiveRecord;
                }
                else
                {
                    obj = new Records.Record();
                }
            }
            else if(type == ModeType.RenderRecord)
            {
                var record = new RenderRecord(false);
                // Render records ignore isLiveRecord, and each one is returned with its update
                // cache already enabled.
                record.UseUpdateCache(true);
                obj = record;
            }
            else
            {
                // Other mode types get no object for a live request, so the method returns null;
                // for example, a non-Record type with isLiveRecord true yields null.
                if (!isLiveRecord)
                {
                    obj = new ModeRecord(type);
                }
            }

            return obj;
        }
    }
}
