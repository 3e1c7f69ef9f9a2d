/*
 * Common base for the nodes and edges of a traced path. Subclasses supply id, type, status and
 * index. From these the base derives a cache key, an ordering and a hit count.
 */
using System;
using System.Runtime.Serialization;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    [DataContract]
    public abstract class NetworkElementBase : INetworkElement, IComparable
    {
        #region Constructors and Destructors

        protected NetworkElementBase() {}

        #endregion

        #region Public Properties

        [DataMember(Name = "HitCounter", EmitDefaultValue = false)]
        public int HitCounter { get; private set; }

        #endregion

        #region Public Methods and Operators

        public abstract string GetElementId();

        public void IncrementsHitCount()
        {
            this.HitCounter++;
        }

        public virtual string GetCacheKey()
        {
            var elementId = this.GetElementId();
            return this.GetIndexId() + ":" + (string.IsNullOrEmpty(elementId) ? "None" : elementId);
        }

        public int CompareTo(object other)
        {
            var networkElementType = this.GetNetworkElementType();
            // Only the Node and Edge types are checked; a mismatched argument throws, and any
            // other type goes straight to the id comparison.
            switch (networkElementType)
            {
                case NetworkElementType.Node:
                    if (!(other is Node))
                        throw new ArgumentException("Argument is not " + networkElementType);
                    break;
                case NetworkElementType.Edge:
                    if (!(other is Edge))
                        throw new ArgumentException("Argument is not " + networkElementType);
                    break;
            }
            // Compares ids ordinally. If other isn't a NetworkElementBase its id is null, and any
            // non-null id sorts after null.
            return string.Compare(this.GetElementId(), (other as NetworkElementBase)?.GetElementId(), StringComparison.Ordinal);
        }

        public abstract NetworkElementType GetNetworkElementType();

        public abstract HopStatus GetStatus();

        public abstract int GetIndexId();

        #endregion
    }
}
