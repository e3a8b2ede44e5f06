/*
 * Carries an update event: a bit set of update reasons, the object that raised it, and how it is
 * to be propagated. Events can be merged with Add, which ORs their reason bits together, and each
 * reason can be queried with Reason. Equality and hashing look only at the reason bits. Two events
 * from different sources, or with different propagation, therefore compare equal when their bits
 * match.
 */
namespace Alsaren.DataManager.Base
{
    /// <summary>
    /// Update event which represents possible changes in a record
    /// </summary>
    internal class Update
    {
        private UpdateBits _mask;
        private ObjectBase _source;
        private BroadCastTypeEnum _propagate;

        /// <summary>
        /// Bit mask of possible update reasons
        /// </summary>
        public UpdateBits Masks => _mask;

        public BroadCastTypeEnum BroadCastType => _propagate;

        public Update(UpdateIdEnum mask = UpdateIdEnum.All, ObjectBase source = null,
            BroadCastTypeEnum prop = BroadCastTypeEnum.BroadCast) {
            _mask = new UpdateBits(mask);
            _source = source;
            _propagate = prop;
        }

        /// <summary>
        /// Starts from an empty bit set and turns on each listed reason, so an empty array gives an
        /// event with no reasons.
        /// </summary>
        public Update(UpdateIdEnum[] masks, ObjectBase source = null, BroadCastTypeEnum prop = BroadCastTypeEnum.BroadCast) {
            _mask = new UpdateBits();
            foreach (var m in masks)
                _mask[m] = true;

            _source = source;
            _propagate = prop;
        }


        public Update(UpdateBits mask, ObjectBase source = null, BroadCastTypeEnum prop = BroadCastTypeEnum.BroadCast) {
            _mask = mask;
            _source = source;
            _propagate = prop;
        }

        internal void Reset() {
            _mask.Reset(0);
            _source = null;
            _propagate = BroadCastTypeEnum.BroadCast;
        }

        /// <summary>
        /// Replaces only the bits; unlike the parameterless Reset, the source and propagation keep
        /// their values.
        /// </summary>
        internal void Reset(UpdateBits mask) {
            _mask = mask;
        }

        protected bool Equals(Update other) {
            return _mask.Data == other._mask.Data;
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != GetType())
                return false;
            return Equals((Update)obj);
        }

        public override int GetHashCode() {
            return _mask.Data.GetHashCode();
        }

        public static bool operator ==(Update a, Update u) {
            if (ReferenceEquals(a, null))
                return ReferenceEquals(u, null);
            return a.Equals(u);
        }

        public static bool operator !=(Update a, Update u) {
            return !(a == u);
        }

        /// <summary>
        /// The other event's reasons are ORed in. The source is taken from the other event only
        /// when that event has one, and propagation is left unchanged.
        /// </summary>
        internal void Add(Update u) {
            _mask.Reset(_mask.Data | u._mask.Data);
            if (u._source != null) _source = u._source;
        }

        internal ObjectBase GetSource() {
            return _source;
        }

        /// <summary>
        /// A negative id counts as not set, and the bits are not indexed for it.
        /// </summary>
        internal bool Reason(UpdateIdEnum mask) {
            return (int) mask >= 0 && _mask[mask];
        }

        public override string ToString() {
            return $"mask:<0x:{_mask.Data:X}>";
        }
    }
}
