/*
 * Tracks the packets sent to a target endpoint and the packets lost there, and keeps a loss ratio
 * in step with both counts. Each setter recomputes the ratio under a lock. Sent must be set before
 * lost. A reset returns the object to the unmeasured state, where the ratio reads -1.
 */
using System;
using System.Net;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    internal class EndpointMetrics : IEndpointMetrics
    {
        #region Constructors and Destructors

        public EndpointMetrics(IPAddress targetIp, int targetPort)
        {
            this.TargetIp = targetIp;
            this.TargetPort = targetPort;
        }

        #endregion

        #region Fields

        /// <summary>
        /// Static, so one lock is shared by every instance, and writes to different endpoints also
        /// wait on each other.
        /// </summary>
        private static readonly object MetricLock = new object();

        private int endPointSentPackets;

        private int endPointLostPackets;

        /// <summary>
        /// -1 marks that no ratio has been computed since construction or the last reset.
        /// </summary>
        private float endpointPacketLoss = -1.0f;

        #endregion

        #region Public Properties

        public IPAddress TargetIp { get; }

        public int TargetPort { get; }

        public int EndpointSentPackets
        {
            get
            {
                return this.endPointSentPackets;
            }
            set
            {
                if (value <= 0) throw new ArgumentOutOfRangeException(nameof(this.EndpointSentPackets));

                lock (MetricLock)
                {
                    this.endPointSentPackets = value;
                    // This is a fraction, not a percentage: 3 lost of 10 sent gives 0.3. Because
                    // it uses the stored lost count, changing sent after lost still updates the
                    // ratio.
                    this.endpointPacketLoss = ((float)this.endPointLostPackets / this.endPointSentPackets);
                }
            }
        }

        public int EndPointLostPackets
        {
            get
            {
                return this.endPointLostPackets;
            }
            set
            {
                lock (MetricLock)
                {
                    // After construction or a reset, sent is 0, and the ratio would otherwise be
                    // computed against 0 sent packets.
                    if (this.EndpointSentPackets <= 0)
                    {
                        throw new InvalidOperationException(
                            "EndpointSentPackets has to be set before setting EndPointLostPackets");
                    }

                    if (value < 0) throw new ArgumentOutOfRangeException(nameof(this.EndPointLostPackets));

                    this.endPointLostPackets = value;
                    this.endpointPacketLoss = ((float)this.endPointLostPackets / this.EndpointSentPackets);
                }
            }
        }

        public float EndpointPacketLoss
        {
            get
            {
                lock (MetricLock)
                {
                    return this.endpointPacketLoss;
                }
            }
        }

        #endregion

        #region Public Methods and Operators

        public void ResetEndPointPacketLoss()
        {
            lock (MetricLock)
            {
                this.endPointSentPackets = 0;
                this.endPointLostPackets = 0;
                this.endpointPacketLoss = -1.0f;
            }
        }

        #endregion
    }
}
