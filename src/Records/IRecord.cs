/*
 * Record contract: set the probe application from family name, type info and native id, and read
 * its ImagePP.
 */
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Records;

namespace Alsaren.DataManager.Records
{
    public interface IRecord
    {
        void SetProbeApp(string familyName, string typeInfo, string nativeId);
        ImagePP ImagePP { get; }
    }
}
