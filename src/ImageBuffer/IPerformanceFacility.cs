/*
 * Records a checkpoint and exposes the last checkpoint value as a double.
 */
namespace Alsaren.DataManager.ImageBuffer
{
    public interface IPerformanceFacility
    {
        void SetCheckPoint();
        double LastCheckPoint { get; } 
    }
}
