/*
 * Exposes a traced route as an agent-tagged sequence of nodes whose addresses are read by index.
 */
using System;
using System.Net;

namespace ValteMex.NetPath.Probe.Contract.Models
{
    public interface IRoute
    {
        Guid AgentId { get; }
        int Length { get; }
        IPAddress GetNodeIpAddress(int nodeIndex);
    }
}
