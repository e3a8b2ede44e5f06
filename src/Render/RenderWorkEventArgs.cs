/*
 * Event data carrying the RenderTaskContext of one render task, set once at construction.
 */
using System;

namespace Alsaren.DataManager.Render
{
    public class RenderWorkEventArgs : EventArgs
    {
        public RenderTaskContext Context { get; private set; }

        public RenderWorkEventArgs(RenderTaskContext c)
        {
            Context = c;
        }
    }
}
