/*
 * Contract for one traceroute job against a target. It exposes the job's settings, sender,
 * timeout, status, hops, paths and endpoint metrics. Its operations adjust hop timeouts per TTL,
 * choose the timed-out TTLs to retest, merge hop updates into paths, and turn paths into a
 * consistent path, path results and flags. It can also refresh the target's name asynchronously
 * and reinitialize or start a run.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ValteMex.NetPath.Probe.Contract.Models;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    public interface ITracerouteJob
    {
        int JobTimeout { get; }
        JobStatus JobStatus { get; }
        bool UsedConnectionBased { get; set; }
        ISenderSettings SenderSettings { get; }
        JobSettings JobSettings { get; }
        IList<HopInfo> Hops { get; }
        IList<TraceRoutePath> Paths { get; }
        ITestResult TestResult { get; set; }
        IPAddress TargetIp { get; }
        string GatewayMac { get; }      
        ushort SourcePort { get; set; }
        DateTime ProbeStartTime { get; set; }
        DnsResolutionStatus DnsResolutionStatus { get; }
        IEndpointMetrics EndpointMetrics { get; }
        int GetAdjustedHopTimeout(int ttl);
        IList<int> GetTimeoutTtlsForRetest();
        void UpdatePaths(IList<HopInfo> hopsToUpdate);
        void UpdatedMaxTtl(bool portAvailable);
        string GetEndpointId();
        TracerouteType GetTracerouteType();
        bool Reinitialize();
        string PcapFileName { get; set; }
        IPacketRecorder PacketRecorder { get; set; }

        System.Threading.Tasks.Task UpdateFqdnAsync(System.Threading.CancellationToken ct);
        bool ConvertResultsToConsistentPath();
        List<IPathResult> ConvertPathsToPathResults();
        void UpdateEndpointMetrics();
        void StartRun();
        int GetEndpointTtl();
        void CalculatePathFlags();
    }
}
