/*
 * Serializable pair of sent and lost packet counts, with a compact text form such as (SP=10,LP=2).
 */
using System;
using System.Runtime.Serialization;

namespace ValteMex.NetPath.Probe.Contract.Models
{
    [Serializable]
    [DataContract(Name = "PacketCounter", Namespace = "http://www.netpath.example/netpath")]
    public class PacketCounter
    {
        [DataMember(Name = "SentPackets", Order = 10, EmitDefaultValue = true)]
        public int SentPackets { get; set; }

        [DataMember(Name = "LostPackets", Order = 20, EmitDefaultValue = true)]
        public int LostPackets { get; set; }

        public PacketCounter(int sentPackets, int lostPackets)
        {
            SentPackets = sentPackets;
            LostPackets = lostPackets;
        }

        /// <summary>
        /// A null source leaves both counts at zero instead of throwing, so an optional counter can
        /// be copied without a prior null check.
        /// </summary>
        internal PacketCounter(PacketCounter original)
        {
            if (original != null)
            {
                SentPackets = original.SentPackets;
                LostPackets = original.LostPackets;
            }
        }

        public override string ToString()
        {
            return string.Format("(SP={0},LP={1})", SentPackets, LostPackets);
        }
    }
}
