/*
 * Builds TCP traceroute jobs from job settings, from an endpoint and port, or as copies of an
 * existing job, optionally retargeted at a resolved IP. It also expands a job into one job per
 * configured additional endpoint. For jobs that could not run, it builds a copy holding a short
 * placeholder path. A copy keeps the source job's SenderSettings instance and gets a new
 * JobSettings built from the old one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probe.Contract.Probe;
using ValteMex.NetPath.Shared.ErrorCodes;
using ValteMex.NetPath.Shared.Extensions;
using ValteMex.Orion.NetPath.Logging;
using ValteMex.NetPath.Agent.Probe.Traceroute.Util;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    internal class TcpTracerouteJobFactory : ITracerouteJobFactory
    {
        private static readonly Log Logger = new Log();

        internal TcpTracerouteJobFactory()
        {
        }

        /// <summary>
        /// Other factory methods create jobs through this property, so replacing it changes how
        /// additional-endpoint jobs are built.
        /// </summary>
        public static ITracerouteJobFactory Default { get; internal set; } = new TcpTracerouteJobFactory();

        public ITracerouteJob CreateTracerouteJob(ITracerouteJob job)
        {
            return CreateTracerouteJob(job, null, null);
        }

        public List<ITracerouteJob> CreateJobsFromAllEndpoints(ITracerouteJob job)
        {
            var additionalEndpoints = new List<Endpoint>();
            // Reads the optional comma-style endpoint list from the job's properties by
            // case-insensitive key; a missing property or a null value leaves no extra endpoints.
            var additionalEndpointsProperty = job.JobSettings.Properties?.FirstOrDefault(p => p.Key.Equals("AdditionalEndpoints", StringComparison.OrdinalIgnoreCase)).Value?.ToString();
            if (!string.IsNullOrEmpty(additionalEndpointsProperty))
            {
                additionalEndpoints.AddRange(additionalEndpointsProperty.ToEndpoints().Distinct());
                // Duplicates are removed first, so this drops the single entry equal to the job's
                // own endpoint and the primary target is not traced twice.
                additionalEndpoints.Remove(new Endpoint() { HostName = job.JobSettings.Endpoint, Port = job.JobSettings.EndpointPort, Protocol = job.JobSettings.ProtocolType });
            }

            // The original job stays first, and each extra endpoint reuses its poll interval; with
            // the initial Default, an extra endpoint using a protocol other than TCP throws
            // NotSupportedException.
            return additionalEndpoints.Select(e => Default.CreateTracerouteJob(new JobSettings(e.HostName, e.Port, e.Protocol, job.JobSettings.PollInterval, null))).Prepend(job).ToList();
        }

        public ITracerouteJob CreateTracerouteJob(ITracerouteJob job, IPAddress targetIp, DateTime? probeStartTime)
        {
            if (job.GetTracerouteType() != TracerouteType.TcpTraceroute)
            {
                Logger.Error($"Cannot copy the job because it is a {TracerouteType.TcpTraceroute} job; Error code: {Codes.Probe.CannotCopyTcpTraceRouteJob}");
            }

            // When a target IP is given and a matching local interface is found, the sender
            // address, MAC and device are set on the shared SenderSettings, which the source job
            // also sees.
            if(targetIp != null && LocalIpMacResolver.Default.TryGetLocalIpMacAddress(targetIp, out var networkDevice, out var sourceIpAddress, out var localInterfaceMac))
            {
                job.SenderSettings.SetSender(localInterfaceMac, sourceIpAddress, networkDevice);
            }

            // A null targetIp or probeStartTime keeps the source job's target, start time and
            // endpoint metrics; a given targetIp gets fresh metrics for that IP and the job's
            // port.
            var newJob = new TracerouteJob(targetIp ?? job.TargetIp,
                job.SenderSettings,  
                job.JobTimeout,
                probeStartTime ?? job.ProbeStartTime,
                new JobSettings(job.JobSettings))
            {
                EndpointMetrics = targetIp == null ? job.EndpointMetrics : new EndpointMetrics(targetIp, job.JobSettings.EndpointPort)
            };

            // An explicit target IP means no name lookup is needed, so DNS is marked as succeeded.
            if(targetIp != null)
            {
                newJob.DnsResolutionStatus = DnsResolutionStatus.Succeeded;
            }

            return newJob;
        }

        public ITracerouteJob CreateTracerouteJob(JobSettings jobSettings)
        {
            if (jobSettings.ProtocolType != ProtocolType.Tcp)
            {
                throw new NotSupportedException($"{jobSettings.ProtocolType} is not Support in traceroute!");
            }

            var probeStartTime = DateTime.UtcNow;
            var senderSettings = new SenderSettings
            {
                Properties = jobSettings.Properties ?? new List<KeyValuePair<string, object>>()
            };

            Logger.DebugFormat("Creating traceroute job for Endpoint: {0},Protocol:{1},Port{2}",jobSettings.Endpoint,jobSettings.ProtocolType,jobSettings.EndpointPort);

            // The job timeout is the poll interval in whole seconds, for example 5 minutes gives
            // 300; Convert.ToInt32 rounds fractional seconds to the nearest even value.
            return new TracerouteJob(senderSettings, Convert.ToInt32(jobSettings.PollInterval.TotalSeconds), probeStartTime,
                new JobSettings(jobSettings));
        }

        public ITracerouteJob CreateTracerouteJob(string endpoint, ushort port, ISenderSettings senderSettings, int jobTimeout, DateTime probeStartTime)
        {
            // The poll interval is set to the same number of seconds as the timeout.
            return new TracerouteJob(senderSettings, jobTimeout, probeStartTime, new JobSettings(endpoint, port, ProtocolType.Tcp, TimeSpan.FromSeconds(jobTimeout)));
        }

        public ITracerouteJob CreateFailedJob(ITracerouteJob job, bool dnsFailed)
        {
            var failedJob = CreateTracerouteJob(job);
            var senderIp = job.SenderSettings?.LocalIpAddress;
            // With no sender IP, falls back to the first IPv4 address of the local host, or null
            // when there is none or the lookup throws.
            if (senderIp.IsNull())
            {
                IPAddress[] allHostAddresses;
                try
                {
                    allHostAddresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                }
                catch (SocketException ex)
                {
                    allHostAddresses = Array.Empty<IPAddress>();
                    Logger.Info("Failed to get local ip address from local host name. " + ex.Message);
                }
                senderIp = allHostAddresses.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            }
            // The starting-point hop at TTL 0 ends the path on a DNS failure; otherwise a
            // timed-out TTL 1 hop ends it.
            var router = new List<HopInfo>
            {
                new HopInfo{Ttl = 0, Fqdn = Dns.GetHostName().NullIfEmpty(), Hopstatus = HopStatus.StartingPoint, Ipaddr = senderIp, EndOfPath = dnsFailed, Responsetime = 0, Msg = dnsFailed ? "DNS resolution failed" : "Test failed", DestinationReached = false},
            };
            if (!dnsFailed)
            {
                router.Add(new HopInfo { Ttl = 1, Fqdn = string.Empty, Hopstatus = HopStatus.Timeout, Ipaddr = null, EndOfPath = true, Responsetime = null, Msg = "Test failed", DestinationReached = false });
            }
            // A DNS failure leaves the job Aborted, while a job that ran but failed is marked
            // Succeeded carrying this failed path; the start time becomes now.
            failedJob.Paths.Add(new TraceRoutePath(router.ToArray(), false));
            ((TracerouteJob)failedJob).DnsResolutionStatus = dnsFailed ? DnsResolutionStatus.Failed : DnsResolutionStatus.Succeeded;
            ((TracerouteJob)failedJob).JobStatus = dnsFailed ? JobStatus.Aborted : JobStatus.Succeeded;
            ((TracerouteJob)failedJob).ProbeStartTime = DateTime.UtcNow;
            ((TracerouteJob)failedJob).EndpointMetrics = job.EndpointMetrics;

            return failedJob;
        }
    }
}
