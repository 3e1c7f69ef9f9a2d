/*
 * Reads the DisplayName value of each direct subkey of a registry key.
 */
using Microsoft.Win32;
using System.Linq;
using System.Collections.Generic;

namespace ValteMex.FreeTools.TracerouteNG.Dependencies
{
    public static class RegisterSubkeys
    {
        /// <summary>
        /// Select is deferred, so subkeys are opened only while the caller enumerates, and
        /// registryKey must stay open until then; non-string values also yield null.
        /// </summary>
        public static IEnumerable<string> Get(RegistryKey registryKey)
        {
            // Entries without a DisplayName yield null; each subkey is closed once read.
            return registryKey.GetSubKeyNames()
                              .Select(name =>
                              {
                                  using (var subkey = registryKey.OpenSubKey(name))
                                      return subkey.GetValue("DisplayName") as string;
                              });
        }
    }
}
