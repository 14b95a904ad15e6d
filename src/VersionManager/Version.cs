/*
 * Parses version lines made of a licence followed by a version number, either one line at a time
 * or a whole file.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace ObnoRo.VersionManager
{
    public class Version
    {
        public string VersionNumber { get; set; }
        public string TalrodexSOLVERLicence { get; set; }

        public static Version ParseLine(string line)
        {
            // Splitting on null splits on any whitespace and drops empty tokens, so "ABC  1.4.2"
            // yields two tokens; any other count throws.
            var splittedLine = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (splittedLine.Length != 2)
            {
                throw new ArgumentException("Not a proper version definition " + line);
            }

            return new Version()
            {
                TalrodexSOLVERLicence = splittedLine[0],
                VersionNumber = splittedLine[1],
            };
        }

        /// <summary>
        /// Blank lines are skipped, and one malformed line makes the whole parse throw.
        /// </summary>
        public static List<Version> ParseFile(string path)
        {
            List<Version> versions = new List<Version>();

            foreach (var lineInFile in File.ReadAllLines(path))
            {
                if (!String.IsNullOrWhiteSpace(lineInFile))
                    versions.Add(ParseLine(lineInFile));
            }
            return versions;
        }
    }
}
