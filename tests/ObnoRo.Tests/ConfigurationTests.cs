/*
 * Checks that values set on one Configuration instance are read back by a new one, so they must
 * persist in stored settings.
 */
using Xunit;

namespace ObnoRo.Tests
{
    /// <summary>
    /// xUnit runs classes of one collection one after another, so this never races
    /// UpdateHanderTests over the same settings.
    /// </summary>
    [Collection("Registry")]
    public class ConfigurationTests
    {
        [Fact]
        public void SettingsWrittenOnClosingAreReadOnOpening()
        {
            var closing = new Configuration.Configuration();
            closing.DownloadDirectory = "https://www.dropbox.com/sh/personal?dl=0";
            closing.InstallDirectory = @"D:\Solver";

            var opening = new Configuration.Configuration();
            Assert.Equal("https://www.dropbox.com/sh/personal?dl=0", opening.DownloadDirectory);
            Assert.Equal(@"D:\Solver", opening.InstallDirectory);
        }
    }
}
