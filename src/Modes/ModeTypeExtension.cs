/*
 * Lets CreateInstance be called on any ModeTypeBase, as GetModeTypeFromName does with Tissue2D, by
 * forwarding to ModeType.CreateInstance.
 */
using Alsaren.DataManager.Modes;

namespace Alsaren.DataManager.Modes
{
    public static class ModeTypeExtension
    {
        public static ModeType CreateInstance(this ModeTypeBase typeBase, string description)
        {
           return ModeType.CreateInstance(typeBase, description);
        }
    }
}
