/*
 * Maps category strings to ParamCategoryEnum, decodes raw bytes by VarParamType, and converts a
 * store record's frame data.
 */
using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.FileIO
{
    internal interface IDataConverter
    {
        ParamCategoryEnum ToParamCategory(string category);
        object Deserialize(VarParamType varType, byte[] pureData);
        void ConvertFrameData(IStoreRecord storeRecord);
    }
}
