/*
 * Reads and writes named values in one fixed subkey under the current user's registry hive. Each
 * call opens the key afresh and disposes it, so no handle is held between calls.
 */
using System;
using log4net;
using Microsoft.Win32;
using System.Reflection;

namespace ValteMex.FreeTools.Common.EulaForm.OptIn
{
    public class OptInRegistry : IOptInRegistry
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string TraceNGOptInRegistryPath = @"Software\ValteMex\FreeTools\TraceNG\OptIn";

        public bool GetBoolean(string key)
        {
            using (var componentKey = Registry.CurrentUser.OpenSubKey(TraceNGOptInRegistryPath))
            {
                // An absent subkey reads as false, and an absent value converts from null to
                // false.
                if (componentKey == null) return false;
                return Convert.ToBoolean(componentKey.GetValue(key));
            }
        }

        public string GetString(string key, string defaultValue)
        {
            using (var componentKey = Registry.CurrentUser.OpenSubKey(TraceNGOptInRegistryPath))
            {
                // The default is used only when the subkey is missing. A missing value inside an
                // existing subkey gives Convert.ToString(null), which is an empty string.
                return componentKey == null ? defaultValue : Convert.ToString(componentKey.GetValue(key));
            }
        }

        public void Set(string key, object value)
        {
            // The subkey is created if it does not exist and opened writable.
            using (var componentKey = Registry.CurrentUser.CreateSubKey(TraceNGOptInRegistryPath, true))
            {
                componentKey.SetValue(key, value);
            }
        }
    }
}
