/*
 * Turns command options into trace runs and display events. SetTargetAddress resolves the target
 * and, on its first success, creates a client through SetScanType. TraceAsync connects that client
 * once, then probes TTLs upward until a hop reports the endpoint or the hop limit is reached.
 * After the loop it updates the path identity and raises HopUpdated for each smoothed hop,
 * followed by the path and status events. A failed run is reported as an error status, and
 * RunNumber still advances. SetScanType replaces the client and clears the connected flag, so the
 * next run connects again.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ValteMex.FreeTools.TracerouteNG.Common.Enums;
using ValteMex.FreeTools.TracerouteNG.Common.EventArguments;
using ValteMex.FreeTools.TracerouteNG.Common.Extensions;
using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteClients;
using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteHopClients;
using ValteMex.FreeTools.TracerouteNG.DisplayComponents;
using ValteMex.NetPath.Client.Utility.Enum;
using ValteMex.NetPath.Client.Utility.Model;
using ValteMex.NetPath.Probing.Common.Util;

namespace ValteMex.FreeTools.TracerouteNG.DataComponents
{
    /// <summary>
    /// Drives the TCP or ICMP trace client toward the target, one run over the TTLs per TraceAsync,
    /// and tells the display what happened through the probe events.
    /// </summary>
    public class TraceRouteRunner : ITraceRouteRunner, INetPathProbeEvents
    {
        private readonly CommandOptions commandOptions;
        private ITraceRouteClient client;
        /// <summary>
        /// Assigned only when resolution succeeds, so a failed lookup keeps the previous target.
        /// </summary>
        private IPAddress targetAddress;
        private string unresolvedAddress;
        /// <summary>
        /// Cleared whenever a new client is created; TraceAsync connects before that client's first
        /// run.
        /// </summary>
        private bool connected;
        /// <summary>
        /// Last fallback of MaxHops, after the client's known and estimated endpoint TTLs;
        /// ResetEstimatedTtl reloads it.
        /// </summary>
        private int maxHops;

        public TraceRouteRunner(CommandOptions commandOptions)
        {
            this.commandOptions = commandOptions;
            maxHops = commandOptions.MaxHops;
        }

        public event EventHandler<HopUpdatedEventArgs> HopUpdated;
        public event EventHandler<HopEventArgs> HopTimedOut;
        public event EventHandler<HopEventArgs> EndPointResponded;
        public event EventHandler<PathsUpdatedEventArgs> PathsUpdated;
        public event EventHandler<ResolveIpAddressEventArgs> ResolveIpAddressStarted;
        public event EventHandler<ResolveIpAddressEventArgs> ResolveIpAddressCompleted;
        public event EventHandler<RunEventArgs> RunStarted;
        public event EventHandler<RunEventArgs> RunCompleted;
        public event EventHandler<UpdateStatusEventArgs> UpdateStatus;

        /// <summary>
        /// Before a client exists, these read as zero, false or null.
        /// </summary>
        public double EndPointPacketLoss => client?.EndpointPacketLoss ?? 0;
        public bool EndpointResponded => client?.EndpointResponded ?? false;
        public int EndPointResponses => client?.EndpointResponses.Count ?? 0;
        public int EndPointTtl => client?.EndPointTtl ?? 0;
        public bool IsDestinationIpChanged => client?.IsDestinationIpChanged ?? false;

        /// <summary>
        /// The endpoint's TTL once it is known or estimated, else the requested maximum; never below 1.
        /// </summary>
        public int MaxHops => Math.Max(1, client?.EndPointTtl ?? client?.EstimatedEndPointTtl ?? maxHops);

        public bool PathChanged => client?.PathChanged ?? false;
        public string ProbeType => client?.ProbeType;
        public int RunNumber { get; set; }

        /// <summary>
        /// Needs a client. Hops up to the first endpoint are smoothed, then reported in TTL order.
        /// Only the endpoint row carries EndPointTtl, using the client's minimum endpoint TTL or,
        /// failing that, the hop's own ttl.
        /// </summary>
        public void DisplaySmoothedData()
        {
            var hops = client.PathHops;
            hops.SmoothLatency();
            foreach (var hop in hops.OrderBy(h => h.Ttl))
                HopUpdated?.Invoke(this, new HopUpdatedEventArgs
                {
                    HopInfo = hop,
                    IsLastHop = hop.IsEndpoint,
                    EndPointTtl = hop.IsEndpoint ? client.EndPointTtl ?? hop.Ttl : null,
                    ProbeType = client.ProbeType
                });
        }

        /// <summary>
        /// Keeps the client and its connection; only the run count and the client's hops and
        /// endpoint state start over.
        /// </summary>
        public void Reset()
        {
            RunNumber = 0;
            client?.Reset();
        }

        public void ResetEstimatedTtl(CommandOptions options)
        {
            // Dropping the estimate makes MaxHops use the client's known endpoint TTL if it has
            // one, else this new maximum.
            maxHops = options.MaxHops;
            if (client != null)
                client.EstimatedEndPointTtl = null;
        }

        /// <summary>
        /// Closes the current client and makes one of the given scan type; it connects on the next run.
        /// </summary>
        public bool SetScanType(ScanType scanType, ushort destinationPort, string destinationIpAddress)
        {
            // Blocks until the old client's capture loop has stopped and its handles are freed,
            // before replacing it.
            client?.CloseAsync().Wait();
            var commandParameters = new CommandParameters
            {
                Port = destinationPort,
                WaitTime = commandOptions.WaitTime,
                IpVersion = commandOptions.IpVersion
            };
            // Any scan type other than Icmp gets the TCP client.
            client = scanType == ScanType.Icmp
                ? new IcmpTraceRouteClient(commandParameters)
                : new TcpTraceRouteClient(commandParameters);
            connected = false;
            return true;
        }

        /// <summary>
        /// Resolves the target for the requested IP version; false when it does not resolve.
        /// </summary>
        public bool SetTargetAddress(string unresolvedIpAddress)
        {
            // The same args object goes to both events, so Completed handlers see the result
            // filled into it.
            var args = new ResolveIpAddressEventArgs { UnresolvedIpAddress = unresolvedIpAddress, IpVersion = commandOptions.IpVersion };
            ResolveIpAddressStarted?.Invoke(this, args);
            var family = commandOptions.IpVersion == IpVersion.IPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            // Blocks on the lookup and takes the first address of the requested family. An empty
            // input counts as unresolved without a lookup.
            var address = string.IsNullOrEmpty(unresolvedIpAddress)
                ? null
                : DnsResolver.Default.GetIpHostEntryAsync(unresolvedIpAddress, false).Result.FirstOrDefault(a => a.AddressFamily == family);
            args.Failed = address == null;
            args.ResolvedIpAddress = address?.ToString();
            if (address != null)
            {
                targetAddress = address;
                unresolvedAddress = unresolvedIpAddress;
                // Only the first successful resolution creates a client, using the options' scan
                // type and port; later targets reuse it.
                if (client == null)
                    SetScanType(commandOptions.ScanType, commandOptions.PortNumber, unresolvedIpAddress);
            }
            ResolveIpAddressCompleted?.Invoke(this, args);
            return address != null;
        }

        /// <summary>
        /// With no client there is nothing to stop, so it reports success at once.
        /// </summary>
        public Task<bool> StopAsync() => client?.CloseAsync() ?? Task.FromResult(true);

        /// <summary>
        /// One run: probes TTL 1, 2, ... up to the maximum hops until the endpoint answers, then
        /// updates the path and shows the smoothed hops.
        /// </summary>
        public async Task TraceAsync(CommandOptions options)
        {
            RunStarted?.Invoke(this, new RunEventArgs { RunNumber = RunNumber });
            try
            {
                Status(StatusType.ProbeAgent, client.ProbeType);
                if (!connected)
                {
                    // Connects with this run's port and wait time, which can differ from those the
                    // client was created with.
                    await client.ConnectAsync(targetAddress, options.PortNumber, options.WaitTime, unresolvedAddress);
                    connected = true;
                }
                client.RunNumber = RunNumber;
                int? endpointTtl = null;
                // Stops at the first endpoint hop or at options.MaxHops, which is taken as at
                // least 1. For example, with MaxHops 30 and the endpoint answering at ttl 12, ttls
                // 1 to 12 are probed and endpointTtl becomes 12.
                for (var ttl = 1; ttl <= Math.Max(1, options.MaxHops) && endpointTtl == null; ttl++)
                {
                    var hop = await client.GetHopAsync(ttl);
                    if (hop == null)
                        continue;
                    // An endpoint hop ends the loop; a timed-out hop is reported, but probing goes
                    // on to the next ttl.
                    if (hop.IsEndpoint || hop.DestinationReached)
                        endpointTtl = hop.Ttl;
                    else if (hop.Status == TraceStatus.TimedOut)
                        HopTimedOut?.Invoke(this, new HopEventArgs { Ttl = ttl });
                }
                // The path identity covers hops up to the endpoint's ttl, or all hops when no
                // endpoint answered.
                client.UpdateCurrentPathId(endpointTtl);
                DisplaySmoothedData();
                if (client.EndpointResponded)
                    EndPointResponded?.Invoke(this, new HopEventArgs { Ttl = client.EndPointTtl ?? endpointTtl ?? 0 });
                PathsUpdated?.Invoke(this, new PathsUpdatedEventArgs { CurrentPathsIndex = client.CurrentPath, TotalPaths = client.TotalPaths });
                // When the endpoint answered, the issue message is empty.
                Status(StatusType.IssueDetected, client.EndpointResponded ? string.Empty : $"No response from {targetAddress}");
                Status(StatusType.Progress, $"Run {RunNumber + 1} completed");
            }
            catch (Exception e)
            {
                // A failure ends the run early but it still counts: RunNumber is incremented and
                // RunCompleted raised below.
                ConsoleDisplay.Error(e);
                Status(StatusType.Error, e.Message);
            }
            // RunCompleted carries the incremented number, which is the count of finished runs and
            // matches the "Run N completed" text sent above.
            RunNumber++;
            RunCompleted?.Invoke(this, new RunEventArgs { RunNumber = RunNumber });
        }

        private void Status(StatusType statusType, string message)
            => UpdateStatus?.Invoke(this, new UpdateStatusEventArgs { StatusType = statusType, Message = message });
    }
}
