namespace Alsaren.Infrastructure
{
    /// <summary>
    /// The operating system the program runs on; ServiceManager.Os holds the current one.
    /// </summary>
    public enum AlsarenOsPlatform
    {
        Unknown,
        Windows,
        WindowsCe,
        Linux,
        MacOs
    }
}
