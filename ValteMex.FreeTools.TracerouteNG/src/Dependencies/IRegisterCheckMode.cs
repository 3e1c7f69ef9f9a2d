/*
 * Declares a check that turns a Windows registry key into a true-or-false result.
 */
using Microsoft.Win32;

namespace ValteMex.FreeTools.TracerouteNG.Dependencies
{
    public interface IRegisterCheckMode
    {
        bool Check(RegistryKey registryKey);
    }
}
