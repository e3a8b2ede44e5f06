using System;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Process.RenderLayouts;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;

namespace Alsaren.DataManager.Render
{
    /// <summary>
    /// Defines the capability of a render manager and indicates what types it can render
    /// </summary>
    [Flags]
    public enum RenderTypeEnum
    {
        None = 0x00,
        TissueFlow = 0x01,
        TimeMotion = 0x02,
        /// <summary>
        /// Both is TissueFlow | TimeMotion, which is 3.
        /// </summary>
        Both = 0x03
    }

    /// <summary>
    /// Defines the actual type of data being rendered in the method. Each method knows what Rendering type it is
    ///   Tissue = BMode
    /// </summary>
    public enum RenderingTypeEnum
    {
        Tissue=0,  // Here for backwards compatibility
        Doppler=0,
        Flow=1,
        TissueOverlay=1 // Here for backwards compatibility
    }
}
