/*
 * Gives four strategy parameters one shared numbering. Undefined is 0, so it is also the default
 * value of an unset field of this type.
 */
namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Frame-combining strategies (OTVFStrategy, MULTICHANNEL_OTVF_STRATEGY_TYPE, RebootMethod, OTVFFTrategySel).
    /// </summary>
    public enum OTVFStrategy
    {
        Undefined = 0,
        Auto = 1,
        Customize = 2,
        COMBINE = 3,
        DO_NOT_COMBINE = 4,
        Bypass = 5,
        FrameInterleave = 6,
        ReBeam = 7,
        PrescanProcess = 8,
        B_VFU_Rad = 9,
    }
}
