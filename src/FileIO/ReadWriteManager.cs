/*
 * Keeps a process-wide registry of format readers and writers, which the static constructor seeds
 * with VrdReadWrite. Add keeps the entries of one format in ascending Version order, and Get takes
 * the last match, so the highest version wins. GetFileVersion reads a VRD file's header to learn
 * which version to request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alsaren.DataManager.FileIO
{
    internal class ReadWriteManager
    {
        private static readonly IList<IReadWrite> ReadWrites;

        static ReadWriteManager()
        {
            ReadWrites = new List<IReadWrite>();

            Add(new VrdReadWrite());
        }

        /// <summary>
        /// Reads a string stored as a 4-byte byte count followed by that many UTF-16 bytes.
        /// </summary>
        private static string ReadString(Stream stream)
        {
            int length = ReadInt(stream);

            byte[] data = new byte[length];
            stream.Read(data, 0, length);

            return System.Text.Encoding.Unicode.GetString(data);
        }

        private static int ReadInt(Stream stream)
        {
            byte[] data = new byte[4];
            stream.Read(data, 0, 4);

            return BitConverter.ToInt32(data, 0);
        }

        /// <summary>
        /// Inserts before the first entry of the same format that has a higher version, and appends
        /// otherwise. Example: with VRD 10 and 30 registered, adding VRD 20 places it between them.
        /// </summary>
        public static void Add(IReadWrite readWrite)
        {
            if (ReadWrites.Count == 0)
            {
                ReadWrites.Add(readWrite);
            }
            else
            {
                bool added = false;
                for (int i = 0; i < ReadWrites.Count; i++)
                {
                    IReadWrite temp = ReadWrites[i];

                    if (temp.Format == readWrite.Format && temp.Version > readWrite.Version)
                    {
                        ReadWrites.Insert(i, readWrite);
                        added = true;
                        break;
                    }
                }

                if (!added)
                {
                    ReadWrites.Add(readWrite);
                }
            }
        }

        public static IReadWrite Get(string format, int version = 0)
        {
            if (version == 0)
            {
                return ReadWrites.LastOrDefault(x => string.Equals(x.Format, format, StringComparison.OrdinalIgnoreCase));
            }

            // A non-zero version matches by band of ten through integer division. Asking for 23
            // accepts versions 20 to 29 and returns the highest of them.
            return ReadWrites.LastOrDefault(x => string.Equals(x.Format, format, StringComparison.OrdinalIgnoreCase) && x.Version / 10 == version / 10);
        }

        public static int GetFileVersion(string filePath, string format)
        {
            // Only VRD files have a header that is read; other formats report 0. A VRD file whose
            // leading string is not the expected marker also reports 0.
            if (format.ToUpper() == "VRD")
            {
                using (AlsarenFileStream stream = new AlsarenFileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                             4096, FileOptions.None))
                {
                    string version = ReadString(stream);
                    if (version != "VINNOVRD")
                    {
                        return 0;
                    }

                    return ReadInt(stream);
                }
            }

            return 0;
        }
    }
}
