/*
 * Holds the message string that QueueList passes to its TargetedPatchingOptOut attributes.
 */
namespace Alsaren.DataManager.Lists
{
    internal class Constants
    {
        internal const string SafeInline = "No problem to inline";
    }
}
