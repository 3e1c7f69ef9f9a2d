/*
 * Lists overall probe outcomes; Unknown is zero, so an unset status reads as Unknown.
 */
namespace ValteMex.NetPath.Probe.Contract.Results
{
    public enum NetPathProbeStatus
    {
        Unknown = 0,
        Up = 1,
        Unreached = 2,
        UnsupportedOS = 3,
        AgentFailed = 4,
        JobFailure = 5,
        LicenseExpired = 6,
        Down = 7
    }
}
