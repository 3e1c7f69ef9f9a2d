/*
 * Kinds of message carried by UpdateStatusEventArgs, with Unknown as zero and so the default.
 */
namespace ValteMex.FreeTools.TracerouteNG.Common.Enums
{
    public enum StatusType
    {
        Unknown = 0,
        Info = 1,
        Progress = 2,
        Details = 3,
        Debug = 4,
        Error = 5,
        IssueDetected = 6,
        ProbeAgent = 7
    }
}
