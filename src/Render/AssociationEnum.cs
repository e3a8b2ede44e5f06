/*
 * Association side: Source is 0 and Destination is 1.
 */
namespace Alsaren.DataManager.Render
{
    internal enum AssociationEnum
    {
        Source,
        Destination
    }
}
