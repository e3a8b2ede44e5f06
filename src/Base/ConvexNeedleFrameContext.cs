/*
 * Pairs an IntPtr with a bool flag. The constructor sets both, and both stay public mutable fields
 * that any holder can change later.
 */
namespace Alsaren.DataManager.Base
{
    using System;

    internal class ConvexNeedleFrameContext
    {
        public IntPtr NeedleFrameIntPtr;
        public bool PostProcessed;

        public ConvexNeedleFrameContext(IntPtr needleFrameIntPtr, bool postProcessed)
        {
            NeedleFrameIntPtr = needleFrameIntPtr;
            PostProcessed = postProcessed;
        }
    }
}
