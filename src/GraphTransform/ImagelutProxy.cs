/*
 * Holds the record, render record and mode record that parameter reads and writes go through, plus
 * a data type mask that selects which image types are handled. Concrete subclasses supply the
 * colour table and code file operations declared abstract here. The setters must provide the three
 * records before the ParamFromDataManager overloads run, because the lookup dereferences all
 * three. The file also defines ProcessUnitParam, a current/new value pair whose new value is
 * staged and later committed.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.ProcessUnits.DisplayLib;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.GraphTransform
{
    public abstract class ImagelutProxy : IDisposable
    {
        /// <summary>
        /// Bit mask tested by EnabledFor and EnabledParamFor, and set through SetDataTypes.
        /// </summary>
        protected CDE_DataType _dataTypeMask;
        protected bool _isLiveRecord = false;
        /// <summary>
        /// _record, _renderRecord and _modeRecord are the three parameter stores searched by
        /// ParamFromDataMgr.
        /// </summary>
        protected Record _record;
        protected RenderRecord _renderRecord;
        protected RenderCache _processCacheOut;
        protected ModeRecord _modeRecord;
        protected double _dataMgrTimeStamp;

        protected ImagePP ImagePPRes { get; private set; }

        protected ImagelutProxy(ImagePP imagePP)
        {
            ImagePPRes = imagePP;
        }

        /// <summary>
        /// Translates a record parameter id into the command id used by SetParameterId and
        /// GetParameterId. Both C_COLORMAP and C_PMVI_COLORMAP map to C_Colormap, while
        /// C_PMVI_COLORMAP_INDEX maps to C_PMVIColorMap. Any id without a case returns UNKNOWN.
        /// </summary>
        public static CodeCommandEnum RecordToEwCommand(RecordParams paramId)
        {
            switch (paramId)
            {
                case RecordParams.C_COLORMAP:
                    return CodeCommandEnum.C_Colormap;
                case RecordParams.C_AUTOGMLEVEL:
                    return CodeCommandEnum.C_AutoGMLevel;
                case RecordParams.C_TISSUEATO:
                    return CodeCommandEnum.C_TissueATO;
                case RecordParams.C_LCREDUCTION:
                    return CodeCommandEnum.C_LCReduction;
                case RecordParams.C_PMVI_COLORMAP:
                    return CodeCommandEnum.C_Colormap;
                case RecordParams.C_ODCONTRASTADJ:
                    return CodeCommandEnum.C_ODContrastAdj;
                case RecordParams.C_TISSUEPRIORITYINDEX:
                    return CodeCommandEnum.C_TissuePriorityIndex;
                case RecordParams.C_TISSUEPRIORITYRANGE:
                    return CodeCommandEnum.C_TissuePriorityRange;
                case RecordParams.C_TISSUEPRI:
                    return CodeCommandEnum.C_TissuePri;
                case RecordParams.C_TISSUEPRIORITY:
                    return CodeCommandEnum.C_TissuePriority;
                case RecordParams.C_FLOW_COLORMAP:
                    return CodeCommandEnum.C_FlowColormap;
                case RecordParams.C_FLASHSUPPRESSION:
                    return CodeCommandEnum.C_FlashSuppression;
                case RecordParams.C_FLOWBASELINE:
                    return CodeCommandEnum.C_FlowBaseline;
                case RecordParams.C_GAIN:
                    return CodeCommandEnum.C_Gain;
                case RecordParams.C_FIM_MODE:
                    return CodeCommandEnum.C_FImMode;
                case RecordParams.C_VARIANCE:
                    return CodeCommandEnum.C_Variance;
                case RecordParams.C_INVERT:
                    return CodeCommandEnum.C_Invert;
                case RecordParams.C_TRANSPARENT:
                    return CodeCommandEnum.C_Transparent;
                case RecordParams.C_DYNAMICRANGEINDEX_EI:
                    return CodeCommandEnum.C_DynamicRangeIndexEI;
                case RecordParams.C_DYNAMICRANGE:
                    return CodeCommandEnum.C_DynamicRange;
                case RecordParams.C_ISCONTRASTDR:
                    return CodeCommandEnum.C_IsContrastDR;
                case RecordParams.C_SWEITRUSTEDZONE:
                    return CodeCommandEnum.C_SWEITrustedZone;
                case RecordParams.C_SWEI_KIND:
                    return CodeCommandEnum.C_SWEIKind;
                case RecordParams.C_PMVI_COLORMAP_INDEX:
                    return CodeCommandEnum.C_PMVIColorMap;
            }
            return CodeCommandEnum.UNKNOWN;
        }

        public abstract void Initialize(CDE_DataType dataType = CDE_DataType.CDE_ALL);
        public abstract ProcessMgr.RunResult Clear();
        public abstract ProcessMgr.ParamResult SetParameterId(CodeCommandEnum paramId, object param, CDE_DataType dataType = CDE_DataType.CDE_ALL);
        public abstract ProcessMgr.ParamResult GetParameterId(CodeCommandEnum paramId, out object param, CDE_DataType dataType = CDE_DataType.CDE_ALL);
        public abstract bool ChangedTable(CodeTableEnum tableTypeID);
        public abstract bool ChangedTable(CodeTableEnum tableTypeID, TimeStamp time);
        public abstract bool GetTable(CodeTableEnum tableTypeID, out ColorTable table, ColorTabFmt fmt = ColorTabFmt.Surface);
        public abstract bool GetColorTable(CDE_DataType tableType, out ColorTable table, BfColorFormat bitmapFormat);

        public abstract ColorTable GetColorTable(CDE_DataType tableType, BfColorFormat bitmapFormat);

        public abstract ColorTable GetPMVITable();
        public abstract ProcessMgr.RunResult AutoAdjustColorTableTissue(IntPtr inputImage, int noSamples, int vectorIncrement, int noVectors, int startVector, int endVector, int startSample, int endSample);
        public abstract void Dispose();
        public abstract void SetTablesToDataMgr(CDE_DataType dataType = CDE_DataType.CDE_ALL);
        public abstract void SetConnFileSave(bool start);
        public abstract void SetChangedState(CDE_DataType dataType, bool isChanged);
        public abstract void SetFlowModeRecord(ModeRecord modeRecord);
        public abstract ProcessMgr.ParamResult SetFlowType(FImModesEnum value);
        public abstract bool GetFlowCodeFileTable();

        /// <summary>
        /// Takes the reference by ref so the caller's variable is set to null after Dispose. A
        /// second call on the same variable then does nothing.
        /// </summary>
        public static void Delete(ref ImagelutProxy imagelutProxy)
        {
            if (imagelutProxy != null)
            {
                imagelutProxy.Dispose();
                imagelutProxy = null;
            }
        }

        #region code to encounter messages sent by imagelut to the GraphtransDriver.
        public ProcessMgr.RunResult GetStaticParameter(ParamCategoryEnum section, RecordParams param, out object parVal)
        {
            // The out value is assigned first, so it is always set even if the lookup throws.
            parVal = null;
            try
            {
                if (_record != null)
                {
                    // PROCESS_OK is returned only when a record is set and the lookup succeeds. A
                    // missing record, a failed lookup or an exception all end in RUN_ERROR.
                    if (_record.TryGetParameter<Object>(section, param, out parVal))
                        return ProcessMgr.RunResult.PROCESS_OK;
                }
            }
            catch (Exception e)
            {
                Logger.WriteLineError("Callback GetStaticParameter({0},{1}) failed. ex:{2}", section, VName.ToDebug(param), e);
            }

            return ProcessMgr.RunResult.RUN_ERROR;
        }

        public ProcessMgr.RunResult SetStaticParameter(ParamCategoryEnum section, RecordParams param, Object parVal)
        {
            try
            {
                if (_record != null)
                {
                    // As in GetStaticParameter, exceptions are logged and turned into RUN_ERROR
                    // rather than propagated.
                    if (_record.SetParameter(section, param, parVal))
                        return ProcessMgr.RunResult.PROCESS_OK;
                }
            }
            catch (Exception e)
            {
                Logger.WriteLineError("Callback SetStaticParameter({0},{1}) failed. ex:{2}", section, VName.ToDebug(param), e);
            }

            return ProcessMgr.RunResult.RUN_ERROR;
        }
        #endregion

        #region encounter methods staying on the GraphTrans layer...
        /// <summary>
        /// Gives the byte position of each channel inside one pixel. In Bf_RGB red is byte 0; in
        /// Bf_BGRX blue is byte 0 and red is byte 2. Any other format yields zero for all three
        /// offsets and logs an error.
        /// </summary>
        protected void getRGBOffsets(BfColorFormat bitsPerPixel, out int rOffset, out int gOffset, out int bOffset)
        {
            switch (bitsPerPixel)
            {
                case BfColorFormat.Bf_RGB:
                    rOffset = 0; gOffset = 1; bOffset = 2;
                    break;
                case BfColorFormat.Bf_BGRX:
                    rOffset = 2; gOffset = 1; bOffset = 0;
                    break;
                default:
                    rOffset = 0; gOffset = 0; bOffset = 0;
                    Logger.WriteLineError("Error Setting 1: {0}", bitsPerPixel);
                    break;
            }
        }

        /// <summary>
        /// Gives the bit shift of each 8-bit channel in a packed integer pixel. In Bf_BGRX red is
        /// shifted 16 bits and blue 0. Unknown formats yield zero shifts and log an error.
        /// </summary>
        protected void getRGBShifts(BfColorFormat bitsPerPixel, out int rShift, out int gShift, out int bShift)
        {
            switch (bitsPerPixel)
            {
                case BfColorFormat.Bf_RGB:
                    rShift = 0; gShift = 8; bShift = 16;
                    break;
                case BfColorFormat.Bf_BGRX:
                    rShift = 16; gShift = 8; bShift = 0;
                    break;
                default:
                    rShift = 0; gShift = 0; bShift = 0;
                    Logger.WriteLineError("Error Setting 2: {0}", bitsPerPixel);
                    break;
            }
        }

        protected byte RgbToGray(byte r, byte g, byte b)
        {
            // The weights sum to 1.0, so white stays near 255. Pure red (255,0,0) gives 76.245,
            // which truncates to 76.
            int gray = (int)(0.299 * r + 0.587 * g + 0.114 * b);
            // The clamp keeps the result within byte range before the cast.
            gray = Math.Max(0, Math.Min(255, gray));
            return (byte)gray;
        }

        protected double ConvertDouble(object obj)
        {
            double ret = 0;
            try
            {
                ret = Convert.ToDouble(obj);
            }
            catch (Exception)
            {
                Logger.WriteLineError("Fail to convert {0} to double", obj);
            }
            return ret;
        }

        protected int ConvertInt(object obj)
        {
            int ret = 0;
            try
            {
                ret = Convert.ToInt32(obj);
            }
            catch (Exception)
            {
                Logger.WriteLineError("Fail to convert {0} to int", obj);
            }

            return ret;
        }

        protected bool ConvertBool(object obj)
        {
            int val_int = 0;
            try
            {
                // An integer text counts as true only when it equals 1: "1" gives true, while "0"
                // and "2" give false. Other inputs go to Convert.ToBoolean, which accepts
                // "True"/"False". Anything it rejects is logged and returns false.
                if (obj != null && int.TryParse(obj.ToString(), out val_int))
                {
                    return val_int == 1;
                }

                return Convert.ToBoolean(obj);
            }
            catch (Exception)
            {
                Logger.WriteLineError("Fail to convert {0} to bool", obj);
            }

            return false;
        }
        #endregion
        
        /// <summary>
        /// Unlike ParamToDataMgr, this wrapper has no default for storeUnderModeRecord, so every
        /// caller must choose explicitly.
        /// </summary>
        protected void ParamToDataManager(RecordParams name, object variable, bool storeUnderModeRecord)
        {
            ParamToDataMgr(name, variable, storeUnderModeRecord);
        }

        /// <summary>
        /// Uses the same id for every store; a null result means the parameter was found nowhere
        /// and defaultValue is returned.
        /// </summary>
        protected double ParamFromDataManager(RecordParams name, double defaultValue)
        {
            object data;
            ParamFromDataMgr(name, name, out data);
            return data == null ? defaultValue : ConvertDouble(data);
        }

        protected int ParamFromDataManager(RecordParams name, int defaultValue)
        {
            object data;
            ParamFromDataMgr(name, name, out data);
            return data == null ? defaultValue : ConvertInt(data);
        }

        protected bool ParamFromDataManager(RecordParams name, bool defaultValue)
        {
            object data;
            ParamFromDataMgr(name, name, out data);
            return data == null ? defaultValue : ConvertBool(data);
        }

        protected string ParamFromDataManager(RecordParams name, string defaultValue)
        {
            object data;
            ParamFromDataMgr(name, name, out data);
            // A non-null value that is not a string throws InvalidCastException here. This cast is
            // not wrapped in a try block.
            return data == null ? defaultValue : (string)data;
        }

        /// <summary>
        /// Accepts either an object array, whose elements are converted one by one, or a double
        /// array, which is returned as the same instance. Null or any other type yields an empty
        /// array.
        /// </summary>
        protected double[] ParamFromDataManager(RecordParams name)
        {
            object resultObj;
            ParamFromDataMgr(name, name, out resultObj);
            if (resultObj == null)
                return new double[0];

            double[] values = new double[0];
            if (resultObj is object[])
            {
                object[] items = (object[])resultObj;
                values = new double[items.Length];
                for (int i = 0; i < items.Length; ++i)
                {
                    values[i] = Convert.ToDouble(items[i]);
                }
            }
            else if (resultObj is double[])
            {
                values = (double[])resultObj;
            }
            return values;
        }

        /// <summary>
        /// Each param must have an ID for the process units
        /// and another for the DataManager
        /// </summary>
        protected double ParamFromDataManager(RecordParams name, RecordParams name2, double defaultValue)
        {
            object data;
            ParamFromDataMgr(name, name2, out data);
            return data == null ? defaultValue : ConvertDouble(data);
        }

        protected bool ParamFromDataManager(RecordParams name, RecordParams name2, bool defaultValue)
        {
            object data;
            ParamFromDataMgr(name, name2, out data);
            return data == null ? defaultValue : ConvertBool(data);
        }

        protected string ParamFromDataManager(RecordParams name, RecordParams name2, string defaultValue)
        {
            object data;
            ParamFromDataMgr(name, name2, out data);
            return data == null ? defaultValue : (string)data;
        }

        /// <summary>
        /// Saves the param on the IR
        /// </summary>
        protected void ParamToDataMgr(RecordParams name, object paramVal, bool storeUnderModeRecord = false)
        {
            // The render record is written whenever it is set. The mode record receives the value
            // only when storeUnderModeRecord is true and a mode record exists.
            if (_renderRecord != null)
            {
                _renderRecord.SetParameter(name, paramVal);
            }

            if (storeUnderModeRecord)
            {
                if (_modeRecord != null)
                {
                    _modeRecord.SetParameter(name, paramVal);
                }
            }
        }

        /// <summary>
        /// Searches the mode record, then the render record, both under name, then the record under
        /// paramId. Example: a value found only in the record is copied into the render record,
        /// marked temporary in the record, and read back from the render record. Later calls then
        /// find it in the render record and skip the record.
        /// </summary>
        protected void ParamFromDataMgr(RecordParams name, RecordParams paramId, out object paramVal)
        {
            if (!_modeRecord.TryGetParameter(name, out paramVal))
                if (!_renderRecord.TryGetParameter(name, out paramVal))
                    if (_record.TryGetParameter(paramId, out paramVal))
                    {
                        _renderRecord.SetParameter(name, paramVal);
                        _record.SetTemporary(paramId);
                        paramVal = _renderRecord.GetParameter<object>(name);
                    }
        }

        protected bool EnabledFor(CDE_DataType type)
        {
            // True when the mask shares any bit with type, so a type combining several bits passes
            // if just one of them is enabled.
            return (_dataTypeMask & type) != 0;
        }

        protected bool EnabledParamFor(CDE_DataType paramDataType, CDE_DataType type)
        {
            // Both masks must overlap type: the proxy must handle it, and the parameter must apply
            // to it.
            return EnabledFor(type) && (paramDataType & type) != 0;
        }

        public void SetModeRecord(ModeRecord modeRecord)
        {
            _modeRecord = modeRecord;
        }

        public void SetRecord(Record record)
        {
            _record = record;
        }

        public void SetDMTime(double dmTime)
        {
            _dataMgrTimeStamp = dmTime;
        }

        public void SetRenderRecord(RenderRecord renderRecord)
        {
            _renderRecord = renderRecord;
        }

        public void SetProcessCacheOut(RenderCache processCache)
        {
            _processCacheOut = processCache;
            // A null cache is still stored. The error is logged, and the debugger is broken into
            // only when the DebugBreaks/ProcessUnitCriticalError resource is true.
            if (_processCacheOut == null)
            {
                Logger.WriteLineError("ProcessUnits Debug break 9");
                if (ResourceManager.GetValue("DebugBreaks", "ProcessUnitCriticalError", false))
                {
                    System.Diagnostics.Debugger.Break();
                }
            }
        }

        public void SetDataTypes(CDE_DataType dataTypes)
        {
            _dataTypeMask = dataTypes;
        }
    }

    /// <summary>
    /// Pairs a committed value with a staged one. Example: after Init(1.0), setting New to 2.0
    /// makes Changed true; DoTransaction then copies 2.0 into Current and Changed becomes false.
    /// Being a struct, a copy of it changes independently of the original.
    /// </summary>
    public struct ProcessUnitParam<T>
    {
        T _valueCurrent;
        T _valueNew;

        public T Current { get { return _valueCurrent; } }

        public T New { get { return _valueNew; } set { _valueNew = value; } }

        public static bool operator !=(ProcessUnitParam<T> param, T val)
        {
            return !(param == val);
        }

        /// <summary>
        /// Equality compares only Current with val; a staged New value is ignored until committed.
        /// </summary>
        public static bool operator ==(ProcessUnitParam<T> param, T val)
        {
            return object.Equals(param.Current, val);
        }

        public bool Changed()
        {
            // object.Equals handles null reference values, so two nulls count as unchanged.
            return !object.Equals(_valueCurrent, _valueNew);
        }

        static void Copy(ref T valueCurrent, T valueNew)
        {
            valueCurrent = valueNew;
        }

        static void Destruct(T value)
        {
        }

        public void DoTransaction()
        {
            Copy(ref _valueCurrent, _valueNew);
        }

        /// <summary>
        /// Sets both halves to t, so Changed is false right after Init.
        /// </summary>
        public void Init(T t)
        {
            _valueNew = t;
            SetCurrent(t);
        }

        /// <summary>
        /// Current starts at default(T) and New holds value, so Changed is true unless value equals
        /// default(T).
        /// </summary>
        public ProcessUnitParam(T value)
        {
            _valueCurrent = default(T);
            _valueNew = value;
        }

        /// <summary>
        /// Overwrites only Current, leaving any staged New value in place.
        /// </summary>
        public void SetCurrent(T t)
        {
            Copy(ref _valueCurrent, t);
        }
    }
}
