namespace Alsaren.DataManager.Render
{
    /// <summary>
    /// Padding rule for beam vector length.
    /// </summary>
    public enum VectorAlignmentEnum
    {
        AlignPower2,  // Pad the vector length so there are enough lines it's a power of 2
        Alignment4Bytes, // Pad so each beam starts on a 4 byte boundary
        Alignment8Bytes, // Pad so each beam starts on a 8 byte boundary 
        NoAlignment, // Just truncate the vectorLength so it's exactly what you want
        LittleEndian
    }
}
