using Microsoft.Win32;

namespace ObnoRo.Configuration
{
    /// <summary>
    /// Settings live as string values under HKCU\SOFTWARE\ObnoRo. A missing subkey or value falls
    /// back to a default instead of failing.
    /// </summary>
    public class Configuration
    {
        private static string _subKey = @"SOFTWARE\ObnoRo";
        private static RegistryKey _baseRegistryKey = Registry.CurrentUser;
        /// <summary>
        /// The value name "DownloadLink" differs from the property name. Renaming either side loses
        /// settings that are already stored.
        /// </summary>
        public string DownloadDirectory
        {
            get
            {
                return Read("DownloadLink");
            }
            set
            {
                Write("DownloadLink", value);
            }
        }

        public string InstallDirectory
        {
            get
            {
                return Read("InstallDirectory", "C:\\TalrodexSOLVER");
            }
            set
            {
                Write("InstallDirectory", value);
            }
        }

        /// <summary>
        /// Read a value from subkey.
        /// </summary>
        /// <param name="keyName">Key name of the value to read.</param>
        /// <returns>Value of the specified key if the subkey exists and the specified key exists inside subkey, otherwise null.</returns>
        public static string Read(string keyName, string defaultValue = null)
        {
            // OpenSubKey returns null when the subkey has never been created, so reading before
            // any write gives defaultValue.
            RegistryKey key = _baseRegistryKey.OpenSubKey(_subKey);
            if (key == null)
            {
                return defaultValue;
            }
            else
            {
                try { 
                    // Names are upper-cased as in Write, so callers may use any casing. Any
                    // registry error also yields defaultValue.
                    object val = key.GetValue(keyName.ToUpper());
                    return val == null ? defaultValue : val.ToString();
                }
                catch 
                { 
                    return defaultValue;
                }
                finally
                {
                    // Closed in finally so the handle is released on the return, catch and error
                    // paths alike.
                    key.Close();
                }
                
            }
        }

        /// <summary>
        /// Write a value to subkey. If subkey cannot be created or key cannot be written return false, otherwise true.
        /// </summary>
        /// <param name="keyName">Key name of the value to write.</param>
        /// <param name="value">Value.</param>
        public static bool Write(string keyName, object value)
        {
            try
            {
                // CreateSubKey creates the subkey on first write.
                using (RegistryKey key = _baseRegistryKey.CreateSubKey(_subKey))
                {
                    // A null is stored as an empty string because SetValue rejects null. Reading
                    // it back gives "" rather than the default.
                    key.SetValue(keyName.ToUpper(), value == null ? "" : value);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Delete the key from subkey.
        /// </summary>
        /// <param name="keyName">Key name of the value to delete.</param>
        public static bool DeleteKey(string keyName)
        {
            try
            {
                // CreateSubKey creates the subkey if it is absent, so the delete always has a key
                // to work on.
                using (RegistryKey key = _baseRegistryKey.CreateSubKey(_subKey))
                {
                    if (key == null)
                        return true;
                    // DeleteValue throws when the value does not exist, so deleting a missing
                    // value returns false.
                    key.DeleteValue(keyName);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
