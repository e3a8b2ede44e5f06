/*
 * Compression choices: none, JPEG or GZIP, with None as default.
 */
namespace Alsaren.DataManager.Render
{
    public enum CompressionEnum
    {
        None,
        JPEG,
        GZIP
    }
}
