/*
 * Numbers the values a FImMode parameter can take, 0 through 12, and reserves -1 for a value that
 * names none of them.
 */
namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Flow imaging modes (the FImMode parameter).
    /// </summary>
    public enum FImModesEnum
    {
        _undefined_ = -1,
        VELOCITY = 0,
        AMPLITUDE = 1,
        DIRECTION = 2,
        TISSUE_VELOCITY = 3,
        THI = 4,
        SWEI = 5,
        VFI = 6,
        CVI_V = 7,
        FLOW_AREA = 8,
        PARAMETAR_FX = 9,
        PARAMETER_DIRECTION = 10,
        PARAMETER_VELOCITY = 11,
        Volume_Flow = 12,
    }
}
