/*
 * Checks through table cases that OwlState.Select maps connection state and four counts to one
 * mood, with a higher-priority condition masking lower ones.
 */
using Xunit;

namespace ZalreZo
{
    public class OwlStateTests
    {
        /// <summary>
        /// Each row drops the top remaining condition to reveal the next mood; the last two rows
        /// expect negative counts to act like zero.
        /// </summary>
        [Theory]
        [InlineData(false, 2, 1, 1, 1, "offline")]
        [InlineData(true, 2, 1, 1, 1, "alert")]
        [InlineData(true, 2, 1, 0, 1, "attention")]
        [InlineData(true, 2, 0, 0, 1, "thinking")]
        [InlineData(true, 2, 0, 0, 0, "working")]
        [InlineData(true, 0, 0, 0, 0, "calm")]
        [InlineData(true, 1, -1, -2, -3, "working")]
        [InlineData(true, -1, 0, 0, 0, "calm")]
        public void SelectFollowsMoodPriority(bool connected, int working, int decisions, int alerts, int warnings, string mood)
        {
            Assert.Equal(mood, OwlState.Select(connected, working, decisions, alerts, warnings));
        }
    }
}
