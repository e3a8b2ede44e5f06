/*
 * Flags enum of data model kinds; each member is one bit, so kinds combine, with Undefined as 0.
 */
using System;

namespace Alsaren.DataManager.Base
{
    [Flags]
    public enum DataModelTypeEnum
    {
        Undefined = 0,
        Frame = 1,
        DataModelBase = 2,
        Record = 4,
        RenderRecord = 8,
        ModeRecord = 0x10,
        ProcessingCache = 0x20,
        RenderCache = 0x040,
        TraceRecord = 0x080,
        DataCache = 0x0800,
    }
}
