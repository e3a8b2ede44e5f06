/*
 * Numbers the commands a process unit receives when it is linked and connected. The values run
 * without gaps from 0 to 20.
 */
namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Link and connection commands sent to process units.
    /// </summary>
    public enum ProcessorCmdEnum
    {
        RenderCache = 0,
        RenderManager = 1,
        ViewPort = 2,
        ViewPortOffset = 3,
        ProModeRecord = 4,
        Prorecord = 5,
        CommandModeRecord = 6,
        CommandMultiThreadIndex = 7,
        SubProcessUnit = 8,
        SetProcessLevel = 9,
        IsLastInProcessUnitsList = 10,
        SetFrameProcessing = 11,
        UnitRunState = 12,
        /// <summary>
        /// The member name is kept as spelled, so any text form of the command matches it.
        /// </summary>
        UpdateRenderPerfomanceTag = 13,
        SetTime = 14,
        ReadCineLoop = 15,
        EvaluateDispInterval = 16,
        DisplayInterval = 17,
        ChangeExportOption = 18,
        RecordStopped = 19,
        GetProcessManager = 20,
    }
}
