namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Scan patterns (the ScanPattern parameter).
    /// </summary>
    public enum ScanPatternEnum
    {
        Unknown = 0,
        Sector = 1,
        RecLinear = 2,
        Rotary = 3,
        SektorRadiusEstimation = 4,
        MultiFrameRect = 5,
        MultiFrameSector = 6,
        HighVolume = 7,
    }
}
