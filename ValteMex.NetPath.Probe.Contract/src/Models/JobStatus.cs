/*
 * Lists job outcomes, with explicit values that fix each numeric code.
 */
namespace ValteMex.NetPath.Probe.Contract.Models
{
    public enum JobStatus
    {
        Unknown = 0,
        Succeeded = 1,
        Cancelled = 2,
        Failed = 3,
        Aborted = 4
    }
}
