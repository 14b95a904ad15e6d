/*
 * Runs UpdateHander end to end against a local stub of Dropbox links: each test builds archives
 * and an installation in a temporary root, points the stored versions link at the stub, runs
 * updates and checks the log and the installed files. The constructor sets up the shared start
 * state, and Dispose removes the stub, the setting and the root. Update wires one run and collects
 * every logged message in _log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ObnoRo.Stubs;
using ObnoRo.VersionManager;
using Xunit;

namespace ObnoRo.Tests
{
    // One class: the versions link is one setting per user.
    [Collection("Registry")]
    public class UpdateHanderTests : IDisposable
    {
        /// <summary>
        /// Holds both the served archives and the installation, so a path escaping the install
        /// folder by ../ still lands in it and can be checked.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _served;
        private readonly string _install;
        private readonly DropboxStub _dropbox;
        private readonly List<string> _log = new List<string>();

        public UpdateHanderTests()
        {
            _served = Directory.CreateDirectory(Path.Combine(_root, "served")).FullName;
            _install = Path.Combine(_root, "install");
            Directory.CreateDirectory(Path.Combine(_install, "Sync"));
            // Start state for every test: version line LIC 1.0 and o.txt reading old, the marker
            // of an untouched installation.
            Installed("version.txt", "LIC 1.0", "o.txt", "old");
            _dropbox = new DropboxStub(_served);
            // A test can repoint this link; Dispose deletes the setting again.
            Configuration.Configuration.Write("VersionsLink", _dropbox.BaseUrl + "versions.zip");
        }

        public void Dispose()
        {
            _dropbox.Dispose();
            Configuration.Configuration.DeleteKey("VERSIONSLINK");
            Directory.Delete(_root, true);
        }

        private void Installed(params string[] pathsAndContents)
        {
            for (int i = 0; i < pathsAndContents.Length; i += 2)
            {
                string path = Path.Combine(_install, pathsAndContents[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, pathsAndContents[i + 1]);
            }
        }

        private string Read(string path)
        {
            return File.ReadAllText(Path.Combine(_install, path));
        }

        // Entries come as name and content; a null content makes a folder entry.
        private void Zip(string name, params string[] entriesAndContents)
        {
            using (var archive = ZipFile.Open(Path.Combine(_served, name), ZipArchiveMode.Create))
            {
                for (int i = 0; i < entriesAndContents.Length; i += 2)
                {
                    var entry = archive.CreateEntry(entriesAndContents[i]);
                    if (entriesAndContents[i + 1] != null)
                    {
                        using (var writer = new StreamWriter(entry.Open()))
                        {
                            writer.Write(entriesAndContents[i + 1]);
                        }
                    }
                }
            }
        }

        private void Package(string name, string version, string files, params string[] entriesAndContents)
        {
            // Prepends a pkg folder holding version.txt and files.txt; the extra entries follow,
            // mostly under pkg/.
            Zip(name, new[] { "pkg/", null, "pkg/version.txt", version, "pkg/files.txt", files }.Concat(entriesAndContents).ToArray());
        }

        // As MainWindow.PerformUpdate joins it.
        private void Update(string link, bool forceUpdate)
        {
            // A link "~/x" becomes BaseUrl plus "x"; null stays null so the no-link case reaches
            // the updater.
            var updateHand = new UpdateHander()
            {
                InstallationDirectory = _install,
                PersonalDropboxDirectory = link == null ? null : link.Replace("~/", _dropbox.BaseUrl),
                ForceUpdate = forceUpdate,
            };
            updateHand.MessageLogged += _log.Add;
            updateHand.PerformUpdate();
        }

        [Fact]
        public void NewVersionIsDownloadedAndApplied()
        {
            Installed("odir/x.txt", "old", "a_old.txt", "mine", "d.txt", "old", "ddir/y.txt", "old");
            // The LIC line says 1.1, newer than the installed LIC 1.0; the OTHER line is for
            // another licence.
            Zip("versions.zip", "version.txt", "OTHER 2.0\nLIC 1.1");
            // O overwrites o.txt and odir, A adds a_old.txt and a_new.txt only if absent, D
            // deletes d.txt and ddir; the blank line is skipped.
            Package("package.zip", "LIC 1.1", "O o.txt\nO odir\n\nA a_old.txt\nA a_new.txt\nD d.txt\nD ddir",
                "pkg/o.txt", "new", "pkg/odir/x.txt", "new", "pkg/a_old.txt", "new", "pkg/a_new.txt", "new");

            // The stub reads only the path, so the ?dl=0 query doesn't matter.
            Update("~/package.zip?dl=0", false);

            Assert.Contains("New version found. Preparing for update.", _log);
            Assert.Equal("LIC 1.1", Read("version.txt"));
            Assert.Equal("new", Read("o.txt"));
            Assert.Equal("new", Read("odir/x.txt"));
            Assert.Equal("mine", Read("a_old.txt"));
            Assert.Equal("new", Read("a_new.txt"));
            Assert.False(File.Exists(Path.Combine(_install, "d.txt")));
            Assert.False(Directory.Exists(Path.Combine(_install, "ddir")));
        }

        [Fact]
        public void UpToDateInstallationIsLeftAlone()
        {
            // The versions list says LIC 1.0, equal to the installed one, so nothing is
            // downloaded; the second run repeats that check unchanged.
            Zip("versions.zip", "version.txt", "LIC 1.0");
            Package("package.zip", "LIC 1.1", "O o.txt", "pkg/o.txt", "new");

            Update("~/package.zip", false);
            Update("~/package.zip", false);

            Assert.Contains("TalrodexSOLVER is up to date.", _log);
            Assert.DoesNotContain("Downloading the update...", _log);
            Assert.Equal("LIC 1.0", Read("version.txt"));
            Assert.Equal("old", Read("o.txt"));
        }

        [Fact]
        public void PackageNotNewerIsAppliedOnlyWhenForced()
        {
            // The versions list promises 1.1, so the package is fetched, but the package itself
            // says LIC 1.0, not newer than installed.
            Zip("versions.zip", "version.txt", "LIC 1.1");
            Package("package.zip", "LIC 1.0", "O o.txt", "pkg/o.txt", "new");

            Update("~/package.zip", false);
            Assert.Contains("The downloaded version is not newer than currently used one - aborting.", _log);
            Assert.Equal("old", Read("o.txt"));

            Update("~/package.zip", true);
            Assert.Contains("The downloaded version is not newer than currently used one, but will continue as force update has been selected.", _log);
            Assert.Equal("new", Read("o.txt"));
        }

        [Theory]
        [InlineData(null, null, "You have provided no personal TalrodexSOLVER download link.")]
        [InlineData(null, "not a link", "You have provided malformed TalrodexSOLVER download link.")]
        [InlineData(null, "~/missing.zip", "Can't download the update.")]
        [InlineData(null, "~/outside.zip", "File ../outside.txt which is listed for update lies outside the installation directory")]
        [InlineData(null, "~/absent.zip", "File absent.txt which is listed for update is not present in archive")]
        [InlineData(null, "~/evil.zip", "Problem with extracting update files.")]
        [InlineData(null, "~/blocked.zip", "")]
        [InlineData(null, "~/nofiles.zip", "Couldn't read files information from downloaded package.")]
        [InlineData("missing.zip", "~/package.zip", "Can't download information about new versions.")]
        [InlineData("corrupt.zip", "~/package.zip", "Corrupted local version file.")]
        public void FailuresLeaveTheInstallationUnchanged(string versions, string link, string message)
        {
            // From the install folder, ../outside.txt resolves to _root/outside.txt, which the
            // last assertion checks.
            Package("outside.zip", "LIC 1.1", "O ../outside.txt", "pkg/outside.txt", "new");
            Package("absent.zip", "LIC 1.1", "O o.txt\nA absent.txt", "pkg/o.txt", "new");
            // The package brings a folder named blocked where the install has a file of that name;
            // the empty expected message lets any exception pass.
            Package("blocked.zip", "LIC 1.1", "O blocked\nO o.txt", "pkg/blocked/x.txt", "new", "pkg/o.txt", "new");
            Installed("blocked", "mine");
            // Puts an entry outside pkg via a ../ path and has no files.txt.
            Zip("evil.zip", "pkg/", null, "pkg/version.txt", "LIC 1.1", "../evil.txt", "new");
            Zip("nofiles.zip", "pkg/", null, "pkg/version.txt", "LIC 1.1", "pkg/o.txt", "new");
            // A version line with a licence but no number.
            Zip("corrupt.zip", "version.txt", "LIC");
            Configuration.Configuration.Write("VersionsLink", _dropbox.BaseUrl + versions);

            // With versions null the link is BaseUrl + null, the stub root, which the stub answers
            // with 404; force is then on, and the messages of those rows all concern the package
            // link or its content.
            var error = Assert.ThrowsAny<Exception>(() => Update(link, versions == null));

            Assert.StartsWith(message, error.Message);
            Assert.Equal("LIC 1.0", Read("version.txt"));
            // absent.zip and blocked.zip both also list O o.txt, so old here shows nothing was
            // partly applied.
            Assert.Equal("old", Read("o.txt"));
            Assert.False(File.Exists(Path.Combine(_root, "outside.txt")));
        }
    }
}
