using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using PcapDotNet.Core;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.IpV6;
using ValteMex.FreeTools.TracerouteNG.Common.Enums;
using ValteMex.FreeTools.TracerouteNG.Common.Extensions;
using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteHopClients;
using ValteMex.NetPath.Agent.Probe.Traceroute.Packet;
using ValteMex.NetPath.Agent.Probe.Traceroute.Util;
using ValteMex.NetPath.Client.Utility.Enum;
using ValteMex.NetPath.Client.Utility.Extensions;
using ValteMex.NetPath.Client.Utility.Model;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probe.Contract.Route;
using ValteMex.NetPath.Shared.Util;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.FreeTools.TracerouteNG.Common.TraceRouteClients
{
    /// <summary>
    /// Probes a path hop by hop with raw frames. The probes sent through Communicator are captured
    /// back with their answers, and a background loop hands each captured packet to ProcessPacket. Hops holds one hop per ttl, kept across runs so its samples and loss add up.
    /// </summary>
    public abstract class TraceRouteClient : ITraceRouteClient, IDisposable
    {
        protected static readonly Log Logger = new Log();
        private static int identification = (int)(RandomHelper.GetRandomNumber() & ushort.MaxValue);

        protected readonly object endpointResponsesLock = new object();
        protected readonly CommandParameters CommandParameters;
        private readonly List<string> pathIds = new List<string>();
        private volatile bool capturing;
        private Task captureTask;
        private TraceRouteHop lastSentHop;
        private MacAddress sourceMac;
        private MacAddress gatewayMac;
        private int waitTime;

        protected TraceRouteClient(CommandParameters commandParameters)
        {
            CommandParameters = commandParameters;
            Port = commandParameters.Port;
            waitTime = commandParameters.WaitTime;
        }

        public static PcapType PcapType { get; set; }

        protected IPacketCommunicatorWrapper Communicator { get; private set; }
        public IPAddress SourceIpAddress { get; private set; }
        public IPAddress TargetIpAddress { get; private set; }
        public ushort DestinationPort { get; protected set; }
        public ushort Port { get; }

        public bool EndpointResponded { get; set; }
        public bool IsDestinationIpChanged { get; set; }
        public string NewDestinationIp { get; set; }
        public int? EndPointTtl { get; set; }
        public bool WasReset { get; set; }
        public virtual int? EstimatedEndPointTtl { get; set; }
        public string CurrentPathId { get; set; }
        public bool PathChanged { get; private set; }
        public int RunNumber { get; set; }
        public int TotalPaths { get; set; }
        public int CurrentPath { get; set; }
        public abstract string ProbeType { get; }
        public virtual ScanType ScanType { get; set; }
        public Status EndpointStatus { get; set; }

        public IList<ITraceRouteHop> Hops { get; } = new ThreadSafeList<ITraceRouteHop>();

        /// <summary>
        /// The hops in ttl order, up to the first one that is the endpoint.
        /// </summary>
        public virtual IList<ITraceRouteHop> PathHops
        {
            get
            {
                var hops = Hops.OrderBy(h => h.Ttl).ToList();
                var endpoint = hops.FirstOrDefault(h => h.IsEndpoint);
                return endpoint == null ? hops : hops.Where(h => h.Ttl <= endpoint.Ttl).ToList();
            }
        }

        /// <summary>
        /// The endpoint's replies to the latest probe.
        /// </summary>
        public IList<Packet> EndpointResponses { get; } = new ThreadSafeList<Packet>();

        public double EndpointPacketLoss
        {
            get
            {
                var endpoint = PathHops.FirstOrDefault(h => h.IsEndpoint);
                return endpoint == null || endpoint.TotalPings == 0 ? 0 : endpoint.PacketLoss;
            }
        }

        /// <summary>
        /// Handles one packet that the capture filter let through, the client's own probes included.
        /// </summary>
        protected abstract void ProcessPacket(Packet packet);

        protected abstract ILayer CreateProbeLayer(ushort identification);

        public ushort GetRandomPort() => (ushort)(1024 + RandomHelper.GetRandomNumber() % (ushort.MaxValue - 1024));

        public TraceRouteHop GetLastSentHop() => lastSentHop;

        /// <summary>
        /// Finds the local device, address and MACs for the service address and starts capturing.
        /// </summary>
        public virtual async Task<bool> ConnectAsync(IPAddress serviceAddress, ushort port, int timeOut,
            string unresolvedServiceAddress = null)
        {
            Release();
            TargetIpAddress = serviceAddress;
            DestinationPort = port;
            waitTime = timeOut;

            if (!LocalIpMacResolver.Default.TryGetLocalIpMacAddress(serviceAddress, out var device, out var sourceIp, out var mac))
                throw new InvalidOperationException($"No capture device reaches {serviceAddress}");

            SourceIpAddress = sourceIp;
            sourceMac = new MacAddress(mac);
            gatewayMac = new MacAddress(LocalIpMacResolver.Default.GetNextHopGatewayMacAddress(serviceAddress));

            Communicator = await new PacketDeviceWrapper(device)
                .OpenAsync(Settings.Instance.PCapSnapLen, Settings.Instance.PCapReadTimeout, CancellationToken.None);

            capturing = true;
            captureTask = Task.Factory.StartNew(Capture, TaskCreationOptions.LongRunning);
            return true;
        }

        /// <summary>
        /// Sends one probe with the given ttl and waits up to the wait time for its answer. A probe
        /// of this ttl that is still unanswered is first settled as answered late or timed out.
        /// </summary>
        public virtual async Task<ITraceRouteHop> GetHopAsync(int ttl)
        {
            var hop = (TraceRouteHop)Hops.FirstOrDefault(h => h.Ttl == ttl);
            if (hop == null)
                Hops.Add(hop = new TraceRouteHop(waitTime, ScanType) { Ttl = ttl });

            while (hop.Status == TraceStatus.Sent && !hop.UpdateTimeoutStatus())
                await Task.Delay(10);

            var id = (ushort)Interlocked.Increment(ref identification);
            hop.Packet = null;
            hop.TimeReceived = null;
            hop.Status = TraceStatus.Unknown;
            hop.Identification = id;
            EndpointResponses.Clear();
            lastSentHop = hop;

            Communicator.SendPacket(PacketBuilder.Build(DateTime.Now,
                new EthernetLayer { Source = sourceMac, Destination = gatewayMac },
                CreateIpLayer(ttl, id),
                CreateProbeLayer(id)));

            var sent = DateTime.Now;
            while (hop.Status != TraceStatus.Completed && DateTime.Now.Subtract(sent).TotalMilliseconds < waitTime)
                await Task.Delay(5);

            return hop;
        }

        protected bool IsIpV6 => CommandParameters.IpVersion == IpVersion.IPv6;

        /// <summary>
        /// The probe's IP header. IPv6 has no identification: its flow label carries it, and the hop
        /// limit is the ttl.
        /// </summary>
        private ILayer CreateIpLayer(int ttl, ushort id) => IsIpV6
            ? new IpV6Layer
            {
                Source = new IpV6Address(SourceIpAddress.ToString()),
                CurrentDestination = new IpV6Address(TargetIpAddress.ToString()),
                HopLimit = (byte)ttl,
                FlowLabel = id
            }
            : new IpV4Layer
            {
                Source = new IpV4Address(SourceIpAddress.ToString()),
                CurrentDestination = new IpV4Address(TargetIpAddress.ToString()),
                Ttl = (byte)ttl,
                Identification = id,
                Fragmentation = new IpV4Fragmentation(IpV4FragmentationOptions.DoNotFragment, 0)
            };

        /// <summary>
        /// Takes a packet from this host as the probe it carries, when one is waiting for it.
        /// Returns whether the packet came from this host.
        /// </summary>
        protected bool TryCaptureProbe(Packet packet)
        {
            var source = IsIpV6 ? packet.Ethernet.IpV6.Source.ToString() : packet.Ethernet.IpV4.Source.ToString();
            if (source != SourceIpAddress.ToString())
                return false;

            var hop = FindProbedHop(IsIpV6 ? packet.Ethernet.IpV6.FlowLabel : packet.Ethernet.IpV4.Identification);
            if (hop != null && hop.Packet == null)
                hop.SetPacket(packet);
            return true;
        }

        internal TraceRouteHop FindProbedHop(int probeIdentification)
            => Hops.OfType<TraceRouteHop>().FirstOrDefault(h => h.Identification == probeIdentification &&
                                                      (h.Status == TraceStatus.Unknown || h.Status == TraceStatus.Sent));

        /// <summary>
        /// Records an answer to the hop's probe, once the probe itself has been captured.
        /// </summary>
        internal void SetHopReply(TraceRouteHop hop, IPAddress address, DateTime timeReceived)
        {
            SpinWait.SpinUntil(() => hop.Packet != null, 200);
            hop.IpAddress = address.ToString();
            hop.TimeReceived = timeReceived;
            hop.Status = TraceStatus.Completed;
        }

        internal virtual void SetEndpointCompleted(TraceRouteHop traceRouteHop, IPAddress sourceIpAddress)
        {
            var reply = EndpointResponses.LastOrDefault();
            SetHopReply(traceRouteHop, sourceIpAddress, reply?.Timestamp ?? DateTime.Now);
            traceRouteHop.IsEndpoint = true;
            traceRouteHop.DestinationReached = true;
            EndpointResponded = true;
            EndPointTtl = EndPointTtl.HasValue ? Math.Min(EndPointTtl.Value, traceRouteHop.Ttl) : traceRouteHop.Ttl;
        }

        /// <summary>
        /// Identifies the path of the hops up to lastHopTtl and returns whether it differs from the
        /// path identified before.
        /// </summary>
        public bool UpdateCurrentPathId(int? lastHopTtl = null)
        {
            try
            {
                var hops = PathHops.Where(h => lastHopTtl == null || h.Ttl <= lastHopTtl).ToList();
                var pathId = Convert.ToBase64String(RouteIdentityProvider.Instance.Get(new TracerouteResult { Hops = hops.ToHopResults() }));

                PathChanged = CurrentPathId != null && CurrentPathId != pathId;
                if (!pathIds.Contains(pathId))
                    pathIds.Add(pathId);
                CurrentPathId = pathId;
                TotalPaths = pathIds.Count;
                CurrentPath = pathIds.IndexOf(pathId) + 1;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return PathChanged;
        }

        /// <summary>
        /// Starts measuring anew on the current path: hops and endpoint state are dropped, the known
        /// paths are kept.
        /// </summary>
        public void Reset()
        {
            Hops.Clear();
            EndpointResponses.Clear();
            lastSentHop = null;
            EndPointTtl = null;
            EndpointResponded = false;
            PathChanged = false;
            WasReset = true;
        }

        /// <summary>
        /// Stops capturing and frees the capture handles.
        /// </summary>
        public void Release()
        {
            capturing = false;
            captureTask?.Wait();
            captureTask = null;
            Communicator?.Dispose();
            Communicator = null;
        }

        public Task<bool> CloseAsync() => Task.Run(() => Close());

        internal virtual bool Close()
        {
            Release();
            return true;
        }

        public void Dispose() => Close();

        private void Capture()
        {
            while (capturing)
            {
                try
                {
                    if (Communicator.ReceivePacket(out var packet) == PacketCommunicatorReceiveResult.Ok && packet != null)
                        ProcessPacket(packet);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }
    }
}
