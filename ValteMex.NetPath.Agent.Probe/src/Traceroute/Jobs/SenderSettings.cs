using System;
using System.Collections.Generic;
using System.Net;
using PcapDotNet.Core;
using ValteMex.NetPath.Probe.Contract.Models;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    /// <summary>
    /// The local interface a job probes from: its MAC, address and capture device, set once the
    /// target's outgoing interface is known.
    /// </summary>
    internal class SenderSettings : ISenderSettings
    {
        public string Mac { get; private set; }
        public IPAddress LocalIpAddress { get; private set; }
        public Guid AgentId => Settings.Instance.AgentGuid;
        public List<KeyValuePair<string, object>> Properties { get; set; }
        public PacketDevice SenderPacketDevice { get; private set; }

        public void SetSender(string localInterfaceMac, IPAddress localInterfaceIp, PacketDevice senderPacketDevice)
        {
            Mac = localInterfaceMac;
            LocalIpAddress = localInterfaceIp;
            SenderPacketDevice = senderPacketDevice;
        }

        public bool HasPacketDevice()
        {
            return SenderPacketDevice != null;
        }
    }
}
