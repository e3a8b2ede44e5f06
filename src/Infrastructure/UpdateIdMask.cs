using Alsaren.DataManager.Base;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// The update ids raised in a time span, as returned by DataModelBase.GetUpdateMask.
    /// </summary>
    public struct UpdateIdMask
    {
        private readonly UpdateBits _bits;

        private UpdateIdMask(UpdateBits bits)
        {
            _bits = bits;
        }

        public bool Contains(UpdateIdEnum id)
        {
            return _bits.Contains(id);
        }

        public static implicit operator UpdateIdMask(UpdateBits bits)
        {
            return new UpdateIdMask(bits);
        }
    }
}
