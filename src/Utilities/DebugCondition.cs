/*
 * Static switches for debug areas: record lifecycle, parameter get and set, routing and render
 * records. Only DebugSetException starts out on.
 */
namespace Alsaren.DataManager.Utilities
{
    class DebugCondition
    {
        internal static bool DebugRecordLifeCycle = false;
        internal static bool DebugGetParam = false;
        internal static bool DebugSetParam = false;
        internal static bool DebugSetException = true;
        internal static bool DebugRouteSet = false;
        internal static bool DebugRenderRecordLifeCycle = false;

    }
}
