/*
 * Downloads and installs updates from share links. PerformUpdate first asks ShouldPerformUpdate,
 * which, unless ForceUpdate is set, downloads a versions archive and compares it with the
 * installed version file. It then downloads the personal package into a time-stamped folder under
 * SyncDirectory, extracts it, and hands the extracted folder to a FileHandler whose progress
 * messages are routed to MessageLogged. Download and extraction failures are turned into
 * exceptions that carry user-facing messages.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.IO.Compression;

namespace ObnoRo.VersionManager
{
    public class UpdateHander
    {
        /// <summary>
        /// Used when the registry holds no VersionsLink value.
        /// </summary>
        private readonly static string DropboxVersionLnk = "https://www.dropbox.com/sh/VERSIONS_SHARE_ID/VERSIONS_SHARE_KEY?dl=1";

        private readonly static string DownloadFailureMessage = "Can't download the update. Most likely your personal TalrodexSOLVER download link is not correct.\r\n" +
                                                                "Please read carefully the email with registration code and follow the exact steps described there.\r\n" +
                                                                "If you are sure your download link is correct please check if you can download it with the internet browser.\r\n" +
                                                                "If you can - please make sure that the firewall is not blocking the viewer.\r\n" +
                                                                "if you cannot - please double check that it's the right link or try it later - it could be temporary problem";

        private readonly static string ExtractFailureMessage = "Problem with extracting update files. Most likely your personal TalrodexSOLVER download link is not correct.\r\n" +
                                                               "Please read carefully the email with registration code and follow the exact steps described there.\r\n" +
                                                               "If you are sure your download link is correct please check if you can download it with the internet browser.\r\n" +
                                                               "ff you cannot - please double check that it's the right link or try again later - it could be temporary problem.";

        /// <summary>
        /// Derived on every read, so InstallationDirectory must be set before any update step runs.
        /// </summary>
        public string SyncDirectory
        {
            get
            {
                return Path.Combine(InstallationDirectory, "Sync");
            }
        }

        public string InstallationDirectory { get; set; }

        public string PersonalDropboxDirectory { get; set; }

        public bool ForceUpdate { get; set; }

        public event Action<string> MessageLogged;

        private void Log(string s)
        {
            if (MessageLogged != null) 
                this.MessageLogged(s);
        }

        public void PerformUpdate()
        {
            if (!ShouldPerformUpdate())
            {
                return;
            }

            // The folder name has one-second resolution, and the zip file sits beside that folder
            // under the same name.
            string syncDir = Path.Combine(SyncDirectory, DateTime.Now.ToString("yy_MM_dd_H_mm_ss"));
            string packageFile = syncDir + ".zip";

            Log("Downloading the update...");
            // This check comes after the version check, so the versions archive is fetched even
            // when no personal link is set.
            if (PersonalDropboxDirectory == null)
            {
                throw new ArgumentException("You have provided no personal TalrodexSOLVER download link." + Environment.NewLine + 
                    "Please read carefully the email with registration code and follow the exact steps described there.");
            }

            // Only the two marker exceptions are translated here; the ArgumentException for a link
            // with several '?' passes through unchanged.
            try
            {
                DownloadFileFromDropbox(PersonalDropboxDirectory, packageFile);
            }
            catch (InvalidURLException)
            {
                throw new ArgumentException("You have provided malformed TalrodexSOLVER download link." + Environment.NewLine +
                    "Please read carefully the email with registration code and follow the exact steps described there.");
            }
            catch (DownloadFailedException)
            {
                throw new ArgumentException(DownloadFailureMessage);
            }
            Log("Download complete.");

            Log("Extracting files.");
            Extract(packageFile, syncDir);

            // Descends while the folder holds exactly one entry and that entry is a directory, so
            // content wrapped in nested single folders is treated as the package root. It stops at
            // a folder with several entries, none, or a single file.
            while (true)
            {
                string[] innerFiles = Directory.EnumerateFileSystemEntries(syncDir).ToArray();
                if (innerFiles.Length != 1 || !Directory.Exists(innerFiles[0]))
                    break;

                syncDir = innerFiles[0];
            }
            
            FileHandler handler = new FileHandler()
            {
                SyncedFolder = syncDir,
                InstallationDir = InstallationDirectory
            };
            handler.UpdateProgress += Log;

            // Without ForceUpdate, a package that is not strictly newer is left unapplied; with
            // it, UpdateVersion runs anyway.
            if (!handler.RequireUpdate())
            {
                if (ForceUpdate)
                {
                    Log("The downloaded version is not newer than currently used one, but will continue as force update has been selected.");
                } 
                else               
                {
                    Log("The downloaded version is not newer than currently used one - aborting.");
                    return;
                }
            }
            handler.UpdateVersion();
        }

        /// <summary>
        /// ForceUpdate skips the version check and its download entirely.
        /// </summary>
        private bool ShouldPerformUpdate()
        {
            if (ForceUpdate)
            {
                Log("Update forced");
                return true;
            }
            Log("Checking for new versions");
            bool requiresUpdate = IsNewVersionAvailable();
            if (requiresUpdate)
            {
                Log("New version found. Preparing for update.");
                return true;
            }
            else
            {
                Log("TalrodexSOLVER is up to date.");
                return false;
            }
        }

        /// <summary>
        /// The versions archive comes from the registry's VersionsLink value or the built-in link,
        /// and it is extracted straight into SyncDirectory, so its version.txt lands there and is
        /// replaced on each check.
        /// </summary>
        private bool IsNewVersionAvailable()
        {
            string packageFile = Path.Combine(SyncDirectory, "versions.zip");
            string versionsLink = Configuration.Configuration.Read("VersionsLink", DropboxVersionLnk);

            Log("Downloading information about available versions.");
            try
            {
                DownloadFileFromDropbox(versionsLink, packageFile);
            }
            catch (DownloadFailedException)
            {
                throw new ArgumentException("Can't download information about new versions." + Environment.NewLine +
                    "Try downloading this file using your browser: " + versionsLink + Environment.NewLine +
                    "If it failed than it could be either your internet connection problem or temporary problem with the Dropbox." + Environment.NewLine +
                    "If you can download the file in your browser it could be problem with firewall settings of your computer.");
            }

            Extract(packageFile, SyncDirectory);
            string availableVersionsFile = Path.Combine(SyncDirectory, "version.txt");

            Log("Comparing with current version.");
            // Any failure while parsing or comparing is rethrown as the same ArgumentException,
            // whether the local version file is malformed, a version part is not a number, or a
            // file is missing.
            try
            {
                var availableVersions = Version.ParseFile(availableVersionsFile);
                return FileHandler.RequireDownload(InstallationDirectory, availableVersions);
            }
            catch (Exception)
            {
                throw new ArgumentException("Corrupted local version file. Try forcing update");
            }
        }

        /// <summary>
        /// Everything after the first '?' is dropped and dl=1 is appended, so "x?dl=0" becomes
        /// "x?dl=1", while more than one '?' throws ArgumentException. A link that is not an
        /// absolute URI raises InvalidURLException, and any download error becomes
        /// DownloadFailedException.
        /// </summary>
        private void DownloadFileFromDropbox(string dropboxLink, string destination)
        {
            string[] components = dropboxLink.Split('?');
            if (components.Length > 2)
            {
                throw new ArgumentException("String doesn't look like a problem URL: " + dropboxLink);
            }

            string downloadLink = components[0] + "?dl=1";
            WebClient webClient = new WebClient();

            Uri link;
            if(!Uri.TryCreate(downloadLink, UriKind.Absolute, out link))
            {
                throw new InvalidURLException();
            }

            try
            {
                webClient.DownloadFile(downloadLink, destination);
            }
            catch (Exception)
            {
                throw new DownloadFailedException();
            }
            finally
            {
                webClient.Dispose();
            }
        }

        private bool IsProperURL(string uriName)
        {
            Uri uriResult;
            return Uri.TryCreate(uriName, UriKind.Absolute, out uriResult)
                && uriResult.Scheme == Uri.UriSchemeHttp;
        }

        /// <summary>
        /// Every entry's resolved path must start with the destination root plus a separator, so
        /// entries whose names contain .. or are absolute are rejected. Entries are processed by
        /// uncompressed length, which puts zero-length directory entries first. An entry with an
        /// empty Name is a directory, and file entries get their parent folder created and
        /// overwrite any existing file.
        /// </summary>
        private void Extract(string zipfile, string destinationDirectory)
        {
            try
            {
                Directory.CreateDirectory(destinationDirectory);

                string destinationRoot = Path.GetFullPath(destinationDirectory);
                if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    destinationRoot += Path.DirectorySeparatorChar;
                }

                using (var archive = ZipFile.OpenRead(zipfile))
                {
                    foreach (var entry in archive.Entries.OrderBy(a => a.Length))
                    {
                        var destination = Path.GetFullPath(Path.Combine(destinationDirectory, entry.FullName));
                        if (!destination.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("Archive entry " + entry.FullName + " lies outside the extraction directory.");
                        }
                        if (string.IsNullOrWhiteSpace(entry.Name))
                        {
                            Directory.CreateDirectory(destination);
                            Log("Extract directory" + entry.FullName);
                        }
                        else
                        {
                            Log("Extract file" + entry.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(destination));
                            using (var entryStream = entry.Open())
                            using (var file = File.Create(destination))
                            {
                                entryStream.CopyTo(file);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including the outside-the-folder check, is logged with its own
                // message and then replaced by the general extraction message.
                Log(e.Message);
                throw new Exception(ExtractFailureMessage);
            }
        }

        /// <summary>
        /// Private marker types whose only use is to choose which user-facing message gets raised.
        /// </summary>
        private class InvalidURLException : Exception
        { }

        private class DownloadFailedException : Exception
        { }
    }
}
