/*
 * Code table identifiers. Several kinds have a 32 variant right after them, for example C_Tissue
 * 12 and C_Tissue32 13.
 */
namespace Alsaren.DataManager.GraphTransform
{
    public enum CodeTableEnum
    {
        C_Any,           // Used for inheritance, all codes are valid
        C_Arb,
        C_VFU,
        C_Doppler,
        C_Doppler32,
        C_FlowCode,
        C_Flow,
        C_Flow32,
        C_MMode,
        C_MMode32,
        C_TfaFlow,
        C_TfaTissue,
        C_Tissue,
        C_Tissue32
    }
}
