using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.DataManager.Render
{
    /// <summary>
    /// Display state of one process manager, handed to its render units: the display rectangle,
    /// the soft gamma table they apply and the flag that a redraw is due.
    /// </summary>
    internal class RenderManager : IRenderManager
    {
        private readonly ProcessManagerBase _processManager;
        private IntRect _viewPort;

        /// <summary>
        /// Replaced as a whole, never changed in place, so render threads may read it unlocked and
        /// a slave may share its master's array.
        /// </summary>
        private volatile int[] _gammaTable;
        private volatile bool _dirty;

        public RenderManager(ProcessManagerBase processManager)
        {
            _processManager = processManager;
        }

        public IProcessManager ProcessManager => _processManager;

        public IntRect ViewPort => _viewPort;

        public int[] GammaTable => _gammaTable;

        public bool Dirty
        {
            get { return _dirty; }
            set { _dirty = value; }
        }

        public void Initialize(IntRect viewPort)
        {
            _viewPort = viewPort;
            _dirty = true;
        }

        /// <summary>
        /// Takes a copy of the table; null removes it.
        /// </summary>
        public void SetSoftGammaTable(int[] table)
        {
            _gammaTable = table == null ? null : (int[])table.Clone();
            _dirty = true;
        }

        /// <summary>
        /// A slave draws with its master's gamma table.
        /// </summary>
        public void SynchronizeGammaTable(RenderManager master)
        {
            if (master == null || master == this)
            {
                return;
            }
            _gammaTable = master._gammaTable;
            _dirty = true;
        }
    }
}
