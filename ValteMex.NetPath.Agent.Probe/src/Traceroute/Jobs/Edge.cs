/*
 * Models the link between two traced hops as a serializable element whose ends are Nodes. A
 * missing end is replaced by the shared timeout node. Identity, status and index are taken from
 * the nodes, not stored on the edge.
 */
using System.Runtime.Serialization;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    [DataContract]
    public class Edge : NetworkElementBase
    {
        #region Constants

        public const NetworkElementType NetworkElementType = Jobs.NetworkElementType.Edge;

        #endregion

        #region Public Properties

        [DataMember(Name = "EnteringNode", EmitDefaultValue = false)]
        public Node EnteringNode { get; }

        [DataMember(Name = "ExitingNode", EmitDefaultValue = false)]
        public Node ExitingNode { get; }

        #endregion

        #region Constructors and Destructors

        public Edge(Node enteringNode, Node exitingNode)
        {
            // Null ends are replaced so the overrides below always have a node to call. A null
            // exiting end gives the id suffix "Unknown" and index -1 from the timeout node.
            this.EnteringNode = enteringNode ?? Node.TimeoutNode;
            this.ExitingNode = exitingNode ?? Node.TimeoutNode;
        }

        #endregion

        #region Public Methods and Operators

        public override string GetElementId()
        {
            return this.EnteringNode.GetElementId() + "_" + this.ExitingNode.GetElementId();
        }

        public override NetworkElementType GetNetworkElementType()
        {
            return Jobs.NetworkElementType.Edge;
        }

        public override HopStatus GetStatus()
        {
            // An edge reports the status and TTL index of the hop it leads to.
            return this.ExitingNode.GetStatus();
        }

        public override int GetIndexId()
        {
            return this.ExitingNode.GetIndexId();
        }

        #endregion
    }
}
