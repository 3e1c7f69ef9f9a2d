/*
 * Lists the outcomes of resolving a target name, with Succeeded as the zero default.
 */
namespace ValteMex.NetPath.Probe.Contract.Models
{
    public enum DnsResolutionStatus
    {
        Succeeded = 0,
        UsedCache,
        Failed,
        DnsServerError
    }
}
