using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// The display side of a process manager that the render units draw through: the display
    /// rectangle, the gamma table to apply and a flag that a redraw is due.
    /// </summary>
    public interface IRenderManager
    {
        IProcessManager ProcessManager { get; }
        IntRect ViewPort { get; }

        /// <summary>
        /// The soft gamma lookup table, or null for none.
        /// </summary>
        int[] GammaTable { get; }

        /// <summary>
        /// Set by whatever changes the picture, cleared by the render pass that draws it.
        /// </summary>
        bool Dirty { get; set; }

        /// <summary>
        /// Takes the display rectangle and clears the canvas: a redraw is due.
        /// </summary>
        void Initialize(IntRect viewPort);
    }
}
