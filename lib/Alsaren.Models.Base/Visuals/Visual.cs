using Alsaren.DataManager.Infrastructure;

namespace Alsaren.Models.Base.Visuals
{
    /// <summary>
    /// An image area of the scan image, drawn by its render manager.
    /// </summary>
    public class Visual
    {
        public IRenderManager RenderManager { get; set; }
    }
}
