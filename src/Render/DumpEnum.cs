/*
 * Dump scopes: all destination processing, all source processing, processing, or default.
 */
using Alsaren.DataManager.Interfaces;
using Alsaren.DataManager.Processing;

namespace Alsaren.DataManager.Render
{
    internal enum DumpEnum
    {
        AllDestProcessing,
        AllSourceProcessing,
        Processing,
        Default
    }
}
