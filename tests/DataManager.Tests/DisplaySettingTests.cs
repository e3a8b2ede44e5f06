/*
 * Pins two display-size helpers: GetDisplaySpace(24, 5) must give 16, and GetPixelSize(-12) must
 * give 2.
 */
using Alsaren.DataManager.GraphTransform;
using Xunit;

namespace Alsaren.DataManager.Tests
{
    public class DisplaySettingTests
    {
        [Fact]
        public void DisplaySpaceRoundsRowBytesUpToFour()
        {
            Assert.Equal(16, DisplaySetting.GetDisplaySpace(24, 5));
            Assert.Equal(2, DisplaySetting.GetPixelSize(-12));
        }
    }
}
