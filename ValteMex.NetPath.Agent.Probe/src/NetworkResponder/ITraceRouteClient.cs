/*
 * Client contract: Connect yields a starting sequence number or null, GetHop returns the hop at a
 * TTL, and Close ends the connection.
 */
using System.Net;

namespace ValteMex.NetPath.Agent.Probe.NetworkResponder
{
    internal interface ITraceRouteClient
    {
        uint? Connect(IPAddress serviceAddress, int port);

        NetworkResponderHop GetHop(int ttl);

        bool Close();
    }
}
