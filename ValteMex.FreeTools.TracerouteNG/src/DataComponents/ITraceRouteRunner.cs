/*
 * Declares the contract for a traceroute runner: setting the target and scan type, running and
 * stopping a trace asynchronously, and reporting endpoint loss, responses and TTL.
 */
using ValteMex.NetPath.Client.Utility.Enum;
using System.Threading.Tasks;

namespace ValteMex.FreeTools.TracerouteNG.DataComponents
{
    public interface ITraceRouteRunner
    {
        double EndPointPacketLoss { get; }
        bool EndpointResponded { get; }
        int EndPointResponses { get; }
        int EndPointTtl { get; }
        int MaxHops { get; }
        bool PathChanged { get; }
        string ProbeType { get; }
        int RunNumber { get; set; }
        /// <summary>
        /// Takes the scan type together with the destination port and address, and reports its
        /// outcome as a bool.
        /// </summary>
        bool SetScanType(ScanType scanType,
            ushort destinationPort, string destinationIpAddress);
        void DisplaySmoothedData();
        void Reset();
        bool SetTargetAddress(string unresolvedIpAddress);
        Task<bool> StopAsync();
        Task TraceAsync(CommandOptions commandOptions);
    }
}
