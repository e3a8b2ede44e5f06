using System.IO;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Opens a configuration file shipped with the library for reading.
    /// </summary>
    internal static class ResourceStream
    {
        public static Stream Read(string fullName)
        {
            return new FileStream(fullName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    }
}
