namespace Alsaren.Models.Base.Modes
{
    /// <summary>
    /// A 3D/4D working mode of a visual.
    /// </summary>
    public interface IThreeD
    {
        /// <summary>
        /// True while the mode is still in its 2D preparation before the volume scan.
        /// </summary>
        bool InPre3D { get; }
    }
}
