namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Presets used where the scan converter is the Windows native library.
    /// </summary>
    internal sealed class ImagePPNative_Win : ImagePP
    {
    }
}
