using System.Collections.Generic;

namespace Alsaren.Models.Base.Visuals
{
    /// <summary>
    /// The visual that shows live scanning, with the imaging modes it runs.
    /// </summary>
    public class LiveVisual : Visual, ILiveFlowRenderCtrl
    {
        public IList<object> WorkingModes { get; } = new List<object>();

        /// <summary>
        /// True while the flow region is being moved quickly.
        /// </summary>
        public bool FlowRoiQuickMove { get; set; }

        /// <summary>
        /// True while the data layer holds back flow rendering.
        /// </summary>
        public bool FlowRenderSuppressed { get; private set; }

        public void SuppressFlowRender()
        {
            FlowRenderSuppressed = true;
        }

        public void RequestNormalFlowRender()
        {
            FlowRenderSuppressed = false;
        }
    }
}
