/*
 * Computes pixel viewports for display modules inside a layout viewport. Setters store the layout
 * section, the display format and priority, and the viewport size. ComputeLayout maps a display
 * name to an area type and picks a display mode from format and priority when time motion is
 * present. It then fetches a relative rectangle from the layout configuration and scales it to
 * pixels. Names with a digit suffix are split further into stacked areas by DoMultiMAreaLayout,
 * using SampleLines as the area count.
 */
using System.Collections.Generic;
using System.Globalization;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataTypes;
using Alsaren.Enums;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.DataManager.Process.RenderLayouts
{
    internal class RenderLayout
    {
        private static readonly bool DebugLayout = true;

        private static readonly List<string> NormalModes = new List<string>
        {
            "B",
            "Doppler",
            "MMode",
            "MAMMode",
            "Trace",
            "PWVMode"
        };

        #region Public Properties ***************************************************

        internal int SampleLines { get; set; }
        internal bool IsTissueUpdating { get; set; }
        #endregion

        #region Private Properties ***************************************************

        private LayoutSections _layoutSection;
        private IntRect _viewPort;
        private int _dispFormat;
        private int _dispPriority;
        /// <summary>
        /// Read from resources once and then cached; both settings must be true for an ECG trace to
        /// be placed in the B area while tissue is updating.
        /// </summary>
        private static bool? _canEcgAttachToTissue;
        private static bool CanEcgAttachToTissue
        {
            get
            {
                if (!_canEcgAttachToTissue.HasValue)
                {
                    _canEcgAttachToTissue = ResourceManager.GetValue<bool>("EcgTrace", "CanAttachToTissue", false)
                                            && ResourceManager.GetValue<bool>("EcgTrace", "EcgWorksOnTissueUpdating", false);
                }
                return _canEcgAttachToTissue.Value;
            }
        }
        #endregion

        #region Dictionary ***************************************************

        /// <summary>
        /// Keys are "format/priority". Both values are clamped to 0..10 by SetLayoutParam, but only
        /// these seven pairs map to a mode.
        /// </summary>
        private readonly Dictionary<string, DisplayModeEnum> _displayFormatMap =
            new Dictionary<string, DisplayModeEnum>
            {
                {"0/0", DisplayModeEnum.TraceG},
                {"0/1", DisplayModeEnum.TraceInB},
                {"0/2", DisplayModeEnum.TraceInC},
                {"0/3", DisplayModeEnum.TraceInG},
                {"1/0", DisplayModeEnum.BTrace},
                {"1/1", DisplayModeEnum.TraceB},
                {"1/2", DisplayModeEnum.TraceC}
            };
        #endregion


        public RenderLayout()
        {
            SampleLines = 1;
        }

        #region  Public Methods ***************************************************

        /// <summary>
        /// param must box the matching type or the unboxing cast throws InvalidCastException.
        /// Unknown ids are ignored, and a DispFormat of 15, for example, is stored as 10.
        /// </summary>
        public void SetLayoutParam(LayoutSetCommandEnum id, object param)
        {
            switch (id)
            {
                case LayoutSetCommandEnum.LayoutSection:
                    _layoutSection = (LayoutSections)param;
                    break;
                case LayoutSetCommandEnum.DispFormat:
                    _dispFormat = (int)param;
                    if (_dispFormat < 0) _dispFormat = 0;
                    if (_dispFormat > 10) _dispFormat = 10;
                    break;
                case LayoutSetCommandEnum.DispPriority:
                    _dispPriority = (int)param;
                    if (_dispPriority < 0) _dispPriority = 0;
                    if (_dispPriority > 10) _dispPriority = 10;
                    break;

            }
        }

        #endregion 
        #region  Private Methods ***************************************************

        /// <summary>
        /// On entry viewPort is the module's scaled rectangle, and it is replaced by one slice.
        /// Counts outside 1..4 are InvalidParam. An index at or past the count gives an empty
        /// viewport with OK, and a single area keeps the rectangle unchanged.
        /// </summary>
        private ProcessMgr.ParamResult DoMultiMAreaLayout(int totalAreas, int areaIndex, DisplayModeEnum displayMode, ref IntRect viewPort)
        {
            if (totalAreas < 1 || totalAreas > 4)
                return ProcessMgr.ParamResult.InvalidParam;
            if (!(areaIndex < totalAreas))
            {
                viewPort = IntRect.Empty;
                return ProcessMgr.ParamResult.OK;
            }
            if (totalAreas == 1) return ProcessMgr.ParamResult.OK;

            var vp = LayoutConfiguration.Instance.GetRect(_layoutSection, VisualAreaTypeEnum.B, displayMode);

            if ((displayMode == DisplayModeEnum.BTrace
                || displayMode == DisplayModeEnum.TraceC)
                || (displayMode == DisplayModeEnum.TraceB))
            {
                var innerVp = LayoutConfiguration.Instance.GetRect(_layoutSection, VisualAreaTypeEnum.C, displayMode);
                // For these modes the B region ends halfway between the bottom of the B rect and
                // the top of the C rect, in relative units, before scaling to pixels in tmp.
                vp = new DRect(0, 0, 1, (vp.Bottom + innerVp.Top) / 2);
            }
            var tmp = new IntRect
            {
                Left = _viewPort.Left + (int)(vp.Left * _viewPort.Width),
                Right = _viewPort.Left + (int)(vp.Right * _viewPort.Width),
                Top = _viewPort.Top + (int)(vp.Top * _viewPort.Height),
                Bottom = _viewPort.Top + (int)(vp.Bottom * _viewPort.Height),
            };
            var vpRect = IntRect.Empty;
            // The free region is below B for BTrace, TraceB and TraceC, right of B for TraceG and
            // TraceInB, and the whole viewport for TraceInC. Any other mode leaves vpRect empty
            // before the validity check.
            switch (displayMode)
            {
                case DisplayModeEnum.BTrace:
                case DisplayModeEnum.TraceB:
                case DisplayModeEnum.TraceC:
                    vpRect.Left = _viewPort.Left;
                    vpRect.Right = _viewPort.Right;
                    vpRect.Top = tmp.Bottom;
                    vpRect.Bottom = _viewPort.Bottom;
                    break;
                case DisplayModeEnum.TraceG:
                case DisplayModeEnum.TraceInB:
                    vpRect.Left = tmp.Right;
                    vpRect.Right = _viewPort.Right;
                    vpRect.Top = _viewPort.Top;
                    vpRect.Bottom = _viewPort.Bottom;
                    break;
                case DisplayModeEnum.TraceInC:
                    vpRect = _viewPort;
                    break;
            }

            if (!vpRect.IsValid())
                return ProcessMgr.ParamResult.InvalidParam;

            {
                // Width and X are kept from the incoming rectangle; only the vertical span is
                // divided.
                double x0 = viewPort.Width;  //m面的宽度
                double y0 = vpRect.Height;
                // Example: 3 areas, a vpRect height of 300 and a viewport height of 400 give y1 =
                // 0.33, yy = 99 and a gap of 20. Area 1 starts at vpRect.Y + 4 + 99 and is 79
                // high. Area 2 starts at vpRect.Y + 4 + 198 and takes (1 - 0.66) * 300 = 102, so
                // it is 82 high. The last area absorbs the rounding.
                double y1 = System.Math.Round(1.0 / totalAreas, 2);
                double yy = y1 * y0;

                int ix = viewPort.X;
                double iy = (vpRect.Y + 0.01 * _viewPort.Height) +
                (yy * areaIndex);
                // iy is computed before this adjustment, so only the last area's height changes,
                // not its start.
                if (areaIndex == totalAreas - 1)
                {
                    yy = (1 - y1 * areaIndex) * y0;
                }
                var sp = 0.05 * _viewPort.Height;
                viewPort = new IntRect(ix, (int)iy, (int)x0, (int)(yy - sp));
            }

            return ProcessMgr.ParamResult.OK;
        }

        /// <summary>
        /// Checked in order: Doppler names by prefix, then M names (MAMModeDisp by prefix), then
        /// Trace, then 3D; any other name falls back to B.
        /// </summary>
        internal VisualAreaTypeEnum GetDisplayAreaType(string name)
        {
            var areaType = VisualAreaTypeEnum.B;

            if (name == ProcessUnitNames.DopDisp.Name || name.StartsWith(ProcessUnitNames.DopDisp.Name) || name == ProcessUnitNames.DopTraceDisp.Name || name.StartsWith(ProcessUnitNames.DopTraceDisp.Name))
            {
                areaType = VisualAreaTypeEnum.DOPPLER;
            }
            else if (name == ProcessUnitNames.MModeDisp.Name || name.StartsWith(ProcessUnitNames.MAMModeDisp.Name) || name == ProcessUnitNames.FlowMAMModeDisp.Name || name == ProcessUnitNames.PWVModeDisp.Name || name == ProcessUnitNames.StrainRateModeDisp.Name)
            {
                areaType = VisualAreaTypeEnum.M;
            }
            else if (name == ProcessUnitNames.TraceDisp.Name)
            {
                areaType = VisualAreaTypeEnum.TRACE;
            }
            else if (name == ProcessUnitNames.ThreeDDisp.Name)
            {
                areaType = VisualAreaTypeEnum.Volume;
            }
            return areaType;
        }

        public ProcessMgr.ParamResult ComputeLayout(string dispName, bool hasTimeMotion, out IntRect moduleVp)
        {

            //由于存在dispName为MAMModeDisp0-3,dopDisp0-6从而导致无法找到相应的布局指标
            //所以截取改数字
            moduleVp = IntRect.Empty;
            var name = dispName;
            int i = -1;
            // Only the last character is parsed as the area index, so the name must end in a
            // single digit. For example, the MAMModeDisp name followed by 2 gives index 2 and the
            // base name for the lookup.
            if (name.StartsWith(ProcessUnitNames.MAMModeDisp.Name))
            {
                i = int.Parse(name.Substring(name.Length - 1, 1), NumberStyles.None, CultureInfo.InvariantCulture);
                name = ProcessUnitNames.MAMModeDisp.Name;
            }
            else if (name.StartsWith(ProcessUnitNames.DopDisp.Name))
            {
                i = int.Parse(name.Substring(name.Length - 1, 1), NumberStyles.None, CultureInfo.InvariantCulture);
                name = ProcessUnitNames.DopDisp.Name;
            }
            var areaType = GetDisplayAreaType(name);
            var mode = GetDisplayMode(hasTimeMotion);

            // Moves the ECG trace onto the B area only while tissue is updating, both resource
            // flags are set and the mode is TraceInB or TraceG.
            if (areaType == VisualAreaTypeEnum.TRACE && IsTissueUpdating && CanEcgAttachToTissue && (mode == DisplayModeEnum.TraceInB || mode == DisplayModeEnum.TraceG))
            {
                // Ecg can attached to tissue
                areaType = VisualAreaTypeEnum.B;
            }
            var renderRect = LayoutConfiguration.Instance.GetRect(_layoutSection, areaType, mode);

            // Relative fractions are scaled by the viewport size; for example, Left 0.5 in a width
            // of 800 becomes pixel 400.
            if (!renderRect.IsEmpty)
            {
                var width = _viewPort.Right - _viewPort.Left;
                var height = _viewPort.Bottom - _viewPort.Top;

                moduleVp = new IntRect
                {
                    Left = _viewPort.Left + (int)(renderRect.Left * width),
                    Right = _viewPort.Left + (int)(renderRect.Right * width),
                    Top = _viewPort.Top + (int)(renderRect.Top * height),
                    Bottom = _viewPort.Top + (int)(renderRect.Bottom * height),
                };

                // Only names with a digit suffix are split. SampleLines defaults to 1, in which
                // case the rectangle is returned unchanged.
                if (i != -1)
                {
                    return DoMultiMAreaLayout(SampleLines, i, mode, ref moduleVp);
                }
            }
            else
            {
                Logger.WriteLineWarning("[RenderLayout.ComputeLayout]: can't find viewport, entry name is {0}, display format:{1}.", dispName, mode);
                return ProcessMgr.ParamResult.InvalidParam;
            }

            return ProcessMgr.ParamResult.OK;
        }

        /// <summary>
        /// Only the size is kept and the origin is set to 0,0, so every computed viewport is
        /// relative to the viewport's own corner. For example, (100,50)-(900,650) becomes 0..800 by
        /// 0..600.
        /// </summary>
        public void SetLayoutViewPort(IntRect viewPortRect)
        {
            _viewPort.Left = 0;
            _viewPort.Right = viewPortRect.Right - viewPortRect.Left;
            _viewPort.Top = 0;
            _viewPort.Bottom = viewPortRect.Bottom - viewPortRect.Top;
        }

        #endregion
        #region Private Methods ***************************************************

        /// <summary>
        /// Without time motion, or with an unmapped format/priority pair, the result is -1 cast to
        /// the enum, which is then used as-is for the layout lookup.
        /// </summary>
        private DisplayModeEnum GetDisplayMode(bool hasTimeMotion)
        {
            var mode = (DisplayModeEnum)(-1);
            if (hasTimeMotion)
            {
                var key = string.Format("{0}/{1}", _dispFormat, _dispPriority);
                if (_displayFormatMap.ContainsKey(key))
                {
                    mode = _displayFormatMap[key];
                }
            }
            return mode;
        }

        #endregion


    }

}
