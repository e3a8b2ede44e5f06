namespace Alsaren.DataManager.GraphTransform
{
    /// <summary>
    /// Commands to the code tables; values follow declaration order, so new entries go before
    /// UNKNOWN.
    /// </summary>
    public enum CodeCommandEnum
    {
        C_ArbThreshold,
        C_AutoGMLevel,
        C_Baseline,
        C_CfGain,
        C_Colormap,
        C_Colormaps,
        C_ODContrastAdj,
        C_DopplerColormap,
        C_DopplerColormaps,
        C_DopplerCompress,
        C_DopplerGain,
        C_DopplerGainOffset,
        C_DopplerInvert,
        C_DopplerReject,    
        C_CodeAllowFlowColorTable, 
        C_CodeFrameRate, 
        C_FlashSuppression, 
        C_FlowBaseline,
        C_FlowColormap,   
        C_FlowColormaps, 
        C_FlowCompress, 
        C_FlowGain,
        C_FlowGainOffset, 
        C_FlowInvert, 
        C_FlowReject, 
        C_FlowTransparency, 
        C_FImMode,  
        C_FlowVariance, 
        C_FlowVelocityTransition,
        C_Gain, 
        C_GnCompensation,
        C_Invert,                          
        C_MModeColormap,    
        C_MModeColormaps,
        C_MModeCompress,   
        C_MModeGain,      
        C_MModeGainOffset,  
        C_MModeInvert,    
        C_MModeReject,   
        C_ParamRange, 
        C_Persistence, 
        C_MDFlowType, 
        C_LCReduction, 
        C_TfaFlowAlgorithm, /* added for Tfa Flow */
        C_TTPAlgType,	     /* keep an access to the algorithm choice in c_tfa_dll.dll and c_tfa_flow.dll*/
        C_TfaTissueFrameCount,
        C_TTPNLIndex,		 /* keep an access to the Nonlinear degree choice in c_tfa_dll.dll and c_tfa_flow.dll */
        C_TissueATO, 
        C_TissueATORef, /* added to play with the ATO experiment for the FT tissue images */
        C_TissueATOCallback, 
        C_TissueColormap,  
        C_TissueColormaps, 
        C_TissueCompress,  
        C_TissueGain,  
        C_TissueGainOffset,
        C_TissuePri, 
        C_TissuePriority, 
        C_TissuePriorityIndex, 
        C_TissuePriorityRange, 
        C_TissueReject, 
        C_TissueThreshold, 
        C_TissueType, 
        C_Transparent, 
        C_Variance,
        C_Tissue3DColormap,
        C_DynamicRangeIndexEI,  /* added for dynamic range feature */
        C_IsContrastDR,         /* added for dynamic range feature */
        C_DynamicRange,         /* added for dynamic range feature */
        C_SWEITrustedZone,      /* added for SWEI */
        C_SWEIKind,             /* added for SWEI/MV */
        C_PMVIColorMap,         /* added for PMVI */
        C_PMVIPreDeleteNUm,     /* added for PMVI */
        UNKNOWN
    }
}
