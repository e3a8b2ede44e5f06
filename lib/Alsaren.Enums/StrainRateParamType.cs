namespace Alsaren.Enums
{
    /// <summary>
    /// The quantity a strain rate time-motion trace shows.
    /// </summary>
    public enum StrainRateParamType
    {
        StrainRate,
        Strain
    }
}
