/*
 * Reads and writes a per-application EULA acceptance flag under the current user's registry hive,
 * with each application in its own subkey below a shared prefix.
 */
using Microsoft.Win32;
using System;

namespace ValteMex.FreeTools.Common.EulaForm
{
    public class EulaRegistryHelper
    {
        private const string ValtemexToolRegistryPathPrefix = @"Software\ValteMex\FreeTools\";

        public static bool GetEulaAccepted(string appName)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ValtemexToolRegistryPathPrefix + appName))
            {
                // A subkey that was never created means the EULA was not accepted.
                if (key == null) return false;
                // A missing value gives null, which converts to false; the value written by
                // SetEulaAccepted converts to true.
                return Convert.ToBoolean(key.GetValue("eula"));
            }
        }

        public static void SetEulaAccepted(string appName)
        {
            using(var key = Registry.CurrentUser.CreateSubKey(ValtemexToolRegistryPathPrefix + appName, RegistryKeyPermissionCheck.ReadWriteSubTree))
                key.SetValue("eula", true);
        }
    }
}
