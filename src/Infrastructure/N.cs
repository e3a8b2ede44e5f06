/*
 * Holds the mode type and mode record names as string constants, so that every caller uses the
 * same spelling. Each value is spelled exactly as its member name, with the same case and
 * underscores, so a constant's name and its text are interchangeable.
 */
namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Mode names: the names of the mode types and of their mode records.
    /// </summary>
    public static class N
    {
        public const string ATI = "ATI";
        public const string B = "B";
        public const string B3D = "B3D";
        public const string BSTIC = "BSTIC";
        public const string C3D = "C3D";
        /// <summary>
        /// Both the name and the value keep this spelling, and a lookup by this text has to match
        /// it letter for letter.
        /// </summary>
        public const string CardicSoundTrace = "CardicSoundTrace";
        public const string CBI = "CBI";
        public const string CBISync = "CBISync";
        public const string CFI = "CFI";
        public const string CFIFree3D = "CFIFree3D";
        public const string CFISTIC = "CFISTIC";
        public const string CFIV3D = "CFIV3D";
        public const string CFREE3D = "CFREE3D";
        public const string CWD = "CWD";
        public const string DopplerAudio = "DopplerAudio";
        public const string EI = "EI";
        public const string Flow3D = "Flow3D";
        public const string FM = "FM";
        public const string FREE3D = "FREE3D";
        /// <summary>
        /// Unlike most of the names around it, this one is mixed case, and the value keeps that
        /// case as written.
        /// </summary>
        public const string Mcfi = "Mcfi";
        public const string MCut = "MCut";
        public const string ModeRecord = "ModeRecord";
        public const string Mpdi = "Mpdi";
        /// <summary>
        /// The underscore is part of the value, so this name is distinct from both Mpdi and CBI.
        /// </summary>
        public const string Mpdi_CBI = "Mpdi_CBI";
        public const string MultiDoppler = "MultiDoppler";
        public const string MultiTDDoppler = "MultiTDDoppler";
        public const string PDIFree3D = "PDIFree3D";
        public const string PDISTIC = "PDISTIC";
        public const string PDIV3D = "PDIV3D";
        public const string PulseTrace = "PulseTrace";
        public const string PWD = "PWD";
        public const string PWV = "PWV";
        public const string PWVTM = "PWVTM";
        public const string RT3D = "RT3D";
        public const string STIC = "STIC";
        /// <summary>
        /// The underscore and suffix are part of the value, so this name differs from STIC.
        /// </summary>
        public const string STIC_F = "STIC_F";
        public const string STRAINRATETM = "STRAINRATETM";
        public const string SWEI = "SWEI";
        public const string TherapyI = "TherapyI";
        public const string TM = "TM";
        public const string Trace = "Trace";
        public const string TVD = "TVD";
        public const string UltrafastCBI = "UltrafastCBI";
        public const string URM = "URM";
        public const string UrmCBI = "UrmCBI";
        public const string V3D = "V3D";
    }
}
