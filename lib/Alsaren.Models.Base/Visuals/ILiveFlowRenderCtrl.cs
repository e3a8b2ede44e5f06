namespace Alsaren.Models.Base.Visuals
{
    /// <summary>
    /// Lets the data layer hold back flow rendering of the live visual while its buffer refills.
    /// </summary>
    public interface ILiveFlowRenderCtrl
    {
        void SuppressFlowRender();
        void RequestNormalFlowRender();
    }
}
