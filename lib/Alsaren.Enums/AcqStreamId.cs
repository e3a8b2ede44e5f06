namespace Alsaren.Enums
{
    /// <summary>
    /// Acquisition data streams; the value is the data id of the stream's frames. A mode with
    /// additional inputs receives them on the ids that follow its own.
    /// </summary>
    public enum AcqStreamId
    {
        Invalid = -1,
        Undefined = 0,
        TopTissue = 1,
        TissueQA = 2,
        GuidedBiopsy = 10,
        GuidedBiopsyB = 20,
        Werewolf = 30
    }
}
