/*
 * Defines the fixed set of mode kinds as shared static instances, and turns a mode name plus a
 * description into a ModeType. CreateInstance copies a kind's name and enum value into a new
 * object that carries a description. GetModeTypeFromName chooses which kind a given name maps to.
 * Equality inherited from ModeTypeBase compares only name and value, so a described copy still
 * equals the static field it was made from.
 */
using System;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.DataManager.Modes
{
    public sealed class ModeType : ModeTypeBase
    {
        /// <summary>
        /// Private, so instances come only from the static fields below or from copies made by
        /// CreateInstance.
        /// </summary>
        private ModeType(string name, ModeTypeEnum type)
            : base(name, type)
        {
        }

        /// <summary>
        /// The protected Description setter is reachable from this derived class, so it can be set
        /// in the initializer. Description is not compared, so Doppler.CreateInstance("x") ==
        /// Doppler is true.
        /// </summary>
        public static ModeType CreateInstance(ModeTypeBase typeBase, string description)
        {
            return new ModeType(typeBase.Name, typeBase.Value) { Description = description };
        }

        public override string ToString()
        {
            // With no description the base format is used, e.g. "Name:Record, Type:None.";
            // otherwise the description is appended to the same fields.
            return string.IsNullOrEmpty(Description) ? base.ToString() : string.Format("Name:{0}, Type:{1}, Description:{2}.", Name, Value, Description);
        }

        /// <summary>
        /// The four record and cache names return the shared static instances and ignore
        /// description; other known names get a fresh copy carrying description, and unmatched
        /// names return null. Several names collapse into one kind: N.PWD, N.CWD, N.MultiDoppler
        /// and N.MultiTDDoppler all yield a copy of Doppler, whose Name is N.PWD and whose Value is
        /// DopplerPW, so the input name is not kept.
        /// </summary>
        public static ModeType GetModeTypeFromName(string name, string description)
        {
            return name == "Record" ? Record
            : name == "RenderRecord" ? RenderRecord
            : name == "RenderCache" ? RenderCache
            : name == "ModeRecord" ? ModeRecord
            : name == N.B || name == N.PWV ? Tissue2D.CreateInstance(description)
            : name == N.CFI ? Flow2D.CreateInstance(description)
            : name == N.TM ? TissueM.CreateInstance(description)
            : name == N.FM ? FlowM.CreateInstance(description)
            : name == N.PWD || name == N.CWD || name == N.MultiDoppler || name == N.MultiTDDoppler ? Doppler.CreateInstance(description)
            : name == N.Trace ? Trace.CreateInstance(description)
            : name == N.V3D ? Tissue3D.CreateInstance(description)
            : name == N.Flow3D ? Flow3D.CreateInstance(description)
            : name == N.DopplerAudio ? DopplerAudio.CreateInstance(description)
            : name == N.PWVTM ? PwvTm.CreateInstance(description)
            : name == N.STRAINRATETM ? StrainRateTm.CreateInstance(description)
            : name == "FlowMAM" ? FlowMAM.CreateInstance(description) : null;
        }

        public static readonly ModeTypeBase Tissue2D = new ModeType(N.B, ModeTypeEnum.Tissue2D);
        public static readonly ModeTypeBase Flow2D = new ModeType(N.CFI, ModeTypeEnum.Flow2D);
        public static readonly ModeTypeBase TissueM = new ModeType(N.TM, ModeTypeEnum.TissueMMode);
        public static readonly ModeTypeBase FlowM = new ModeType(N.FM, ModeTypeEnum.FlowMMode);
        public static readonly ModeTypeBase Doppler = new ModeType(N.PWD, ModeTypeEnum.DopplerPW);
        public static readonly ModeTypeBase Trace = new ModeType(N.Trace, ModeTypeEnum.Trace);
        public static readonly ModeTypeBase Tissue3D = new ModeType(N.V3D, ModeTypeEnum.Tissue3D);
        public static readonly ModeTypeBase Flow3D = new ModeType(N.Flow3D, ModeTypeEnum.Flow3D);
        public static readonly ModeTypeBase DopplerAudio = new ModeType(N.DopplerAudio, ModeTypeEnum.DopplerAudio);
        public static readonly ModeTypeBase FlowMAM = new ModeType("FlowMAM", ModeTypeEnum.FlowMAM);
        /// <summary>
        /// PwvTm and StrainRateTm share TissueMMode with TissueM but have different names, so they
        /// compare unequal to it while IsTissue still holds for all three.
        /// </summary>
        public static readonly ModeType PwvTm = new ModeType(N.PWVTM, ModeTypeEnum.TissueMMode);
        public static readonly ModeType StrainRateTm = new ModeType(N.STRAINRATETM, ModeTypeEnum.TissueMMode);
        /// <summary>
        /// These kinds use ModeTypeEnum.None, so IsTissue, IsFlow, IsDoppler and IsEcg are false
        /// for them and Dimensions returns 10.
        /// </summary>
        public static readonly ModeType ECG = new ModeType("ECG", ModeTypeEnum.None);
        public static readonly ModeType Record = new ModeType("Record", ModeTypeEnum.None);
        public static readonly ModeType RenderRecord = new ModeType("RenderRecord", ModeTypeEnum.None);
        public static readonly ModeType RenderCache = new ModeType("RenderCache", ModeTypeEnum.None);
        public static readonly ModeType ModeRecord = new ModeType("ModeRecord", ModeTypeEnum.None);
        public static readonly ModeType ProcessingCache = new ModeType("ProcessingCache", ModeTypeEnum.None);
        /// <summary>
        /// Both share the Trace value with Trace but have other names, so IsEcg is true for them
        /// while they never equal Trace.
        /// </summary>
        public static readonly ModeTypeBase CardicSoundTrace = new ModeType(N.CardicSoundTrace, ModeTypeEnum.Trace);
        public static readonly ModeTypeBase PulseTrace = new ModeType(N.PulseTrace, ModeTypeEnum.Trace);
    }
}
