namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Setting keys of the process managers.
    /// </summary>
    public static class PMStr
    {
        public const string MinCineSpeed = "MinCineSpeed";
        public const string MaxCineSpeed = "MaxCineSpeed";
    }
}
