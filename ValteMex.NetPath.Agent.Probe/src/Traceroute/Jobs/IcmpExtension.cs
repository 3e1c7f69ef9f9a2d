/*
 * Represents the extension data an ICMP reply may carry. The base type is a placeholder with type
 * None and empty text. The MPLS subtype holds the label entries that PacketHelper parses out of a
 * frame.
 */
using System;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    public class IcmpExtension
    {
        #region Public Properties

        public const string ExtensionHeader = "2000";

        public static IcmpExtension None { get; } = new IcmpExtension();

        public virtual IcmpExtensionType ExtensionType => IcmpExtensionType.None;

        #endregion

        #region Public Methods and Operators

        public override string ToString()
        {
            return string.Empty;
        }

        #endregion
    }

    internal class IcmpMPLSExtension : IcmpExtension
    {
        #region Public Properties

        public override IcmpExtensionType ExtensionType => IcmpExtensionType.MPLS;

        #endregion

        #region Public Methods and Operators

        public override string ToString()
        {
            // Joins entries with commas, e.g. "[Label:16, TTL: 1],[Label:17, TTL: 1]"; an empty
            // list gives an empty string.
            return String.Join(",", MplsInfos);
        }

        #endregion

        #region Public Properties

        public System.Collections.Generic.List<MPLSInfo> MplsInfos { get; } = new System.Collections.Generic.List<MPLSInfo>();

        #endregion
    }
}
