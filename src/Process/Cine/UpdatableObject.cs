/*
 * Holds a committed Current value and a pending New value. Update commits New and Reset discards
 * it, but only when Dirty reports a difference. The base class never reports dirty, so
 * UpdatableDouble supplies the check and treats values within 1e-9 as equal.
 */
using System;

namespace Alsaren.DataManager.Process.Cine
{
    internal class UpdatableObject<T>
    {
        public T Current { get; private set; }

        public T New { get; set; }

        public virtual bool Dirty => false;

        public UpdatableObject(T value)
        {
            Current = value;
            New = value;
        }

        public void Update()
        {
            if (!Dirty) return;
            Current = New;
        }

        public void Reset()
        {
            if (!Dirty) return;
            New = Current;
        }

        public override string ToString()
        {
            return $"Current:{Current} New:{New}";
        }

        /// <summary>
        /// The implicit conversion yields the committed value, not the pending one.
        /// </summary>
        public static implicit operator T(UpdatableObject<T> value) => value.Current;
    }

    internal class UpdatableDouble : UpdatableObject<double>
    {
        const double Tolerance = 1e-9;

        public override bool Dirty
        {
            get { return Math.Abs(Current - New) > Tolerance; }
        }

        public UpdatableDouble(double value) : base(value) {}
    }
}
