/*
 * Flag bits for data kinds. Combined members are ORs of single bits, for example CDE_FLOW = 2 | 4
 * | 8 = 0xE and CDE_TISSUE_COMPOUND = 1 | 0x100 = 0x101.
 */
using System;

namespace Alsaren.DataManager.GraphTransform
{
    [Flags]
    public enum CDE_DataType
    {
        /// <summary>
        /// 0xFF spans bits 0x01 through 0x80 only; higher members such as CDE_COMPOUND (0x100) lie
        /// outside it.
        /// </summary>
        CDE_ALL    = 0x0000ff,
        CDE_TISSUE = 0x0000001,
        CDE_FLOW   = (CDE_FLOW_COLOR | CDE_FLOW_CODE | CDE_FLOW_ARB),
        CDE_FLOW_COLOR = 0x0000002,
        CDE_FLOW_CODE  = 0x0000004,
        CDE_FLOW_ARB   = 0x0000008,
        CDE_TFA_TISSUE = 0x0000010,
        CDE_TFA_FLOW = 0x0000020,
        CDE_DOPPLER =  0x0000040,
        CDE_MMODE = 0x000080,
        CDE_COMPOUND = 0x000100,
        CDE_TISSUE_COMPOUND = (CDE_TISSUE | CDE_COMPOUND),  // used in CDE_InitDataSet
        CDE_FLOW_COLOR_PARAMS_ONLY = 0x000200,
        CDE_TISSUE_3D = 0x000400,
        CDE_TISSUELoRes = 0x004000,
        CDE_FLOW_SWEI = 0x008000,
        CDE_TISSUE_PMVI = 0x000800
    };
}
