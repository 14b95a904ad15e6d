/*
 * Applies a downloaded package to an installation folder and decides, by comparing version files,
 * whether a download or an update is needed. UpdateVersion reads the package's file list,
 * validates every entry, then deletes, adds or overwrites items under InstallationDir and copies
 * the package's version file last. RequireDownload checks a list of offered versions against the
 * installed one, while RequireUpdate compares the package's version with the installed one.
 * SyncedFolder and InstallationDir must be set before the instance methods run, and progress text
 * goes out through UpdateProgress.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace ObnoRo.VersionManager
{
    public class FileHandler
    {
        private readonly static string VersionFile = "version.txt";
        private readonly static string FilesFile = "files.txt";

        public string InstallationDir { get; set; }
        public string SyncedFolder { get; set; }

        public event Action<string> UpdateProgress;

        private void OnUpdateProgress(string message)
        {
            if (UpdateProgress != null) 
                this.UpdateProgress(message);
        }

        /// <summary>
        /// Runs in two passes, so an out-of-bounds or missing entry throws before any installed
        /// file is touched; the version file is copied only after every entry has been applied, so
        /// a failure partway leaves the old version recorded.
        /// </summary>
        public void UpdateVersion()
        {

            string filesFilePath = Path.Combine(SyncedFolder, FilesFile);
            FileUpdateInfo[] filesToUpdate = FileUpdateInfo.ReadFromFile(filesFilePath);
            string syncedVersionFilePath = Path.Combine(SyncedFolder, VersionFile);
            string currentVersionFilePath = Path.Combine(InstallationDir, VersionFile);

            // An absent list file also lands here, because ReadFromFile returns an empty array for
            // it.
            if (filesToUpdate.Length == 0)
            {
                throw new Exception("Couldn't read files information from downloaded package.");
            }

            //check
            foreach (FileUpdateInfo updateInfo in filesToUpdate)
            {
                // Each path must resolve inside both roots, so a path such as ..\x or an absolute
                // path fails here.
                if (!IsInsideDirectory(InstallationDir, updateInfo.Path) || !IsInsideDirectory(SyncedFolder, updateInfo.Path))
                {
                    throw new Exception("File " + updateInfo.Path + " which is listed for update lies outside the installation directory");
                }
                // Delete entries need no source in the package, so only add and overwrite entries
                // are checked for presence.
                if (updateInfo.Mode == UpdateMode.AddIfNew || updateInfo.Mode == UpdateMode.Overwrite)
                {
                    string syncedFile = Path.Combine(SyncedFolder, updateInfo.Path);
                    if (!Directory.Exists(syncedFile) && !File.Exists(syncedFile))
                    {
                        throw new Exception("File " + updateInfo.Path + " which is listed for update is not present in archive");
                    }
                }
            }

            //update
            foreach (FileUpdateInfo updateInfo in filesToUpdate)
            {
                string syncedFile = Path.Combine(SyncedFolder, updateInfo.Path);
                string userFile = Path.Combine(InstallationDir, updateInfo.Path);

                if (updateInfo.Mode == UpdateMode.Delete)
                {
                    DeleteUserFile(userFile);
                }
                else if (updateInfo.Mode == UpdateMode.AddIfNew)
                {
                    AddNew(syncedFile, userFile);
                }
                else if (updateInfo.Mode == UpdateMode.Overwrite)
                {
                    Overwrite(syncedFile, userFile);
                }
            }
            // Throws ArgumentException if the package has no version file, after all entries have
            // already been applied.
            Overwrite(syncedVersionFilePath, currentVersionFilePath);
            OnUpdateProgress("Update finished.");
        }

        //every line in doesn't exist or just if the version is newwer
        public static bool RequireDownload(string installationDir, List<Version> availableVersions)
        {
            // Returns true when no local version file exists; otherwise the first offered entry
            // whose licence matches the local one decides, and no match gives false. Example:
            // local "L 1.2" and offered "L 1.10" compare 10 with 2, so a download is required.
            string localVersionFilePath = Path.Combine(installationDir, VersionFile);
            if (!File.Exists(localVersionFilePath))
                return true;

            string localVersionLine = File.ReadAllText(localVersionFilePath);
            Version localVersion = Version.ParseLine(localVersionLine);
            foreach (Version availableVersion in availableVersions)
            {
                if (availableVersion.TalrodexSOLVERLicence == localVersion.TalrodexSOLVERLicence)
                {
                    return FileHandlerUtils.CompareVersion(availableVersion.VersionNumber, localVersion.VersionNumber) > 0;
                }
            }

            return false;
        }

        public bool RequireUpdate()
        {
            // A missing local version file returns true; otherwise the package version must be
            // strictly newer, so equal versions give false.
            string localVersionFilePath = Path.Combine(InstallationDir, VersionFile);
            string downloadedVersionFilePath = Path.Combine(SyncedFolder, VersionFile);
            if (!File.Exists(localVersionFilePath))
                return true;

            string syncedVersionLine = File.ReadAllText(downloadedVersionFilePath);
            string localVersionLine = File.ReadAllText(localVersionFilePath);

            Version downloadedVersion = Version.ParseLine(syncedVersionLine);
            Version localVersion = Version.ParseLine(localVersionLine);

            return FileHandlerUtils.CompareVersion(downloadedVersion.VersionNumber, localVersion.VersionNumber) > 0;
        }

        /// <summary>
        /// GetFullPath collapses .. segments before a case-insensitive prefix test. The appended
        /// separator stops C:\AppX\f from matching root C:\App\, and a path that resolves to the
        /// root itself also fails.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string relativePath)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseDir ?? "", relativePath));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A directory source is merged into the target, replacing same-named files and keeping the
        /// others; a file source replaces the target file.
        /// </summary>
        private void Overwrite(string syncedFile, string userFile)
        {
            if (Directory.Exists(syncedFile))
            {
                OnUpdateProgress("Copying directory " + userFile);
                FileHandlerUtils.DirectoryCopy(syncedFile, userFile);
            }
            else if (File.Exists(syncedFile))
            {
                OnUpdateProgress("Copying file " + userFile);
                File.Copy(syncedFile, userFile, true);
            }
            else
            {
                throw new ArgumentException("Cannot sync " + syncedFile + ". File or directory doesn't exist.");
            }
        }

        /// <summary>
        /// Leaves an existing file or directory untouched; the copy uses no overwrite because the
        /// target was just found absent.
        /// </summary>
        private void AddNew(string syncedFile, string userFile)
        {
            if (File.Exists(userFile) || Directory.Exists(userFile))
            {
                OnUpdateProgress("Skipping existing " + userFile);
            }
            else
            {
                if (Directory.Exists(syncedFile))
                {
                    OnUpdateProgress("Copying directory" + userFile);
                    FileHandlerUtils.DirectoryCopy(syncedFile, userFile);
                }
                else if (File.Exists(syncedFile))
                {
                    OnUpdateProgress("Copying file" + userFile);
                    File.Copy(syncedFile, userFile, false);
                }
                else
                {
                    throw new ArgumentException("Cannot sync " + syncedFile + ". File or directory doesn't exist.");
                }
            }
        }

        /// <summary>
        /// Both checks run; a path that does not exist is ignored, and a directory is removed with
        /// all its contents.
        /// </summary>
        private void DeleteUserFile(string userFile)
        {
            if (File.Exists(userFile))
            {
                OnUpdateProgress("Deleting file " + userFile);
                File.Delete(userFile);
            }
            if (Directory.Exists(userFile))
            {
                OnUpdateProgress("Deleting directory " + userFile);
                Directory.Delete(userFile, true);
            }
        }
    }
}
