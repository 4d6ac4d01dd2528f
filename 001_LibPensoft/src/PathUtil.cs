using System;

using Microsoft.Win32;

namespace LibPensoft
{
    class PathUtil
    {
        // HKEY_LOCAL_MACHINE の文字列値を取得
        public static string GetHKLMRegistory(string subKey, string valueName)
        {
            return GetRegistory(Registry.LocalMachine, subKey, valueName);
        }

        // HKEY_CURRENT_USER の文字列値を取得
        public static string GetHKCURegistory(string subKey, string valueName)
        {
            return GetRegistory(Registry.CurrentUser, subKey, valueName);
        }

        /// <summary>
        /// Returns null when the key or the value is absent.
        /// </summary>
        private static string GetRegistory(RegistryKey root, string subKey, string valueName)
        {
            // A missing subkey gives null here instead of an exception, and the key is opened
            // read-only.
            using (RegistryKey key = root.OpenSubKey(subKey)) {
                if (key == null) {
                    return null;
                }
                object value = key.GetValue(valueName);
                // Non-string values come back through ToString, so a DWORD gives its decimal text.
                return (value != null) ? value.ToString() : null;
            }
        }
    }
}
