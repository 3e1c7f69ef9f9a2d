/*
 * Payload of both ResolveIpAddressStarted and ResolveIpAddressCompleted, pairing the address as
 * given with its resolved form and IP version.
 */
using System;
using ValteMex.NetPath.Client.Utility.Enum;

namespace ValteMex.FreeTools.TracerouteNG.Common.EventArguments
{
    public class ResolveIpAddressEventArgs : EventArgs
    {
        public string UnresolvedIpAddress { get; set; }
        public string ResolvedIpAddress { get; set; }
        public IpVersion IpVersion { get; set; }
        public bool Failed { get; set; }
    }
}
