using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using PcapDotNet.Packets;
using ValteMex.NetPath.Client.Utility.Enum;
using ValteMex.FreeTools.TracerouteNG.Common.Enums;
using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteHopClients;

namespace ValteMex.FreeTools.TracerouteNG.Common.TraceRouteClients
{
    /// <summary>
    /// Unknown is the default zero value.
    /// </summary>
    public enum PcapType { Unknown, NPcap, WinPcap }
    /// <summary>
    /// A trace client probes one destination hop by hop and tracks changes in the path it takes.
    /// EndPointTtl and EstimatedEndPointTtl stay null until a value is known.
    /// </summary>
    public interface ITraceRouteClient
    {
        // Whether the endpoint host responded.
        bool EndpointResponded { get; set; }

        // Whether the destination IP address has changed.
        bool IsDestinationIpChanged { get; set; }

        // New destination IP if the destination IP address changed.
        string NewDestinationIp { get; set; }

        // The ttl value for the endpoint host
        int? EndPointTtl { get; set; }

        // If the reset method is called.
        bool WasReset { get; set; }

        // Ttl Number to the endpoint.
        int? EstimatedEndPointTtl { get; set; }

        // The path id of the current route to the destination.
        string CurrentPathId { get; set; }

        /// <summary>
        /// Read-only here, so only the implementation decides when the path counts as changed.
        /// </summary>
        bool PathChanged { get; }
        int RunNumber { get; set; }
        int TotalPaths { get; set; }
        int CurrentPath { get; set; }
        string ProbeType { get; }
        ScanType ScanType { get; set; }
        Status EndpointStatus { get; set; }

        /// <summary>
        /// Opens the client for a service address, port and timeout; unresolvedServiceAddress may
        /// be left null.
        /// </summary>
        Task<bool> ConnectAsync(IPAddress serviceAddress, ushort port, int timeOut, string unresolvedServiceAddress = null);
        /// <summary>
        /// Probes the hop at the given ttl and returns its state.
        /// </summary>
        Task<ITraceRouteHop> GetHopAsync(int ttl);
        Task<bool> CloseAsync();
        /// <summary>
        /// Release, Reset and CloseAsync are separate calls; Reset is the one that WasReset
        /// records.
        /// </summary>
        void Release();
        void Reset();

        /// <summary>
        /// Hops holds every hop probed, while PathHops holds the hops of the current path.
        /// </summary>
        IList<ITraceRouteHop> Hops { get; }
        IList<ITraceRouteHop> PathHops { get; }
        IList<Packet> EndpointResponses { get; }
        /// <summary>
        /// Loss measured over the replies the endpoint sends back.
        /// </summary>
        double EndpointPacketLoss { get; }

        /// <summary>
        /// Update the id of the current network path.
        /// </summary>
        /// <param name="lastHopTtl">ttl of the last hop reached, if known</param>
        /// <returns>Result of the update.</returns>
        bool UpdateCurrentPathId(int? lastHopTtl = null);
    }
}
