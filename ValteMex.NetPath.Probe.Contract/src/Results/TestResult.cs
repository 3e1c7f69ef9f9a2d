/*
 * Serializable summary of a whole test toward a target: agent, start time, target and port,
 * completion ratio, counts of unique edges and paths, packet totals and whether the test was
 * connection based. The copy constructor turns any ITestResult into this concrete type for
 * serialization. ToString renders a multi-line diagnostic text.
 */
using ValteMex.NetPath.Probe.Contract.Models;
using System;
using System.Runtime.Serialization;

namespace ValteMex.NetPath.Probe.Contract.Results
{
    [Serializable]
    [DataContract(Name = "TestResult", Namespace = "http://www.netpath.example/netpath")]
    public class TestResult : ITestResult
    {
        public TestResult(ITestResult original)
        {
            // A null source leaves every property at its default value.
            if (original == null)
                return;

            // AgentId is copied only when the source is itself a TestResult; any other ITestResult
            // leaves it as Guid.Empty.
            if (original is TestResult testResult)
                AgentId = testResult.AgentId;
            UtcStartTime = original.UtcStartTime;
            Target = original.Target;
            Port = original.Port;

            CompletionRatio = original.CompletionRatio;
            UniqueEdgeCount = original.UniqueEdgeCount;
            UniquePathCount = original.UniquePathCount;

            SentPackets = original.SentPackets;
            LostPackets = original.LostPackets;

            ConnectionBased = original.ConnectionBased;
        }

        public TestResult() { }

        [DataMember(Name = "AgentId", Order = 10, EmitDefaultValue = true)]
        public Guid AgentId { get; set; }

        [DataMember(Name = "UtcStartTime", Order = 30)]
        public DateTime UtcStartTime { get; set; }

        [DataMember(Name = "Target", Order = 40, EmitDefaultValue = true)]
        public string Target { get; set; }

        [DataMember(Name = "Port", Order = 50, EmitDefaultValue = true)]
        public int Port { get; set; }

        [DataMember(Name = "CompletionRatio", Order = 60)]
        public float CompletionRatio { get; set; }

        [DataMember(Name = "UniqueEdgeCount", Order = 70)]
        public int UniqueEdgeCount { get; set; }

        [DataMember(Name = "UniquePathCount", Order = 80)]
        public int UniquePathCount { get; set; }

        [DataMember(Name = "SentPackets", Order = 90)]
        public int SentPackets { get; set; }

        [DataMember(Name = "LostPackets", Order = 100)]
        public int LostPackets { get; set; }

        [DataMember(Name = "ConnectionBased", Order = 110)]
        public bool ConnectionBased { get; set; }

        /// <summary>
        /// The text labels Target as Endpoint and Port as EndpointPort, breaks lines with CRLF and
        /// indents each metric by four spaces.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Endpoint:{0}, EndpointPort:{1} AgentId: {2}, UtcStartTime:{3}, \r\n" +
                "    CompletionRatio={4}\r\n    UniqueEdgeCount={5}\r\n    UniquePathCount={6}\r\n    SentPackets={7}\r\n    LostPackets={8}\r\n    ConnectionBased={9}",
                Target, Port, AgentId, UtcStartTime, CompletionRatio, UniqueEdgeCount, UniquePathCount, SentPackets, LostPackets, ConnectionBased);
        }
    }
}
