/*
 * IsWin is true for Windows and WindowsCe alike, and false for every other platform.
 */
namespace Alsaren.Infrastructure
{
    public static class AlsarenOsPlatformExtension
    {
        public static bool IsWin(this AlsarenOsPlatform platform)
        {
            return platform == AlsarenOsPlatform.Windows || platform == AlsarenOsPlatform.WindowsCe;
        }
    }
}
