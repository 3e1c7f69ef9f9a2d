/*
 * Pairs one session state with its outgoing transitions, which NetPathSession tries in list order.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace ValteMex.NetPath.Agent.Probe.NetworkResponder
{
    [DebuggerDisplay("SessionState={SessionState}")]
    internal class NetPathSessionState
    {
        public eState SessionState;
        public IList<NetPathSessionStateTransition> Transitions;

        internal NetPathSessionState(eState sessionState, IList<NetPathSessionStateTransition> transitions)
        {
            SessionState = sessionState;
            Transitions = transitions;
        }

        /// <summary>
        /// Invalid is the zero value, and therefore the default for an unset field.
        /// </summary>
        internal enum eState
        {
            Invalid = 0,
            Listen,
            SyncReceived,
            Established,
            Closed
        }
    }
}
