/*
 * Runs a TCP traceroute to a service endpoint alongside a paired ICMP trace client, and tracks the
 * state of the TCP connection made to that endpoint. ConnectAsync connects the base and ICMP
 * clients, picks a random source port and opens a real TCP connection. During that handshake the
 * capture filter is switched to ConnectFilter and then back to TracerouteFilter. CaptureTcpPacket
 * records SYN/ACK-style replies from the target against the last sent hop. PathHops then uses the
 * earliest of those replies to finalize the endpoint hop's TTL and timing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Transport;
using ValteMex.FreeTools.TracerouteNG.Common.Enums;
using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteHopClients;
using ValteMex.NetPath.Client.Utility.Enum;
using ValteMex.NetPath.Client.Utility.Extensions;
using ValteMex.NetPath.Client.Utility.Model;
using ValteMex.NetPath.Probing.Common.Util;

namespace ValteMex.FreeTools.TracerouteNG.Common.TraceRouteClients
{
    public abstract class TcpTraceClient : TraceRouteClient
    {
        protected const ushort WindowSize = 16384;
        protected TraceRouteClient IcmpTraceClient;
        protected IPAddress ServiceAddress;
        private const int KeepAliveTime = 7200000;
        private const int TcpConnectTimeout = 1000;

        private string unresolvedServiceAddress;
        private TcpClient tcpClient;

        protected bool CaptureOpen = true;

        protected TcpTraceClient(CommandParameters commandParameters) : base(commandParameters)
        {
        }

        public uint AcknowledgementNumber { get; protected set; }
        public bool ConnectionEstablished { get; private set; }
        public uint SequenceNumber { get; protected set; }
        public ushort SourcePort { get; protected set; }

        public virtual string ConnectFilter { get; set; }

        public override int? EstimatedEndPointTtl { get; set; }

        /// <summary>
        /// True only for destination ports 80 and 443.
        /// </summary>
        public bool IsHttpEndpoint => DestinationPort == 80 || DestinationPort == 443;

        public bool IsPortOpened { get; set; }

        /// <summary>
        /// Returns the base hop list, adjusted only when hops exist, an endpoint response was
        /// captured and a hop is flagged as endpoint; on any exception it logs and falls back to
        /// the raw Hops list.
        /// </summary>
        public override IList<ITraceRouteHop> PathHops
        {
            get
            {
                try
                {
                    var hops = base.PathHops;

                    if (Hops.Count == 0)
                        return hops;

                    var earliestEndpointResponse = EndpointResponses
                        .OrderBy(p => p.Timestamp)
                        .FirstOrDefault();

                    if (earliestEndpointResponse == null)
                        return hops;

                    var tcpEndpointHop =
                        (TraceRouteHop)hops.FirstOrDefault(
                            h => h.IsEndpoint);

                    if (tcpEndpointHop == null)
                        return hops;

                    // Keeps the lowest TTL seen for the endpoint, e.g. a stored 12 and an endpoint
                    // hop at TTL 10 give 10.
                    EndPointTtl = EndPointTtl.HasValue
                        ? Math.Min(EndPointTtl.Value, tcpEndpointHop.Ttl)
                        : tcpEndpointHop.Ttl;

                    tcpEndpointHop.Status = TraceStatus.Completed;
                    // Re-times the endpoint hop from the earliest captured reply, overwriting its
                    // latest latency sample instead of adding one.
                    tcpEndpointHop.ResetTimeReceived(earliestEndpointResponse.Timestamp);

                    return hops;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                return Hops;
            }
        }

        public override string ProbeType => $"TCP\\{Port}";

        public override ScanType ScanType => ScanType.Tcp;

        public virtual string TracerouteFilter { get; set; }

        /// <summary>
        /// Returns false when the connect attempt fails or an exception occurs before it returns,
        /// since isOpened then stays null or false.
        /// </summary>
        private bool EstablishConnection(IPAddress serviceAddress)
        {
            bool? isOpened = null;
            try
            {
                CaptureOpen = true;
                Communicator.SetFilter(ConnectFilter);
                isOpened = OpenTcpConnection(serviceAddress, TcpConnectTimeout);

                // After a successful connect this spins in 10 ms steps until CaptureOpen is
                // cleared elsewhere; a failed connect exits at once.
                while (CaptureOpen && isOpened != false)
                    Thread.Sleep(10);

                IsPortOpened = isOpened ?? false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                // Runs even on error, so the traceroute filter is always restored and capture
                // state cleared before probing.
                Communicator.SetFilter(TracerouteFilter);
                CaptureOpen = false;
                ConnectionEstablished = isOpened ?? false;
            }

            return ConnectionEstablished;
        }

        private bool OpenTcpConnection(IPAddress serviceAddress, int timeOut)
        {
            try
            {
                // Binds to the configured source address with port 0, so the operating system
                // picks the local port; the connect waits at most TcpConnectTimeout (1000 ms).
                tcpClient = new TcpClient(new IPEndPoint(SourceIpAddress, 0));

                return tcpClient.ConnectWithTimeout(serviceAddress, DestinationPort, new TimeSpan(0, 0, 0, 0, timeOut));
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Guesses hops to the sender by assuming the common initial TTLs 64, 128 or 255, e.g. 52
        /// gives 13, 120 gives 9 and 250 gives 6.
        /// </summary>
        protected int? CalculateEstimatedTtl(int returnedTtl)
        {
            if (returnedTtl <= 64) return 64 - returnedTtl + 1;

            if (returnedTtl <= 128) return 128 - returnedTtl + 1;

            return 255 - returnedTtl + 1;
        }

        protected void CaptureTcpPacket(Packet packet, IpVersion ipVersion)
        {
            if (!packet.IsValid) return;

            packet.GetControlBitsAndIpAddress(
                ipVersion,
                out var controlBits,
                out var ipAddress);

            // communication has started over from a new socket so we should close this one
            if (controlBits == (TcpControlBits.Acknowledgment | TcpControlBits.Reset))
            {
                ConnectionEstablished = false;
                return;
            }

            // Only packets from the target whose flags are exactly ACK, SYN or SYN+ACK count as
            // endpoint replies.
            if (!Equals(ipAddress, TargetIpAddress) || !IsEndpointResponse(controlBits)) return;

            var tcpHop = GetLastSentHop();
            if (tcpHop == null) return;

            // A hop that already has a receive time is only marked completed and endpoint; its
            // reply is not added to EndpointResponses.
            if (tcpHop.TimeReceived != null)
            {
                tcpHop.Status = TraceStatus.Completed;
                tcpHop.IsEndpoint = true;
                return;
            }

            lock (endpointResponsesLock)
            {
                EndpointResponses.Add(packet);
            }

            SetEndpointCompleted(tcpHop, TargetIpAddress);
        }

        protected bool IsEndpointResponse(TcpControlBits controlBits)
        {
            return controlBits == TcpControlBits.Acknowledgment ||
                   controlBits == TcpControlBits.Synchronize ||
                   controlBits == (TcpControlBits.Acknowledgment | TcpControlBits.Synchronize);
        }

        internal override bool Close()
        {
            try
            {
                // The base client is closed first, then the stream and socket, and finally the
                // ICMP client is disposed; any exception is logged and reported as false.
                base.Close();

                if (tcpClient != null && tcpClient.Connected)
                    tcpClient.GetStream().Close();
                tcpClient?.Close();

                tcpClient = null;

                ConnectionEstablished = false;
                IcmpTraceClient.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return false;
        }

        internal override void SetEndpointCompleted(TraceRouteHop traceRouteHop, IPAddress sourceIpAddress)
        {
            base.SetEndpointCompleted(traceRouteHop, sourceIpAddress);

            // An open port clears the endpoint hop's timeout count, so it reports no loss.
            if (IsPortOpened)
                traceRouteHop.TotalTimeouts = 0;
        }

        #region public

        public override async Task<bool> ConnectAsync(IPAddress serviceAddress, ushort port, int timeOut,
            string unresolvedServiceAddress = null)
        {
            // Runs on the thread pool because EstablishConnection blocks while it polls with
            // Thread.Sleep.
            return await Task.Run(async () =>
            {
                this.unresolvedServiceAddress = unresolvedServiceAddress;
                await base.ConnectAsync(serviceAddress, port, timeOut);
                await IcmpTraceClient.ConnectAsync(serviceAddress, port, timeOut);
                ServiceAddress = serviceAddress;
                DestinationPort = port;
                SourcePort = GetRandomPort();

                // Sequence and acknowledgement numbers restart at zero, and ConnectionEstablished
                // reads false for the whole connect attempt.
                AcknowledgementNumber = 0;
                SequenceNumber = 0;
                ConnectionEstablished = false;
                ConnectionEstablished = EstablishConnection(serviceAddress);

                return ConnectionEstablished;
            });
        }

        #endregion

        public override async Task<ITraceRouteHop> GetHopAsync(int ttl)
        {
            var tcpHop = await base.GetHopAsync(ttl);

            // Completed hops get IsPortClosed cleared; other hops, or null, are returned
            // unchanged.
            if (tcpHop is { Status: TraceStatus.Completed })
            {
                tcpHop.IsPortClosed = false;
                return tcpHop;
            }

            return tcpHop;
        }
    }
}
