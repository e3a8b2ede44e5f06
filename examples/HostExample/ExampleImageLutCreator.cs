/*
 * Makes a new ExampleImageLut for each image parameter set, which is the type that
 * ExampleImageLut.Create's cast relies on.
 */
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;

namespace HostExample
{
    /// <summary>The host's colour-table creator, registered with Factory.RegisterImageLutProxyCreator.</summary>
    public class ExampleImageLutCreator : IImageLutCreator
    {
        public ImagelutProxy CreateImagelutProxy(ImagePP imagePP)
        {
            return new ExampleImageLut(imagePP);
        }
    }
}
