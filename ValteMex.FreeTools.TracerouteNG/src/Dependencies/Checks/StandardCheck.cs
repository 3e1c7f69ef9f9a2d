/*
 * Decides whether a registry key holds a matching program by scanning the display names that
 * RegisterSubkeys.Get returns for it. A match needs the application name, plus version text when
 * one is set.
 */
using System;
using System.Linq;

namespace ValteMex.FreeTools.TracerouteNG.Dependencies.Checks
{
    public class StandardCheck : BaseCheckMode, IRegisterCheckMode
    {
        public StandardCheck(string applicationName) : base(applicationName) {}

        public StandardCheck(string applicationName, Version programVersion) : base(applicationName, programVersion) {}

        public StandardCheck(string applicationName, ProgramVersion version) : base(applicationName, version) {}

        /// <summary>
        /// Returns true at the first matching display name. When both are set, the ProgramVersion
        /// text is used and Version is ignored.
        /// </summary>
        public bool Check(Microsoft.Win32.RegistryKey registryKey)
        {
            // With a version or architecture set, one display name must contain both the name and
            // that text. These are ordinal, case-sensitive substring tests.
            if(ProgramVersion.HasValue || Version != null)
                return RegisterSubkeys.Get(registryKey)
                    .Any(displayName => displayName != null
                                        && displayName.Contains(ApplicationName)
                                        && displayName.Contains(ProgramVersion?.ToString() ?? Version.ToString()));

            // With neither set, a display name that contains the application name is enough.
            return RegisterSubkeys.Get(registryKey).Any(ValidateRegistryEntry);
        }

        private bool ValidateRegistryEntry(string value)
        {
            // A null display name counts as no match rather than throwing.
            return value?.Contains(ApplicationName) ?? false;
        }
    }
}
