/*
 * Maps a mode record to named groups of process units and render units that are defined in an XML
 * configuration. The configuration is loaded lazily, once, into two dictionaries keyed by group
 * name. Both public getters call Init first. Init runs ParseConfiguration under a double-checked
 * lock: it reads the Color MAM feature flag, then loads the XML and fills the controller and
 * render dictionaries. GetRenderCacheNode and GetProcessControllers each build a group name from
 * the mode kind, the scan pattern and the render record's support mode. The getters then copy the
 * matching group's nodes into a new VList.
 */
using Alsaren.Collections;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;

namespace Alsaren.DataManager.Process.ProcessUnits
{
    /// <summary>
    /// Configuration class of process units.
    /// </summary>
    internal class ProcessUnitConfiguration
    {
        /// <summary>
        /// Shared instance. The constructor is public, so other instances can exist, and each one
        /// loads the configuration on its own.
        /// </summary>
        public static readonly ProcessUnitConfiguration Instance = new ProcessUnitConfiguration();

        #region Fields

        /// <summary>
        /// Set only after ParseConfiguration returns. If parsing throws, the flag stays false and a
        /// later call parses again into dictionaries that may already hold some groups.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Private lock object, so no code outside this class can hold the lock that guards
        /// parsing.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// ModeType - ProcessUnitNodes 
        /// </summary>
        private readonly Dictionary<string, List<ProcessUnitNode>> _processControllers;

        /// <summary>
        /// ModeType - RenderUnitNodes
        /// </summary>
        private readonly Dictionary<string, List<RenderUnitNode>> _renders;

        #endregion Fields

        /// <summary>
        /// False until Init has run ParseConfiguration. Afterwards it is true only when the product
        /// resource value equals 1.
        /// </summary>
        internal bool ColorMAMSupport { get; private set; }

        #region Methods

        /// <summary>
        /// Only creates the empty dictionaries. No configuration is read until a getter calls Init.
        /// </summary>
        public ProcessUnitConfiguration()
        {
            _processControllers = new Dictionary<string, List<ProcessUnitNode>>();
            _renders = new Dictionary<string, List<RenderUnitNode>>();
            ColorMAMSupport = false;
        }

