/*
 * Describes one edge of the session state machine: the control bits of the probe that triggers it,
 * the control bits and protocol of the reply, and the target state.
 */
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Transport;
using System.Diagnostics;

namespace ValteMex.NetPath.Agent.Probe.NetworkResponder
{
    [DebuggerDisplay("ToState={ToState} SendEventControlBits={SendEventControlBits} SendEventProtocol={SendEventProtocol} ResponseEventControlBits={ResponseEventControlBits} ResponseEventProtocol={ResponseEventProtocol}")]
    internal class NetPathSessionStateTransition
    {
        /// <summary>
        /// NetPathSession switches on this name to pick the side effect: Open connects, GetHop
        /// looks up a hop, and Close closes.
        /// </summary>
        public string Name;
        /// <summary>
        /// A probe matches when all of its bits are included here.
        /// </summary>
        public TcpControlBits SendEventControlBits;
        public IpV4Protocol SendEventProtocol;
        /// <summary>
        /// Null means the transition sends no reply.
        /// </summary>
        public TcpControlBits? ResponseEventControlBits;
        public IpV4Protocol? ResponseEventProtocol;
        public NetPathSessionState.eState ToState;

        internal NetPathSessionStateTransition(string name, TcpControlBits sendEventControlBits, IpV4Protocol sendEventProtocol, 
            TcpControlBits? responseEventControlBits, IpV4Protocol? responseEventProtocol, NetPathSessionState.eState toState)
        {
            Name = name;
            SendEventControlBits = sendEventControlBits;
            SendEventProtocol = sendEventProtocol;
            ResponseEventControlBits = responseEventControlBits;
            ResponseEventProtocol = responseEventProtocol;
            ToState = toState;
        }
    }
}
