namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Sections of the layout configuration.
    /// </summary>
    public enum LayoutSections
    {
        General = 0,
        V3D = 1,
    }
}
