/*
 * Compares dotted numeric version strings, picks the newest of several, and copies a directory
 * tree recursively.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace ObnoRo.VersionManager
{
    public class FileHandlerUtils
    {
        //0 if same
        //positive if newer
        //negative if older
        public static int CompareVersion(string first, string second)
        {
            // Each dot-separated part must parse as an int, or int.Parse throws. Parts are
            // compared numerically in order, so "1.10" beats "1.9"; if the shared parts tie, the
            // longer string wins, so "1.2.0" counts as newer than "1.2".
            int[] firstNums;
            int[] secondNums;

            firstNums = first.Split('.').Select(x => int.Parse(x)).ToArray();
            secondNums = second.Split('.').Select(x => int.Parse(x)).ToArray();

            for (int i = 0; i < Math.Min(firstNums.Length, secondNums.Length); i++)
            {
                int comparison = firstNums[i].CompareTo(secondNums[i]);
                if (comparison != 0)
                {
                    return comparison;
                }
            }
            return firstNums.Length.CompareTo(secondNums.Length);
        }

        /// <summary>
        /// Returns null for an empty sequence; on a tie the first name seen is kept, because only a
        /// strictly newer one replaces it.
        /// </summary>
        public static string FindNewestVersion(IEnumerable<string> versionNames)
        {
            string newestVersion = null; // remember the one with greatest number

            foreach (string versionName in versionNames)
            {
                if (newestVersion == null || CompareVersion(newestVersion, versionName) < 0)
                {
                    newestVersion = versionName;
                }
            }
            return newestVersion;
        }

        /// <summary>
        /// Creates the target if needed, copies the files at this level with overwrite, then
        /// recurses into each subdirectory; files that are only in the target are kept.
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: " + sourceDirName);
            }

            // If the destination directory doesn't exist, create it
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location
            FileInfo[] files = dir.GetFiles();

            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);

                file.CopyTo(temppath, true);
            }

            // Copy subdirectories and their contents to new location
            foreach (DirectoryInfo subdir in dirs)
            {
                string temppath = Path.Combine(destDirName, subdir.Name);

                DirectoryCopy(subdir.FullName, temppath);
            }
        }
    }
}
