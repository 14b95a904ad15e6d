/*
 * Reads and writes key/value pairs in one INI file through the Win32 private-profile functions,
 * with the file path set at construction and passed to every call.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ObnoRo.Configuration
{
    internal class IniFile
    {
        public string _path;
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section,
            string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section,
            string key, string def, StringBuilder retVal,
            int size, string filePath);

        public IniFile(string INIPath)
        {
            _path = INIPath;
        }

        public void IniWriteValue(string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, _path);
        }

        /// <summary>
        /// Copies the value into a 32768-character buffer; a missing section or key yields
        /// defaultValue, and a longer value comes back cut to the buffer size.
        /// </summary>
        public string IniReadValue(string section, string key, string defaultValue = "")
        {
            StringBuilder temp = new StringBuilder(32768);
            GetPrivateProfileString(section, key, defaultValue, temp,
                                    32768, _path);
            return temp.ToString();
        }
    }
}
