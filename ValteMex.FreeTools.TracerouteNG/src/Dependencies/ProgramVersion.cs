/*
 * Enumerates two program architecture values, 32-bit x86 and 64-bit x64.
 */
namespace ValteMex.FreeTools.TracerouteNG.Dependencies
{
    public enum ProgramVersion
    {
        x86,
        x64
    }
}
