/*
 * Parses the package's file list, where each non-blank line holds a one-letter mode code followed
 * by a relative path.
 */
using System;
using System.IO;
using System.Linq;

namespace ObnoRo.VersionManager
{
    /// <summary>
    /// Only the three static instances exist because the constructor is private, so modes can be
    /// compared by reference with ==.
    /// </summary>
    public class UpdateMode
    {
        public string ConfigurationCode { get; private set; }
        private UpdateMode()
        { }

        public static UpdateMode AddIfNew = new UpdateMode() { ConfigurationCode = "A" };
        public static UpdateMode Overwrite = new UpdateMode() { ConfigurationCode = "O" };
        public static UpdateMode Delete = new UpdateMode() { ConfigurationCode = "D" };

        private static UpdateMode[] _allModes = new UpdateMode[] { AddIfNew, Overwrite, Delete };

        public static UpdateMode GetModeByCode(string code)
        {
            foreach (UpdateMode mode in _allModes)
            {
                if (mode.ConfigurationCode == code)
                {
                    return mode;
                }
            }
            throw new ArgumentException("Corrupted or incorrect download. Unknown file update mode " + code + ".");
        }
    }

    public class FileUpdateInfo
    {
        public UpdateMode Mode { get; set; }
        public string Path { get; set; }

        /// <summary>
        /// The first character selects the mode and the trimmed rest is the path: "O bin\app.dll"
        /// gives Overwrite with path bin\app.dll. Codes are matched case-sensitively, and an
        /// unknown code throws.
        /// </summary>
        public static FileUpdateInfo Parse(string line)
        {
            return new FileUpdateInfo()
            {
                Mode = UpdateMode.GetModeByCode(line.Substring(0, 1)),
                Path = line.Substring(1).Trim(),
            };
        }

        /// <summary>
        /// Blank lines are skipped, and a missing file yields an empty array rather than an
        /// exception.
        /// </summary>
        public static FileUpdateInfo[] ReadFromFile(string path)
        {
            if (File.Exists(path))
            {
                return File.ReadAllLines(path)
                    .Where(p => !String.IsNullOrWhiteSpace(p))
                    .Select(Parse).ToArray();
            }
            else return new FileUpdateInfo[0];
        }
    }
}
