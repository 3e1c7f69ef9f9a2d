using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteClients;
using ValteMex.NetPath.Client.Utility.Enum;
using ValteMex.NetPath.Client.Utility.Model;

// ClientRunner tcp|icmp ADDRESS PORT (IPv4 or IPv6): one run per input line, as the program's runner does it: hop
// after hop up to the endpoint, then the path id. Prints a line per run; ends at end of input.
var parameters = new CommandParameters
{
    ScanType = (ScanType)Enum.Parse(typeof(ScanType), args[0], true),
    Destination = args[1],
    IpVersion = IPAddress.Parse(args[1]).AddressFamily == AddressFamily.InterNetworkV6 ? IpVersion.IPv6 : IpVersion.IPv4,
    Port = ushort.Parse(args[2]),
    WaitTime = 1000,
    MaxHops = 8
};
ITraceRouteClient client = parameters.ScanType == ScanType.Tcp
    ? new TcpTraceRouteClient(parameters)
    : new IcmpTraceRouteClient(parameters);
await client.ConnectAsync(IPAddress.Parse(parameters.Destination), parameters.Port, parameters.WaitTime);

while (Console.ReadLine() != null)
{
    for (var ttl = 1; ttl <= parameters.MaxHops; ttl++)
        if ((await client.GetHopAsync(ttl)).IsEndpoint)
            break;

    client.UpdateCurrentPathId();
    var endpoint = client.PathHops.FirstOrDefault(h => h.IsEndpoint);
    Console.WriteLine($"hops={string.Join(",", client.PathHops.Select(h => h.IpAddress))} endpoint={endpoint?.IpAddress} " +
                      $"estimatedTtl={client.EstimatedEndPointTtl} changed={client.PathChanged} paths={client.TotalPaths}");
}

await client.CloseAsync();
