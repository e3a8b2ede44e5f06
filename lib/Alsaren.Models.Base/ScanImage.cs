using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.Enums;
using Alsaren.Models.Base.Visuals;

namespace Alsaren.Models.Base
{
    /// <summary>
    /// The host's scan image: its visuals and how they are arranged.
    /// </summary>
    public abstract class ScanImage
    {
        public Visual ActiveVisual { get; set; }

        public LiveVisual LiveVisual { get; set; }

        public MultiDisplayFormatEnum DisplayFormat { get; set; }

        /// <summary>
        /// Frame rate in Hz at which the process manager replays a cine loop.
        /// </summary>
        public abstract double GetReplayFrameRateStrategy(IProcessManager processManager);
    }
}
