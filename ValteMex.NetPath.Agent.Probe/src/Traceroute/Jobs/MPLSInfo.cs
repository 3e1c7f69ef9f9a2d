/*
 * Holds one MPLS label stack entry read from an ICMP extension, plus a comparer that treats two
 * entries as equal when their values match.
 */
using System.Collections.Generic;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    internal class MPLSInfo
    {
        #region Static Fields

        public static IEqualityComparer<MPLSInfo> MplsInfoComparer { get; } = new MplsInfoEqualityComparer();

        #endregion

        #region Public Properties

        public int Label { get; set; }

        public int TTL { get; set; }

        #endregion

        #region Public Methods and Operators

        public override string ToString()
        {
            return $"[Label:{this.Label}, TTL: {this.TTL}]";
        }

        #endregion

        private sealed class MplsInfoEqualityComparer : IEqualityComparer<MPLSInfo>
        {
            public bool Equals(MPLSInfo x, MPLSInfo y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (ReferenceEquals(x, null)) return false;
                if (ReferenceEquals(y, null)) return false;
                // Entries of different runtime types are never equal, even when Label and TTL
                // match.
                if (x.GetType() != y.GetType()) return false;
                return x.Label == y.Label && x.TTL == y.TTL;
            }

            public int GetHashCode(MPLSInfo obj)
            {
                unchecked
                {
                    // Multiplication binds before XOR: Label 16 and TTL 1 give 6352 ^ 1 = 6353.
                    // unchecked lets large labels wrap instead of throwing.
                    return obj.Label * 397 ^ obj.TTL;
                }
            }
        }

    }
}