        /// <summary>
        /// The outer check skips the lock once loading is done. The inner check stops a thread that
        /// waited on the lock from parsing a second time after another thread has finished.
        /// </summary>
        private void Init()
        {
            if (!_initialized)
            {
                lock (_lock)
                {
                    if (!_initialized)
                    {
                        ParseConfiguration();
                        _initialized = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list holding the render units of one group. The list is empty when no mode
        /// branch picks a name, for example a kind that is not tissue, flow, Doppler or ECG.
        /// </summary>
        public IReadableList<RenderUnitNode> GetRenderCacheNode(ModeRecord modeRecord)
        {
            Init();
            string modeRenderModulesName = null;
            var modeRenderModules = new VList<RenderUnitNode>();
            ModeType modeKind = modeRecord.Kind();

            if (modeKind.IsTissue())
            {
                if (modeKind.Dimensions() == 1)
                {
                    if (modeKind.Name == N.PWVTM)
                    {
                        modeRenderModulesName = "PWV";
                    }
                    else if (modeKind.Name == N.STRAINRATETM)
                    {
                        modeRenderModulesName = "StrainRate";
                    }
                    else
                    {
                        // FlowMAM needs both the product flag and a true EnableFlowMAM parameter.
                        // Otherwise IsMAM picks MAM or TM, and TM is used when IsMAM is absent.
                        if (ColorMAMSupport && modeRecord.Record.TryGetStaticParameter(ParamCategoryEnum.System, RecordParams.EnableFlowMAM, out object obj) && (bool)obj)
                        {
                            modeRenderModulesName = "FlowMAM";
                        }
                        else
                        {
                            bool isMAM = false;
                            if (modeRecord.Record.TryGetStaticParameter(ParamCategoryEnum.System, RecordParams.IsMAM, out obj))
                            {
                                isMAM = (bool)obj;
                            }
                            modeRenderModulesName = isMAM ? "MAM" : "TM";
                        }
                    }

                }
                else
                {
                    // The return value is ignored. A null pattern, including the not-found case
                    // when it comes back null, falls back to Sector.
                    modeRecord.Record.TryGetParameter(RecordParams.ScanPattern, out var pattern);
                    if (pattern == null)
                    {
                        pattern = (int)ScanPatternEnum.Sector;
                    }
                    // pattern holds a boxed int, so it is unboxed to int before the cast to the
                    // enum.
                    ScanPatternEnum patternEnum = (ScanPatternEnum)(int)pattern;
                    if (patternEnum == ScanPatternEnum.RecLinear)
                    {
                        modeRenderModulesName = "B/4D";
                    }
                    else if (patternEnum == ScanPatternEnum.Rotary)
                    {
                        modeRenderModulesName = "B/3D";
                    }
                    else
                    {
                        // Default for Sector and other patterns. The support-mode checks below may
                        // replace it.
                        modeRenderModulesName = "Tissue+Flow";

                        // SoutSupportMode is consulted only when PnoutSupportMode is not found.
                        var isSupport = modeRecord.RenderRecord.TryGetParameter(RecordParams.PnoutSupportMode, out var supportMode);
                        if (!isSupport)
                        {
                            isSupport = modeRecord.RenderRecord.TryGetParameter(RecordParams.SoutSupportMode, out supportMode);
                        }
                        if (isSupport && ((string)supportMode == N.FREE3D || (string)supportMode == N.CFREE3D))
                        {
                            modeRenderModulesName = "B/Free3D";
                        }

                        // Applies only when RTMCutView is true. For example, support mode RT3D
                        // with cut view gives "B/4D". Support modes other than the four listed
                        // keep the name set above.
                        if (modeRecord.GetParameter<bool>(RecordParams.RTMCutView))
                        {

                            if (isSupport && ((string)supportMode == N.V3D || (string)supportMode == N.STIC))
                                modeRenderModulesName = "B/3D";
                            else if (isSupport && ((string)supportMode == N.RT3D || (string)supportMode == N.MCut))
                                modeRenderModulesName = "B/4D";
                        }
                    }
                }
            }
            else if (modeKind == ModeType.Flow2D)
            {
                modeRenderModulesName = "Tissue+Flow";
            }
            else if (modeKind == ModeType.Flow3D)
            {
                modeRenderModulesName = "Tissue+Flow";
                // ScanAreaMode defaults to "None". "None", "Pre34D" and "Pre34DLoaded" keep
                // "Tissue+Flow". Any other value selects Free3D for the CFI/PDI free-3D
                // descriptions and V3D otherwise. GetProcessControllers applies the same test, so
                // keep the two in step.
                var fim3D = modeRecord.GetParameter(ParamCategoryEnum.ST, RecordParams.ScanAreaMode, "None");
                if (fim3D != "None" && fim3D != "Pre34D" && fim3D != "Pre34DLoaded")
                {
                    if (modeKind.Description == N.CFIFree3D || modeKind.Description == N.PDIFree3D)
                    {
                        modeRenderModulesName = "Tissue+FlowFree3D";
                    }
                    else
                    {
                        modeRenderModulesName = "Tissue+FlowV3D";
                    }
                }
            }
            else if (modeKind.IsDoppler())
            {
                modeRenderModulesName = "Doppler";
            }
            else if (modeKind.IsEcg())
            {
                modeRenderModulesName = "ECG";
            }

            // The break makes the body run at most once, so this acts as an if. A name with no
            // Render entry in the XML makes the dictionary indexer throw KeyNotFoundException.
            while (modeRenderModulesName != null)
            {
                foreach (var rn in _renders[modeRenderModulesName])
                {
                    modeRenderModules.Add(rn);
                }
                break;
            }

            // Caller gets its own list. Adding to or removing from it does not change the
            // configured group.
            return modeRenderModules;
        }

        /// <summary>
        /// Unlike GetRenderCacheNode, this returns an empty list, without throwing, when no group
        /// name is chosen or the name has no Controller entry. Only Item1 of the tuple is used for
        /// the lookup.
        /// </summary>
        public IReadableList<ProcessUnitNode> GetProcessUnitNodes(ModeRecord modeRecord)
        {
            Init();
            var processors = new VList<ProcessUnitNode>();
            var controller = GetProcessControllers(modeRecord);
            if (controller != null)
            {
                var found = _processControllers.TryGetValue(controller.Item1, out var units);
                if (found)
                {
                    foreach (var p in units)
                    {
                        processors.Add(p);
                    }
                }
            }

            return processors;
        }

        /// <summary>
        /// Returns the controller group name paired with the mode kind, or null for kinds none of
        /// the branches handle. Two-dimensional tissue resolves in order: URM description, then the
        /// pattern type, then the Free3D or ATI override, then the replay suffix. If none of these
        /// sets a type, it falls through to the VFURad or plain B names.
        /// </summary>
        private Tuple<string, ModeTypeBase> GetProcessControllers(ModeRecord modeRecord)
        {
            Tuple<string, ModeTypeBase> result = null;

            ModeType modeKind = modeRecord.Kind();
            if (modeKind.IsTissue())
            {
                if (modeKind.Dimensions() == 1)
                {
                    if (modeKind.Name == N.PWVTM)
                    {
                        result = new Tuple<string, ModeTypeBase>("PWV", modeKind);
                    }
                    else
                    {
                        result = new Tuple<string, ModeTypeBase>(N.TM, modeKind);
                    }
                }
                else
                {
                    string type = null;

                    // Same value as modeKind. The null check protects the Description reads below.
                    ModeType modeRecordKind = modeRecord.Kind();
                    if (modeRecordKind != null
                        && modeRecordKind.IsTissue()
                        && modeRecordKind.Description == N.URM)
                    {
                        // URM returns straight away, without the "_Replay" suffix that other
                        // pattern-based types get.
                        type = "URM";
                        result = new Tuple<string, ModeTypeBase>(type, modeKind);
                    }
                    else
                    {
                        modeRecord.Record.TryGetParameter(RecordParams.ScanPattern, out var pattern);
                        if (pattern == null)
                        {
                            pattern = (int)ScanPatternEnum.Sector;
                        }

                        ScanPatternEnum patternEnum = (ScanPatternEnum)(int)pattern;
                        // Rotary starts as "B/3D" and becomes "B/STIC" for the STIC support modes.
                        // Here SoutSupportMode is used when Pnout is null or empty, not only when
                        // it is missing.
                        if (patternEnum == ScanPatternEnum.Rotary)
                        {
                            type = "B/3D";
                            string ORM3DMode = modeRecord.RenderRecord.GetParameter<string>(RecordParams.PnoutSupportMode);
                            if (string.IsNullOrEmpty(ORM3DMode))
                                ORM3DMode = modeRecord.RenderRecord.GetParameter<string>(RecordParams.SoutSupportMode);

                            if (ORM3DMode == N.STIC || ORM3DMode == N.BSTIC || ORM3DMode == N.STIC_F)
                            {
                                type = "B/STIC";
                            }
                        }
                        else if (patternEnum == ScanPatternEnum.RecLinear)
                        {
                            type = "B/4D";
                        }

                        // Checked after the pattern, so Free3D replaces B/3D, B/STIC or B/4D. For
                        // example, RecLinear with Pnout FREE3D gives "B/Free3D".
                        var isSupport = modeRecord.RenderRecord.TryGetParameter(RecordParams.PnoutSupportMode, out var supportMode);
                        if (!isSupport)
                        {
                            isSupport = modeRecord.RenderRecord.TryGetParameter(RecordParams.SoutSupportMode, out supportMode);
                        }
                        if (isSupport && ((string)supportMode == N.FREE3D || (string)supportMode == N.CFREE3D))
                        {
                            if (patternEnum == ScanPatternEnum.SektorRadiusEstimation)
                            {
                                type = "B/VFURad/Free3D";
                                // RebootMethod defaults to ReBeam. Only PrescanProcess drops the
                                // VFURad part here.
                                OTVFStrategy rebootMethod = modeRecord.GetParameter(RecordParams.RebootMethod, OTVFStrategy.ReBeam);
                                if (rebootMethod == OTVFStrategy.PrescanProcess)
                                {
                                    type = "B/Free3D";
                                }
                            }
                            else
                            {
                                type = "B/Free3D";
                            }
                        }
                        else if (modeRecordKind != null
                            && modeRecordKind.IsTissue()
                            && modeRecordKind.Description == N.ATI)
                        {
                            // Reached only when the support mode is not Free3D. It replaces any
                            // type set from the pattern.
                            type = "ATI";
                        }

                        if (type != null)
                        {
                            // Any record that is not a LiveRecord gets the suffix. For example, a
                            // replayed Rotary record gives "B/3D_Replay", and the XML needs a
                            // Controller with that exact key or no units are returned.
                            if (!(modeRecord.GetRecord() is LiveRecord))
                            {
                                type += "_Replay";
                            }
                            result = new Tuple<string, ModeTypeBase>(type, modeKind);
                        }
                        else
                        {
                            // Reached for patterns other than Rotary and RecLinear with no Free3D
                            // or ATI match. None of these names gets the replay suffix.
                            if (patternEnum == ScanPatternEnum.SektorRadiusEstimation)
                            {
                                string type2dR = "B/VFURad";
                                // supportMode still holds the value read at the Pnout/Sout lookup
                                // above.
                                if (modeRecord.GetParameter<bool>(RecordParams.RTMCutView))
                                {
                                    if ((string)supportMode == N.V3D)
                                        type2dR = "B/VFURad/3D";
                                    else if ((string)supportMode == N.RT3D || (string)supportMode == N.MCut)
                                        type2dR = "B/VFURad/4D";
                                    else if ((string)supportMode == N.STIC)
                                        type2dR = "B/VFURad/STIC";
                                }

                                // Under PrescanProcess, "/VFURad" is removed for CBI, for CBISync,
                                // or when FocusNum is at least 20020, with 20030 passed as the
                                // default. Trace: "B/VFURad/4D" has "/VFURad" at index 1, and
                                // Remove(1, 7) leaves "B/4D". Plain "B/VFURad" becomes "B".
                                OTVFStrategy rebootMethod = modeRecord.GetParameter(RecordParams.RebootMethod, OTVFStrategy.ReBeam);
                                if (rebootMethod == OTVFStrategy.PrescanProcess)
                                {
                                    // => without "/VFURad"
                                    if (modeRecord.Kind().Description == N.CBI
                                        || modeRecord.Kind().Description == N.CBISync
                                        || modeRecord.Record.GetDirectValue<int>(RecordParams.FocusNum, 20030, true) >= 20020)
                                    {
                                        var t1 = "/VFURad";
                                        // Every value type2dR can hold starts with "B/VFURad", so
                                        // IndexOf never returns -1 here.
                                        var idx = type2dR.IndexOf(t1);
                                        type2dR = type2dR.Remove(idx, t1.Length);
                                    }
                                }
                                else if (modeRecord.Kind().Description == N.CBISync && rebootMethod == OTVFStrategy.ReBeam && !modeRecord.GetParameter<bool>(RecordParams.DrivenByECG))
                                {
                                    // CBISync under ReBeam that is not driven by ECG also drops
                                    // "/VFURad", with the same removal as above.
                                    var t2 = "/VFURad";
                                    var idx = type2dR.IndexOf(t2);
                                    type2dR = type2dR.Remove(idx, t2.Length);
                                }

                                result = new Tuple<string, ModeTypeBase>(type2dR, modeKind);
                            }
                            else
                            {
                                // Plain B is the default. CBISync moves to "B/VFURad" when
                                // RebootMethod is B_VFU_Rad, or when it is ReBeam and DrivenByECG
                                // is true.
                                result = new Tuple<string, ModeTypeBase>(N.B, modeKind);
                                if (modeRecord.Kind().Description == N.CBISync)
                                {
                                    var rebootMethod = modeRecord.GetParameter(RecordParams.RebootMethod, OTVFStrategy.ReBeam);
                                    if (rebootMethod == OTVFStrategy.B_VFU_Rad
                                            || (rebootMethod == OTVFStrategy.ReBeam && modeRecord.GetParameter<bool>(RecordParams.DrivenByECG)))
                                    {
                                        result = new Tuple<string, ModeTypeBase>("B/VFURad", modeKind);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else if (modeKind == ModeType.Flow2D)
            {
                string v = N.CFI;
                // FImMode is read as an int and cast to the enum. VFI, THI and SWEI get their own
                // groups, and every other value keeps N.CFI.
                var fimMode = (FImModesEnum)modeRecord.GetParameter<int>(RecordParams.FImMode);
                if (fimMode == FImModesEnum.VFI)
                {
                    v = N.EI;
                }
                else if (fimMode == FImModesEnum.THI)
                {
                    v = N.TherapyI;
                }
                else if (fimMode == FImModesEnum.SWEI)
                {
                    v = N.SWEI;
                }
                result = new Tuple<string, ModeTypeBase>(v, modeRecord.Kind());
            }
            else if (modeKind == ModeType.Flow3D)
            {
                string v = N.CFI;
                var fim3D = modeRecord.GetParameter(ParamCategoryEnum.ST, RecordParams.ScanAreaMode, "None");
                // Same ScanAreaMode test as in GetRenderCacheNode, but it yields controller names
                // "FlowFree3D" and "FlowV3D".
                if (fim3D != "None" && fim3D != "Pre34D" && fim3D != "Pre34DLoaded")
                {
                    if (modeKind.Description == N.CFIFree3D || modeKind.Description == N.PDIFree3D)
                    {
                        v = "FlowFree3D";
                    }
                    else
                    {
                        v = "FlowV3D";
                    }
                }
                result = new Tuple<string, ModeTypeBase>(v, modeRecord.Kind());
            }
            else if (modeKind == ModeType.FlowM)
            {
                result = new Tuple<string, ModeTypeBase>(N.FM, modeRecord.Kind());
            }
            else if (modeKind == ModeType.Doppler)
            {
                result = new Tuple<string, ModeTypeBase>("Doppler", modeKind);
            }
            else if (modeKind == ModeType.DopplerAudio)
            {
                result = new Tuple<string, ModeTypeBase>(N.DopplerAudio, ModeType.DopplerAudio);
            }
            else if (modeKind.IsEcg())
            {
                result = new Tuple<string, ModeTypeBase>(N.Trace, modeKind);
            }
            return result;
        }

        /// <summary>
        /// Each Controller element's "k" attribute becomes a dictionary key. A repeated key makes
        /// Dictionary.Add throw ArgumentException, and a missing attribute causes a
        /// NullReferenceException when Value is read.
        /// </summary>
        private void ParseProcessUnitNodes(XmlNodeList controllers)
        {
            foreach (XmlNode processNode in controllers)
            {
                string key = processNode.Attributes["k"].Value;
                var modules = new List<ProcessUnitNode>();
                // The list is registered before it is filled, so the units added below appear
                // under this key.
                _processControllers.Add(key, modules);
                var units = processNode.SelectNodes("./ProcessUnits/ProcessUnit");
                foreach (XmlNode unit in units)
                {
                    // key is reused for the unit name. The controller key has already been added,
                    // so overwriting it here is harmless.
                    key = unit.Attributes["n"].Value;
                    string optionKey = null;
                    var attr = unit.Attributes["o"];
                    if (attr != null)
                    {
                        optionKey = attr.Value;
                    }

                    // Created for every unit, so a unit without children gets an empty list rather
                    // than null.
                    var childUnits = new NotificationList<ProcessUnitNode>(null, 4);
                    // Every child element is read for an "n" attribute. Comment and text nodes
                    // inside a ProcessUnit are skipped, so each child element must carry
                    // "n".
                    foreach (var cNode in unit.ChildNodes.OfType<XmlElement>())
                    {
                        var cKey = cNode.Attributes["n"].Value;
                        string cOptionKey = null;
                        var cAttr = cNode.Attributes["o"];
                        if (cAttr != null)
                        {
                            cOptionKey = cAttr.Value;
                        }
                        // Children are read one level deep only. Each child node is built with a
                        // null child list.
                        childUnits.Add(new ProcessUnitNode(cKey, cOptionKey, Factory.ProcessModuleCreator, null));
                    }
                    var pUnit = new ProcessUnitNode(key, optionKey, Factory.ProcessModuleCreator, childUnits);
                    modules.Add(pUnit);
                }
            }
        }

        /// <summary>
        /// Same pattern as ParseProcessUnitNodes, but each group is keyed by the "type" attribute
        /// and render units take no children.
        /// </summary>
        private void ParseRenderNodes(XmlNodeList renderNodes)
        {
            foreach (XmlNode renderNode in renderNodes)
            {
                string key = renderNode.Attributes["type"].Value;
                var modules = new List<RenderUnitNode>();
                // A repeated "type" value throws ArgumentException, and parsing stops at that
                // point.
                _renders.Add(key, modules);

                var units = renderNode.SelectNodes("./RenderUnits/RenderUnit");
                foreach (XmlNode unit in units)
                {
                    key = unit.Attributes["n"].Value;
                    string optionKey = null;
                    var attr = unit.Attributes["o"];
                    if (attr != null)
                    {
                        optionKey = attr.Value;
                    }
                    var rUnit = new RenderUnitNode(key, optionKey, Factory.ProcessModuleCreator);
                    modules.Add(rUnit);
                }
            }
        }

        private void LoadProcessUnitConfiguration()
        {
            // The full path is resolved from the configuration file name and read through
            // ResourceStream. The stream is disposed once XmlDocument.Load finishes.
            var xmlConfig = LayoutConfiguration.GetConfigFullName(ProcessConfigurationFile);
            var doc = new XmlDocument();
            using (var stream = ResourceStream.Read(xmlConfig))
            {
                doc.Load(stream);
            }

            //- ONLINE data PROCESSOR
            var controllers = doc.SelectNodes("./Controllers/Controller");
            // Controllers are parsed before renders. If controller parsing throws, the render
            // groups stay unloaded.
            ParseProcessUnitNodes(controllers);
            //RENDER DATA
            var renderNodes = doc.SelectNodes("./Controllers/Render");
            ParseRenderNodes(renderNodes);
        }

        private void ParseConfiguration()
        {
            // The flag is read before the XML is loaded. An absent setting gives the default 0,
            // which leaves Color MAM support off.
            ColorMAMSupport = ResourceManager.GetValue<int>("Product-OptionalFeatures", "Color MultiAngle M-mode", 0) == 1;
            LoadProcessUnitConfiguration();
        }

        private const string ProcessResourceFolder = "../etc/Process";
        /// <summary>
        /// File name passed to LayoutConfiguration.GetConfigFullName when the configuration is
        /// loaded.
        /// </summary>
        private const string ProcessConfigurationFile = "PostProcess.xml";

        #endregion Methods
    }
}
