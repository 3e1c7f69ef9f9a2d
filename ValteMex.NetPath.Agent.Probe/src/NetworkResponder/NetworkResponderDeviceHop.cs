/*
 * A hop that a device answers at a given TTL, with the device's address and a response time that
 * defaults to 0.
 */
using System.Net;

namespace ValteMex.NetPath.Agent.Probe.NetworkResponder
{
    public class NetworkResponderDeviceHop : NetworkResponderHop
    {
        public NetworkResponderDeviceHop(int ttl, string ipAddress, long responseTime = 0)
        {
            // An unparsable address leaves Ip null.
            if (IPAddress.TryParse(ipAddress, out var ip))
            {
                Ip = ip;
            }
            Ttl = ttl;
            ResponseTime = responseTime;
        }

        public IPAddress Ip { get; set; }
        public long ResponseTime { get; set; }
    }
}
