/*
 * Simulates the far side of a TCP traceroute as a small state machine. SendPacket matches each
 * probe's TCP control bits against the current state's transitions; the matching transition builds
 * the reply and moves the session to its target state. A SYN opens a connection on the trace-route
 * client, which picks one recorded trace and a starting sequence number. Later ACK probes are
 * answered as if from the hop at the probe's TTL, and FIN+ACK is answered with RST+ACK and a
 * return to Listen. ReceivePacket hands back only the reply to the latest SendPacket, so each
 * reply must be read before the next send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Icmp;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Transport;
using ValteMex.NetPath.Shared.ErrorCodes;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Agent.Probe.NetworkResponder
{
    internal class NetPathSession
    {
        private static readonly Log Logger = new Log();
        /// <summary>
        /// Shared by all sessions, and used only to pick the first IP identification for each new
        /// source address.
        /// </summary>
        private static readonly Random RandomGen = new Random((int)DateTime.Now.Ticks);
        /// <summary>
        /// Transition table: Listen goes to SyncReceived on SYN (reply SYN+ACK), SyncReceived goes
        /// to Established on ACK (no reply), and Established loops on ACK (ICMP reply) or goes back
        /// to Listen on FIN+ACK (reply RST+ACK). Transitions within a state are tried in list
        /// order, so GetHop must stay ahead of Close, because an ACK-only probe fits both.
        /// </summary>
        private readonly IList<NetPathSessionState> states = new List<NetPathSessionState>
        {
            new NetPathSessionState(
                NetPathSessionState.eState.Listen,
                new List<NetPathSessionStateTransition>
                {
                    new NetPathSessionStateTransition("Open", TcpControlBits.Synchronize, IpV4Protocol.Tcp, TcpControlBits.Synchronize | TcpControlBits.Acknowledgment, IpV4Protocol.Tcp,
                                                      NetPathSessionState.eState.SyncReceived)
                }),
            new NetPathSessionState(
                NetPathSessionState.eState.SyncReceived,
                new List<NetPathSessionStateTransition>
                {
                    new NetPathSessionStateTransition("SyncAck", TcpControlBits.Acknowledgment, IpV4Protocol.Tcp, null, null, NetPathSessionState.eState.Established)
                }),
            new NetPathSessionState(
                NetPathSessionState.eState.Established,
                new List<NetPathSessionStateTransition>
                {
                    new NetPathSessionStateTransition("GetHop", TcpControlBits.Acknowledgment, IpV4Protocol.Tcp, TcpControlBits.Acknowledgment, IpV4Protocol.InternetControlMessageProtocol,
                                                      NetPathSessionState.eState.Established),
                    new NetPathSessionStateTransition("Close", TcpControlBits.Fin | TcpControlBits.Acknowledgment, IpV4Protocol.Tcp, TcpControlBits.Reset | TcpControlBits.Acknowledgment,
                                                      IpV4Protocol.Tcp, NetPathSessionState.eState.Listen)
                })
        };

        /// <summary>
        /// Supplies the endpoint address and port that Open passes to Connect.
        /// </summary>
        private INetworkResponderDataSource dataSource;

        /// <summary>
        /// Holds the trace chosen by Connect so that later GetHop calls answer from it.
        /// </summary>
        private NetworkResponderTraceRouteClient traceRouteClient;

        private NetPathSessionState currentSessionState;

        private NetPathSessionStateTransition currentStateTransition;

        /// <summary>
        /// Taken from the SYN probe while in Listen, and reversed to address every reply until the
        /// session next passes through Listen.
        /// </summary>
        private NetPathSessionId currentSessionId;

        /// <summary>
        /// The latest probe, linked to its reply as PreviousPacket.
        /// </summary>
        private Packet currentSentPacket;

        /// <summary>
        /// Reply built by the latest SendPacket; it becomes null after a transition that has no
        /// response.
        /// </summary>
        private Packet currentResponsePacket;

        private Dictionary<NetPathSessionId, NetPathSession> sessions = new Dictionary<NetPathSessionId, NetPathSession>();

        /// <summary>
        /// Last IP identification given out for each reply source address, so replies that appear
        /// to come from the same hop count upward from their own random start.
        /// </summary>
        private Dictionary<string, ushort> identificationByIp = new Dictionary<string, ushort>();

        /// <summary>
        /// Starting sequence number from Connect. It stays null until Open succeeds, and while it
        /// is set it is stamped on every later reply.
        /// </summary>
        private uint? currentSequenceNumber;

        /// <summary>
        /// Starts in Listen, and the client shares the same data source. The lookup is by state
        /// value rather than by index, so table order does not matter here.
        /// </summary>
        public NetPathSession(INetworkResponderDataSource dataSource)
        {
            this.dataSource = dataSource;
            this.currentSessionState = states.Where(state => state.SessionState == NetPathSessionState.eState.Listen).FirstOrDefault();
            this.currentStateTransition = this.currentSessionState?.Transitions.FirstOrDefault();
            this.traceRouteClient = new NetworkResponderTraceRouteClient(dataSource);
        }

        /// <summary>
        /// Feeds one probe through the state machine and returns the conversation's session id;
        /// fetch the reply with ReceivePacket.
        /// </summary>
        internal NetPathSessionId SendPacket(Packet packet)
        {
            // Stored first because building the reply links it to this probe.
            this.currentSentPacket = packet;
            
            // A new session id is taken from the probe only in Listen; in later states replies
            // keep the id of the opening SYN.
            if (this.currentSessionState.SessionState == NetPathSessionState.eState.Listen)
            {
                this.currentSessionId = new NetPathSessionId(packet, isProbeRequest: true);
            }

            // HasFlag is true when every bit set in the probe is also set in the transition's
            // SendEventControlBits. For example, in Established a FIN+ACK probe fails GetHop (ACK
            // only) and matches Close, while a plain ACK matches GetHop first.
            NetPathSessionStateTransition matchingTransition = this.currentSessionState.Transitions.Where(transition => transition.SendEventControlBits.HasFlag(((NetPathPacket)packet).ControlBits.Value)).FirstOrDefault();
            // For an unmatched probe the state, session id and previous reply all stay as they
            // were, so ReceivePacket returns the earlier reply.
            if (matchingTransition == null)
            {
                return this.currentSessionId;
            }

            this.currentStateTransition = matchingTransition;
            // Null for transitions without a response, such as SyncAck.
            this.currentResponsePacket = (Packet)GetPacketForTransitionToState(matchingTransition, packet);
            this.currentSessionState = GetNextStateForTransition(matchingTransition);
            
            return this.currentSessionId;
        }

        /// <summary>
        /// Resolves the target state object for a transition. When the table has no entry for that
        /// state (for example Closed), or the lookup throws, the session stays in its current
        /// state.
        /// </summary>
        private NetPathSessionState GetNextStateForTransition(NetPathSessionStateTransition transition)
        {
            try
            {
                NetPathSessionState nextSessionState = this.states.Where(state => state.SessionState == transition.ToState).FirstOrDefault();
                if (nextSessionState == null)
                {
                    Logger.Debug($"{nameof(NetPathSession)}.GoToNextState: state not found for {transition.ToState}.");
                    nextSessionState = this.currentSessionState;
                }

                return nextSessionState;
            }
            catch (Exception ex)
            {
                Logger.Error($"GoToNextState: {ex}; Error code: {Codes.Probe.GoToNextStateFailed}");
            }

            return this.currentSessionState;
        }

        /// <summary>
        /// Builds the reply for a transition and performs that transition's side effect on the
        /// trace-route client. It returns null when the transition defines no response bits.
        /// </summary>
        private NetPathPacket GetPacketForTransitionToState(NetPathSessionStateTransition stateTransition, Packet packet)
        {
            if (stateTransition.ResponseEventControlBits == null)
            {
                return null;
            }

            // The reply uses the reversed session id, so it travels from the probed destination
            // back to the probing source.
            NetPathPacket responsePacket = new NetPathPacket(this.currentSessionId.ForResponse(), stateTransition.ResponseEventControlBits, packet);
            responsePacket.Protocol = stateTransition.ResponseEventProtocol;
            responsePacket.PreviousPacket = (NetPathPacket)currentSentPacket;
            
            switch (stateTransition.Name)
            {
                case "Open":
                    // Connect is given the data source's own endpoint, so the endpoint check
                    // passes; here it returns null when picking a trace fails, for example with an
                    // empty Traces list.
                    this.currentSequenceNumber = this.traceRouteClient.Connect(this.dataSource.EndPointAddress, this.dataSource.EndPointPort);
                    // Acknowledges one past the sequence number the reply holds at this point,
                    // before the Connect value is stamped below. For example, 1000 gives 1001; if
                    // there is no sequence number, the acknowledgment stays null.
                    responsePacket.AcknowledgmentNumber = responsePacket.SequenceNumber == null ? null : responsePacket.SequenceNumber.Value + 1;
                    break;
                case "GetHop":
                    // Looks up the hop by the reply's TTL, or by 1 when it has none; if no hop has
                    // that TTL, the reply gets no ICMP layer here.
                    NetworkResponderHop hop = this.traceRouteClient.GetHop(responsePacket.Ttl ?? 1);
                    // Only device hops rewrite the source IP and add a TTL-exceeded ICMP layer, so
                    // the reply looks as if it came from that router.
                    if (hop is NetworkResponderDeviceHop)
                    {
                        NetworkResponderDeviceHop deviceHop = (NetworkResponderDeviceHop)hop;
                        responsePacket.SourceIp = deviceHop.Ip.ToString();
                        responsePacket.IcmpLayer =
                            new IcmpTimeExceededLayer
                            {
                                Code = IcmpCodeTimeExceeded.TimeToLive
                            };
                    }
                    break;
                case "Close":
                    this.traceRouteClient.Close();
                    break;
            }

            // Applies to every reply after a successful Open, not only to the SYN+ACK.
            if (this.currentSequenceNumber.HasValue)
            {
                responsePacket.SequenceNumber = this.currentSequenceNumber.Value;
            }
            
            // Taken after the source IP is final, so a GetHop reply counts against the hop's
            // address rather than the endpoint's.
            responsePacket.Identification = GetNextIdentificationNumber(responsePacket.SourceIp);
            
            return responsePacket;
        }

        /// <summary>
        /// The first call for an address picks a random start in 500..65534, and later calls
        /// increment it, for example 700, 701, 702. In an unchecked context the ushort counter
        /// wraps from 65535 to 0. A null address makes the dictionary throw; the exception is
        /// caught and 0 is returned.
        /// </summary>
        private ushort GetNextIdentificationNumber(string senderIpAddress)
        {
            ushort identification = 0;
            
            try
            {
                if (!this.identificationByIp.ContainsKey(senderIpAddress))
                {
                    identification = (ushort)RandomGen.Next(500, 65535);
                    this.identificationByIp[senderIpAddress] = identification;
                }
                else
                {
                    identification = ++this.identificationByIp[senderIpAddress];
                }
            } catch (Exception)
            {
            }

            return identification;
        }

        private bool IsSessionPacket(Packet packet)
        {
            if (this.currentSessionState.SessionState == NetPathSessionState.eState.Listen)
            {
                return true;
            }

            return this.currentSessionId.Equals(packet.ToNetPathSessionId());
        }

        /// <summary>
        /// Returns the reply prepared by the latest SendPacket without clearing it.
        /// </summary>
        internal void ReceivePacket(out Packet packet)
        {
            packet = this.currentResponsePacket;
        }

        internal NetPathSessionState.eState SessionState => this.currentSessionState.SessionState;
    }
}
