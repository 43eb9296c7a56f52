/*
 * Reads and writes string values under a registry subkey of a given hive. The registry view is
 * chosen from the operating system's bitness, not the process's. Both methods open the base key
 * and the subkey inside using blocks, so each handle is closed before returning. Neither method
 * creates a missing subkey.
 */
using Microsoft.Win32;
using System;

namespace DSACore
{
    public class RegistryController
    {
        #region Get/Set Value Functions
        public static void SetStringValue(RegistryHive hive, string subkey, string valueName, string valueData)
        {
            // On a 64-bit OS the 64-bit view is opened even from a 32-bit process, so the write
            // bypasses the view a 32-bit process would otherwise see by default.
            if (Environment.Is64BitOperatingSystem)
            {
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                {
                    using (RegistryKey currentUserKey = localKey.OpenSubKey(subkey, true))
                    {
                        // A missing subkey makes the write a silent no-op; nothing tells the
                        // caller.
                        if (currentUserKey == null)
                            return;
                        currentUserKey.SetValue(valueName, valueData);
                    }
                }
            }
            else
            {
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32))
                {
                    using (RegistryKey currentUserKey = localKey.OpenSubKey(subkey, true))
                    {
                        if (currentUserKey == null)
                            return;
                        currentUserKey.SetValue(valueName, valueData);
                    }
                }
            }
        }

        public static string GetStringValue(RegistryHive hive, string subkey, string valueName)
        {
            string registryValue;
            if (Environment.Is64BitOperatingSystem)
            {
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                {
                    using (RegistryKey currentUserKey = localKey.OpenSubKey(subkey))
                    {
                        // Yields null when the subkey or the value is absent; a value stored as a
                        // non-string type fails the string cast with an InvalidCastException.
                        registryValue = (currentUserKey?.GetValue(valueName) != null) ? (string)currentUserKey.GetValue(valueName) : null;
                    }
                }
            }
            else
            {
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32))
                {
                    using (RegistryKey currentUserKey = localKey.OpenSubKey(subkey))
                    {
                        registryValue = (currentUserKey?.GetValue(valueName) != null) ? (string)currentUserKey.GetValue(valueName) : null;
                    }
                }
            }
            return registryValue;
        }
        #endregion
    }
}
