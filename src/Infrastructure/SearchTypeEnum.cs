namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Which frame Frame.FindNeighbour looks for.
    /// </summary>
    public enum SearchTypeEnum
    {
        ThisFrame = 0,
        // The next frame in time: the newer neighbour.
        Next = Neighbour_Newer,
        Neighbour_Newer = 2,
    }
}
