/*
 * Wraps FileStream and only forwards its two constructors to the base. It adds no behaviour, so
 * reading, writing and disposal are FileStream's own.
 */
using System.IO;

namespace Alsaren.DataManager.FileIO
{
    /// <summary>
    /// File stream used for record files.
    /// </summary>
    internal class AlsarenFileStream : FileStream
    {
        public AlsarenFileStream(string path, FileMode mode, FileAccess access, FileShare share)
            : base(path, mode, access, share)
        {
        }

        public AlsarenFileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
            : base(path, mode, access, share, bufferSize, options)
        {
        }
    }
}
