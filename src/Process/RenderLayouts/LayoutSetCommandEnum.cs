// ReSharper disable InconsistentNaming

namespace Alsaren.DataManager.Process.RenderLayouts
{
    /// <summary>
    /// Layout commands for display format, display priority and layout section.
    /// </summary>
    internal enum LayoutSetCommandEnum
    {
        DispFormat,
        DispPriority,
        LayoutSection
    }
}
