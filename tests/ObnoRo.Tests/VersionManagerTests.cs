/*
 * Unit tests of the version helpers: numeric comparison of dotted versions, parsing a licence and
 * number line, and reading a files list of mode and path lines.
 */
using System;
using System.IO;
using ObnoRo.VersionManager;
using Xunit;

namespace ObnoRo.Tests
{
    public class VersionManagerTests
    {
        [Fact]
        public void CompareVersionComparesDottedNumbersAsNumbers()
        {
            // Parts compare as numbers: 10 beats 9, where text order would put 1.10 first.
            Assert.True(FileHandlerUtils.CompareVersion("1.10", "1.9") > 0);
            Assert.True(FileHandlerUtils.CompareVersion("1.9", "1.10") < 0);
            // 1.2.1 beats 1.2: once the shared parts tie, the extra part counts.
            Assert.True(FileHandlerUtils.CompareVersion("1.2.1", "1.2") > 0);
            Assert.Equal(0, FileHandlerUtils.CompareVersion("1.2", "1.2"));
        }

        [Fact]
        public void ParseLineTakesExactlyLicenceAndNumber()
        {
            var version = VersionManager.Version.ParseLine("LIC 1.2");
            Assert.Equal("LIC", version.TalrodexSOLVERLicence);
            Assert.Equal("1.2", version.VersionNumber);
            // A line must split into exactly two parts; one or three parts throw.
            Assert.Throws<ArgumentException>(() => VersionManager.Version.ParseLine("LIC"));
            Assert.Throws<ArgumentException>(() => VersionManager.Version.ParseLine("LIC 1.2 1.3"));
        }

        [Fact]
        public void ReadFromFileParsesModesAndPaths()
        {
            string path = Path.GetTempFileName();
            // The blank line yields no entry, and the double space before gone still gives the
            // plain path.
            File.WriteAllText(path, "A add.txt\n\nO dir/over.txt\nD  gone\n");
            var infos = FileUpdateInfo.ReadFromFile(path);
            Assert.Equal(new[] { UpdateMode.AddIfNew, UpdateMode.Overwrite, UpdateMode.Delete }, Array.ConvertAll(infos, i => i.Mode));
            Assert.Equal(new[] { "add.txt", "dir/over.txt", "gone" }, Array.ConvertAll(infos, i => i.Path));

            File.WriteAllText(path, "A add.txt\nX what.txt\n");
            var error = Assert.Throws<ArgumentException>(() => FileUpdateInfo.ReadFromFile(path));
            Assert.Contains("Unknown file update mode X", error.Message);

            File.Delete(path);
            // A file that no longer exists reads as an empty list, not an error.
            Assert.Empty(FileUpdateInfo.ReadFromFile(path));
        }
    }
}
