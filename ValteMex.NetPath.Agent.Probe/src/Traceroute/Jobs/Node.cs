/*
 * Represents a single hop on the traced path by wrapping a HopInfo. Its id is the hop's address
 * text and its index is the hop's TTL. The shared timeout node stands in wherever an edge end is
 * missing.
 */
using System;
using System.Runtime.Serialization;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    [DataContract]
    public class Node : NetworkElementBase
    {
        #region Constants

        public const NetworkElementType NetworkElementType = Jobs.NetworkElementType.Node;

        #endregion

        #region Properties

        [DataMember(Name = "Id")]
        public string NodeId { get; internal set; }

        [DataMember(Name = "HopInfo")]
        public HopInfo HopInfo { get; set; }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Builds an address-only hop with status None and TTL -1, so its index is -1.
        /// </summary>
        internal Node(System.Net.IPAddress ipAddress)
        {
            this.HopInfo = new HopInfo
            {
                Ipaddr = ipAddress,
                Hopstatus = HopStatus.None,
                Ttl = -1
            };
        }

        public Node(HopInfo hopInfo)
        {
            if (hopInfo == null) throw new ArgumentNullException(nameof(hopInfo));

            this.HopInfo = hopInfo;
        }

        #endregion

        #region Methods

        public override NetworkElementType GetNetworkElementType()
        {
            return Jobs.NetworkElementType.Node;
        }

        public override HopStatus GetStatus()
        {
            return this.HopInfo.Hopstatus;
        }

        /// <summary>
        /// Shared by every edge built with a null end; its id resolves to "Unknown" and its index
        /// to -1.
        /// </summary>
        public static Node TimeoutNode { get; } = new Node(HopInfo.None);

        public override string GetElementId()
        {
            // Computed once and stored in NodeId. A hop with no address gets "Unknown", and that
            // id stays fixed even if the address is set later.
            return this.NodeId ?? (this.NodeId = (this.HopInfo.Ipaddr?.ToString() ?? "Unknown"));
        }

        public override string ToString()
        {
            return this.ToString(false);
        }

        internal string ToString(bool includeIcmpExtension)
        {
            return this.HopInfo.ToString(includeIcmpExtension);
        }

        public override int GetIndexId()
        {
            return this.HopInfo.Ttl;
        }

        #endregion
    }
}
