/*
 * TwoDandTMFreeze (3) equals TwoDFreeze (1) plus TMFreeze (2).
 */
namespace Alsaren.DataManager.Render
{
    public enum LiveState
    {
        Live = 0,
        TwoDFreeze = 1,
        TMFreeze = 2,
        TwoDandTMFreeze = 3
    }
}
