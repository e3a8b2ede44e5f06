/*
 * Run modes Live, Freeze and Cineloop, numbered 0 to 2.
 */
namespace Alsaren.DataManager.Process
{
    public enum RunModeEnum
    {
        Live,
        Freeze,
        Cineloop,
    }
}
