namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Presets used where the scan converter is the Linux native library.
    /// </summary>
    internal sealed class ImagePPNative : ImagePP
    {
    }
}
