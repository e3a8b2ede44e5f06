using System;
using Alsaren.ProcessUnits.DisplayLib;

namespace Alsaren.GraphTransform
{
    /// <summary>
    /// One input stream of a 2-D scan conversion: its type ("B", "C", ...; the mode its
    /// parameters were set under), the frame's samples and the colour table.
    /// </summary>
    public class TransformParam
    {
        public string _streamType;
        public IntPtr _stream;
        public ColorTable _colorTable;
        public bool _isSecondary;
        public double _adjustGain;
    }
}
