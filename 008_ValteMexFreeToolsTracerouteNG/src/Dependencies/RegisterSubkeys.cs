using Microsoft.Win32;
using System.Linq;
using System.Collections.Generic;

namespace ValteMex.FreeTools.TracerouteNG.Dependencies
{
    /// <summary>
    /// Reads the DisplayName of every subkey under the given registry key.
    /// </summary>
    public static class RegisterSubkeys
    {
        public static IEnumerable<string> Get(RegistryKey registryKey)
        {
            // Entries without a DisplayName yield null; the opened subkeys are not disposed.
            return registryKey.GetSubKeyNames()
                              .Select(registryKey.OpenSubKey)
                              .Select(subkey => subkey.GetValue("DisplayName") as string);
        }
    }
}
