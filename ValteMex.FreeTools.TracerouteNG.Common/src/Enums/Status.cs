/*
 * Four status levels, with Unknown as zero and so the default value.
 */
namespace ValteMex.FreeTools.TracerouteNG.Common.Enums
{
    public enum Status
    {
        Unknown = 0,
        OK = 1,
        Warning = 2,
        Critical = 3
    }
}
