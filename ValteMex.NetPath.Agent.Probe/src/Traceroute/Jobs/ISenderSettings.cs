/*
 * Describes the local sending interface: MAC, IP, agent id, extra properties and capture device.
 * SetSender supplies the interface values together, and HasPacketDevice tells whether a device is
 * present.
 */
using System;
using System.Collections.Generic;
using System.Net;
using PcapDotNet.Core;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    public interface ISenderSettings
    {
        string Mac { get; }
        IPAddress LocalIpAddress { get; }
        Guid AgentId { get; }
        List<KeyValuePair<string, object>> Properties { get; set; }
        PacketDevice SenderPacketDevice { get; }
        void SetSender(string localInterfaceMac, IPAddress localInterfaceIp, PacketDevice senderPacketDevice);
        bool HasPacketDevice();
    }
}
