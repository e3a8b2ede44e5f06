/*
 * Supplies grey-ramp colour tables: 256 entries, entry v being grey v, or 255 - v when invert is
 * stored as true, always with full alpha. Parameters live in a dictionary with a changed flag, and
 * every GetColorTable call builds a fresh ColorTable and clears that flag. Create fixes the order
 * of use: make the proxy through the registered creator, attach the record, the mode record and
 * the render record, then Initialize. Initialize reads C_INVERT from the data manager and pushes
 * the BGRX ramp to the record as ColorMapTable.
 */
using System;
using System.Collections.Generic;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.ProcessUnits.DisplayLib;
using ProcessMgr;

namespace HostExample
{
    /// <summary>
    /// The host's colour tables, the plainest ones: a grey ramp (sample v is drawn grey v, or grey
    /// 255 - v when the record's C_INVERT is on) for every data type. Display units get it through
    /// the creator registered with Factory.RegisterImageLutProxyCreator.
    /// </summary>
    public class ExampleImageLut : ImagelutProxy
    {
        /// <summary>
        /// Holds any command id with its last value; the dataType arguments are ignored.
        /// </summary>
        private readonly Dictionary<CodeCommandEnum, object> _params = new Dictionary<CodeCommandEnum, object>();
        /// <summary>
        /// Starts true so that ChangedTable reports a change until the first table is fetched.
        /// </summary>
        private bool _changed = true;

        public ExampleImageLut(ImagePP imagePP) : base(imagePP)
        {
        }

        /// <summary>The proxy for a mode record's data, from the registered creator, initialised.</summary>
        public static ExampleImageLut Create(ModeRecord mode)
        {
            // The cast throws unless the registered creator makes ExampleImageLut instances.
            var lut = (ExampleImageLut)Factory.ImageLutProxyCreator.CreateImagelutProxy(mode.Record.ImagePP);
            lut.SetRecord(mode.Record);
            lut.SetModeRecord(mode);
            lut.SetRenderRecord(mode.RenderRecord);
            // Initialised for CDE_TISSUE, the same type that GetColorTable asks for below.
            lut.Initialize(CDE_DataType.CDE_TISSUE);
            return lut;
        }

        /// <summary>For display units: the 32-bit colour table of a mode record's data.</summary>
        public static ColorTable GetColorTable(ModeRecord mode)
        {
            // A new proxy is made on each call, and the caller disposes the returned table.
            return Create(mode).GetColorTable(CDE_DataType.CDE_TISSUE, BfColorFormat.Bf_BGRX);
        }

        /// <summary>Grey level (the red byte) of a 32-bit pixel drawn through these tables.</summary>
        public byte Grey(uint pixel)
        {
            // getRGBOffsets gives the red byte's index within the pixel's bytes, which
            // BitConverter returns in the machine's byte order. Since the ramp writes the same
            // grey to every channel, red is the grey: 0xFF404040 gives 64.
            getRGBOffsets(BfColorFormat.Bf_BGRX, out int r, out int g, out int b);
            return BitConverter.GetBytes(pixel)[r];
        }

        public override void Initialize(CDE_DataType dataType = CDE_DataType.CDE_ALL)
        {
            SetDataTypes(dataType);
            // The data manager's C_INVERT, with a default of false, is stored under its command
            // id, and the ramp is written to the record.
            SetParameterId(RecordToEwCommand(RecordParams.C_INVERT), ParamFromDataManager(RecordParams.C_INVERT, false));
            SetTablesToDataMgr(dataType);
        }

        public override ParamResult SetParameterId(CodeCommandEnum paramId, object param, CDE_DataType dataType = CDE_DataType.CDE_ALL)
        {
            // Overwrites any earlier value and marks the tables changed.
            _params[paramId] = param;
            _changed = true;
            return ParamResult.OK;
        }

        public override ParamResult GetParameterId(CodeCommandEnum paramId, out object param, CDE_DataType dataType = CDE_DataType.CDE_ALL)
        {
            // An id that was never set gives NotHandled and a null param.
            return _params.TryGetValue(paramId, out param) ? ParamResult.OK : ParamResult.NotHandled;
        }

        /// <summary>The ramp, packed for the pixel format.</summary>
        private int[] Ramp(BfColorFormat format)
        {
            getRGBShifts(format, out int r, out int g, out int b);
            // Inverts only when a value is stored under C_Invert and it is true; a missing entry
            // means no inversion.
            bool invert = GetParameterId(CodeCommandEnum.C_Invert, out object inv) == ParamResult.OK && (bool)inv;
            var colors = new int[256];
            for (int v = 0; v < colors.Length; v++)
            {
                int grey = invert ? 255 - v : v;
                // The unchecked cast is needed because 0xFF000000 exceeds int.MaxValue; with
                // invert, v = 10 gives grey 245 in all three channels.
                colors[v] = unchecked((int)0xFF000000) | grey << r | grey << g | grey << b;
            }
            return colors;
        }

        public override ColorTable GetColorTable(CDE_DataType tableType, BfColorFormat bitmapFormat)
        {
            // The table type is ignored, so every type gets the same ramp.
            _changed = false;
            return new ColorTable(Ramp(bitmapFormat));
        }

        public override bool GetColorTable(CDE_DataType tableType, out ColorTable table, BfColorFormat bitmapFormat)
        {
            table = GetColorTable(tableType, bitmapFormat);
            return true;
        }

        public override bool GetTable(CodeTableEnum tableTypeID, out ColorTable table, ColorTabFmt fmt = ColorTabFmt.Surface)
        {
            // Every table id gets the BGRX ramp.
            return GetColorTable(CDE_DataType.CDE_ALL, out table, BfColorFormat.Bf_BGRX);
        }

        public override ColorTable GetPMVITable()
        {
            return GetColorTable(CDE_DataType.CDE_TISSUE_PMVI, BfColorFormat.Bf_BGRX);
        }

        /// <summary>The render record keeps the table drawn with.</summary>
        public override void SetTablesToDataMgr(CDE_DataType dataType = CDE_DataType.CDE_ALL)
        {
            // Uses the invert value stored at the time of the call.
            ParamToDataMgr(RecordParams.ColorMapTable, Ramp(BfColorFormat.Bf_BGRX));
        }

        public override bool ChangedTable(CodeTableEnum tableTypeID)
        {
            // Both overloads ignore the table id and the time.
            return _changed;
        }

        public override bool ChangedTable(CodeTableEnum tableTypeID, TimeStamp time)
        {
            return _changed;
        }

        public override void SetChangedState(CDE_DataType dataType, bool isChanged)
        {
            _changed = isChanged;
        }

        public override RunResult Clear()
        {
            // Drops the stored parameters but leaves the changed flag, so the next ramp is
            // uninverted.
            _params.Clear();
            return RunResult.PROCESS_OK;
        }

        public override RunResult AutoAdjustColorTableTissue(IntPtr inputImage, int noSamples, int vectorIncrement, int noVectors,
            int startVector, int endVector, int startSample, int endSample)
        {
            // The ramp is fixed, so this call does no adjusting.
            return RunResult.PROCESS_OK;
        }

        public override void SetConnFileSave(bool start)
        {
        }

        public override void SetFlowModeRecord(ModeRecord modeRecord)
        {
        }

        public override ParamResult SetFlowType(FImModesEnum value)
        {
            // Stored like any other parameter; the ramp does not read it.
            return SetParameterId(RecordToEwCommand(RecordParams.C_FIM_MODE), value);
        }

        public override bool GetFlowCodeFileTable()
        {
            return false;
        }

        public override void Dispose()
        {
            _params.Clear();
        }
    }
}
