/*
 * Holds the result of probing one TTL step: address, name, status, timing, and sent and lost
 * counts from which a loss percentage is derived. Only the data contract members are serialized,
 * so the ICMP extension is carried in memory only. Loss stays -1 until a sent count is set. The
 * static None instance stands for a hop with no reply.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    [DataContract]
    [Serializable]
    public class HopInfo
    {
        #region Properties

        [DataMember(Name = "DestinationReached", EmitDefaultValue = false)]
        public bool DestinationReached { get; set; }

        [DataMember(Name = "EndOfPath", EmitDefaultValue = false)]
        public bool EndOfPath { get; set; }

        [DataMember(Name = "Status", EmitDefaultValue = false)]
        public HopStatus Hopstatus { get; set; }

        /// <summary>
        /// Not a DataMember, so the data contract serializer skips it; it starts as the shared
        /// IcmpExtension.None.
        /// </summary>
        public IcmpExtension IcmpExtension { get; set; }

        [DataMember(Name = "IpAddress")]
        public IPAddress Ipaddr { get; set; }

        [DataMember(Name = "Fqdn")]
        public string Fqdn { get; set; }

        [DataMember(Name = "Msg", EmitDefaultValue = false)]
        public string Msg { get; set; }

        /// <summary>
        /// Nullable, so a hop without a measured reply time can stay unset and is then left out of
        /// serialized output.
        /// </summary>
        [DataMember(Name = "ResponseTimeUsec", EmitDefaultValue = false)]
        public long? Responsetime { get; set; }

        private int sentPackets;

        private int lostPackets;

        #region Public Properties

        /// <summary>
        /// With EmitDefaultValue false, a zero count is never written, so deserializing does not
        /// call this setter with 0.
        /// </summary>
        [DataMember(Name = "SentPackets", EmitDefaultValue = false)]
        public int SentPackets
        {
            get
            {
                return this.sentPackets;
            }
            set
            {
                if (value <= 0) throw new ArgumentOutOfRangeException(nameof(this.SentPackets));

                this.sentPackets = value;
                // This is a percentage: 3 lost of 10 sent gives 30. It uses the stored lost count,
                // so a later sent value rescales the result.
                this.PacketLoss = 100f * this.lostPackets / this.sentPackets;
            }
        }

        [DataMember(Name = "LostPackets", EmitDefaultValue = false, Order = 1)]
        public int LostPackets
        {
            get
            {
                return this.lostPackets;
            }
            set
            {
                // Sent must be set before lost; Order puts this member after SentPackets in the
                // data contract, so a deserializer applies them in that order.
                if (this.SentPackets <= 0)
                {
                    throw new InvalidOperationException("SentPackets has to be set before setting LostPackets");
                }

                if (value < 0) throw new ArgumentOutOfRangeException(nameof(this.LostPackets));

                this.lostPackets = value;
                this.PacketLoss = 100f * this.lostPackets / this.SentPackets;
            }
        }

        [DataMember(Name = "PacketLoss", EmitDefaultValue = false)]
        public float PacketLoss { get; private set; } = -1;

        [DataMember(Name = "Ttl", EmitDefaultValue = false)]
        public int Ttl { get; set; }

        #endregion

        #endregion

        #region Public Methods and Operators

        public string PacketLossInfo()
        {
            return this.ToString();
        }

        public override string ToString()
        {
            return this.ToString(false);
        }

        internal string ToString(bool includeIcmpExtension)
        {
            // A null address prints as the text null instead of throwing.
            var ipAddress = this.Ipaddr?.ToString() ?? "null";

            return 
                $"[{ipAddress} (SP:{this.SentPackets}, PL:{this.PacketLoss}, TTL:{this.Ttl}, Status:{this.Hopstatus}, " +
                $"DR:{this.DestinationReached}, EP:{this.EndOfPath}) {(includeIcmpExtension ? this.IcmpExtension.ToString() : string.Empty)}]";
        }

        #endregion
        #region Public Methods and Operators

        public HopInfo()
        {
            DestinationReached = false;
            EndOfPath = false;
            Hopstatus = HopStatus.Reachable;
            IcmpExtension = IcmpExtension.None;
        }

        /// <summary>
        /// One shared instance, also used inside Node.TimeoutNode; its TTL of -1 gives index -1
        /// wherever it acts as a node.
        /// </summary>
        public static HopInfo None { get; } =
            new HopInfo
            {
                Hopstatus = HopStatus.None,
                Ttl = -1
            };



        #endregion
    }
}
