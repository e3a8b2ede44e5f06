using Alsaren.ProcessUnits.DisplayLib;

namespace Alsaren.GraphTransform
{
    /// <summary>
    /// The lines of a time-motion update: column c of the output takes vectorOffsetTable[c]
    /// samples of vectorTable starting at vectorIndexTable[c]; TotalVectors is vectorTable's length.
    /// </summary>
    public class TransformParamTM
    {
        public string _streamType;
        public ColorTable _colorTable;
        public int TotalVectors;
        public int[] vectorTable;
        public int[] vectorIndexTable;
        public int[] vectorOffsetTable;
    }
}
