/*
 * Chooses IPv4 or IPv6 for probe headers, capture filters and target resolution.
 */
namespace ValteMex.NetPath.Client.Utility.Enum
{
    public enum IpVersion
    {
        IPv4,
        IPv6
    }
}
