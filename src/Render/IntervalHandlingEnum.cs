namespace Alsaren.DataManager.Render
{
    /// <summary>
    /// Picks the intervals returned for a range.
    /// </summary>
    public enum IntervalHandlingEnum
    {
        InsideInterval,   // will return only intervals within the supplied range
        BeyondInterval    // will return anything on or beyond the supplied range
    }
}
