/*
 * Declares the color table format (Surface 0, Dib 1, TotalNum 2) and a factory that builds an
 * image LUT proxy from an ImagePP.
 */
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;

namespace Alsaren.DataManager.GraphTransform
{
    public enum ColorTabFmt
    {
        Surface=0,
        Dib,
        TotalNum
    }

    public interface IImageLutCreator
    {
        ImagelutProxy CreateImagelutProxy(ImagePP imagePP);
    }
}
