namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Which frame Frame.FindNeighbour looks for.
    /// </summary>
    public enum SearchTypeEnum
    {
        ThisFrame = 0,
        Next = 1,
        Neighbour_Newer = 2,
    }
}
