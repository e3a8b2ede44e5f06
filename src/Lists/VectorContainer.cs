// ReSharper disable CheckNamespace
namespace Alsaren.DataManager.Lists
// ReSharper restore CheckNamespace
{
    using System.Collections.Concurrent;
    using Infrastructure;
    using Data;
    using ImageBuffer;
    using Records;

    /// <summary>
    /// A list of VectorPointer entries, the type GetVectors takes; the base constructor reserves
    /// room for four before normal List growth.
    /// </summary>
    public class VectorContainer : System.Collections.Generic.List<Buffer.VectorPointer>
    {
        public VectorContainer()
            : base(4)
        {
        }
    }
}
