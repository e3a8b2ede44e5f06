/*
 * Base for a mode kind identified by a name and a ModeTypeEnum value, with value equality over
 * that pair and helpers that classify by the value. Description is carried along but takes no part
 * in equality or hashing. As a result, described copies and the shared instances they come from
 * compare equal and hash alike.
 */
using System;

namespace Alsaren.DataManager.Modes
{
    public abstract class ModeTypeBase
    {
        private readonly string _name;

        public string Description { get; protected set; }

        internal ModeTypeEnum Value { get; private set; }

        public string Name { get { return _name; } }

        protected ModeTypeBase(string name, ModeTypeEnum type)
        {
            // A null name is rejected because Equals and GetHashCode use _name without null
            // checks.
            if (name == null) throw new ArgumentNullException("name");

            _name = name;
            Value = type;
        }

        public override int GetHashCode()
        {
            // Built from the same two fields Equals compares, so equal instances hash alike.
            return _name.GetHashCode() ^ Value.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Also false for null, since the is test fails on a null reference.
            if (!(obj is ModeTypeBase))
            {
                return false;
            }

            ModeTypeBase modeType = (ModeTypeBase)obj;
            return (Value == modeType.Value) && (_name == modeType._name);
        }

        public static bool operator ==(ModeTypeBase left, ModeTypeBase right)
        {
            // object.Equals handles nulls: two nulls are equal, one null is not, and otherwise
            // left.Equals(right) decides.
            return object.Equals(left, right);
        }

        public static bool operator !=(ModeTypeBase left, ModeTypeBase right)
        {
            return !object.Equals(left, right);
        }

        public override string ToString()
        {
            return string.Format("Name:{0}, Type:{1}.", _name, Value);
        }

        public bool IsTissue()
        {
            return Value == ModeTypeEnum.TissueMMode ||
                Value == ModeTypeEnum.Tissue2D ||
                Value == ModeTypeEnum.Tissue3D;
        }

        public bool IsFlow()
        {
            return Value == ModeTypeEnum.FlowMMode ||
                Value == ModeTypeEnum.FlowMAM ||
                Value == ModeTypeEnum.Flow2D ||
                Value == ModeTypeEnum.Flow3D;
        }

        public bool IsDoppler()
        {
            return Value == ModeTypeEnum.DopplerCW ||
                Value == ModeTypeEnum.DopplerPW ||
                Value == ModeTypeEnum.DopplerAudio;
        }

        public bool IsEcg()
        {
            // True for every kind with the Trace value, which includes CardicSoundTrace and
            // PulseTrace as well as Trace.
            return Value == ModeTypeEnum.Trace;
        }

        public bool IsTimeMotion()
        {
            // Treats the value as bit flags: true when Value shares any bit with the listed kinds,
            // rather than testing equality as the other helpers do.
            return (Value & (ModeTypeEnum.Trace |
                ModeTypeEnum.DopplerCW | ModeTypeEnum.DopplerPW |
                ModeTypeEnum.TissueMMode | ModeTypeEnum.FlowMMode |
                ModeTypeEnum.DopplerAudio | ModeTypeEnum.FlowMAM)) != 0;
        }

        public bool IsTissueTimeMotion()
        {
            // FlowMAM counts here too, although IsFlow rather than IsTissue includes it.
            return (Value & (ModeTypeEnum.TissueMMode | ModeTypeEnum.FlowMAM)) != 0;
        }

        public int Dimensions()
        {
            if (Value == ModeTypeEnum.Trace) return 0;
            if (Value == ModeTypeEnum.DopplerCW ||
                Value == ModeTypeEnum.DopplerPW ||
                Value == ModeTypeEnum.DopplerAudio) return 1;
            if (Value == ModeTypeEnum.TissueMMode || Value == ModeTypeEnum.FlowMMode || Value == ModeTypeEnum.FlowMAM) return 1;
            if (Value == ModeTypeEnum.Tissue2D || Value == ModeTypeEnum.Flow2D) return 2;
            if (Value == ModeTypeEnum.Tissue3D || Value == ModeTypeEnum.Flow3D) return 3;
            // Any kind not listed, including None, yields 10 rather than a real dimension count.
            return 10;
        }
    }
}
