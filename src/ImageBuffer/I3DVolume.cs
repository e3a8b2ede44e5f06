/*
 * A volume with a settable plane count and a time setter.
 */
using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.ImageBuffer
{
    public interface I3DVolume
    {
        int Planes { get; set; }
        void SetVolumnTime(TimeStamp time);
    }
}
