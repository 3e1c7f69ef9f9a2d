/*
 * Value type for a probe target made of host name, port and protocol, with the text form
 * host:port/protocol. Equality and hashing compare host names case-insensitively, so instances can
 * serve as dictionary keys or be de-duplicated. Parse reads the same text form back into an
 * instance.
 */
using System;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace ValteMex.NetPath.Probe.Contract.Probe
{
    [DataContract(Name = "Endpoint")]
    public class Endpoint : IEquatable<Endpoint>
    {
        [DataMember(Name = "HostName", Order = 10)]
        public string HostName { get; set; }

        [DataMember(Name = "Port", Order = 20)]
        public int Port { get; set; }

        [DataMember(Name = "Protocol", Order = 30)]
        public ProtocolType Protocol { get; set; }

        public override string ToString()
        {
            return $"{HostName}:{Port}/{Protocol}";
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            return Equals(obj as Endpoint);
        }

        public bool Equals(Endpoint other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return string.Equals(HostName, other.HostName, StringComparison.OrdinalIgnoreCase)
                   && Port == other.Port
                   && Protocol == other.Protocol;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashing the host with the same OrdinalIgnoreCase comparer that Equals uses keeps
                // equal endpoints on equal hash codes, so HOST and host hash alike.
                var hashCode = HostName != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(HostName) : 0;
                hashCode = (hashCode * 397) ^ Port;
                hashCode = (hashCode * 397) ^ (int) Protocol;
                return hashCode;
            }
        }

        /// <summary>
        /// The pattern is unanchored. The host is a run of non-colon characters, followed by any
        /// one optional separator, one to five digits, a slash, and tcp or udp in any case, so
        /// host:443/TCP yields host, 443 and Tcp.
        /// </summary>
        private static readonly Regex EndpointRegex = new Regex(@"(?<host>[^:]+).?(?<port>\d{1,5})\/(?<protocol>(?i)(tcp|udp))", RegexOptions.Compiled);
        public static Endpoint Parse(string endpointString)
        {
            if (string.IsNullOrEmpty(endpointString))
                throw new ArgumentNullException(nameof(endpointString));

            var match = EndpointRegex.Match(endpointString);
            if (!match.Success)
                throw new ArgumentException(nameof(endpointString));

            ProtocolType protocol;
            // The port group allows at most five digits, so int.Parse succeeds here. The
            // case-insensitive TryParse maps the matched tcp or udp to Tcp or Udp, with Tcp as the
            // fallback.
            return new Endpoint
            {
                HostName = match.Groups["host"].Value,
                Port = int.Parse(match.Groups["port"].Value),
                Protocol = Enum.TryParse(match.Groups["protocol"].Value, true, out protocol) ? protocol : ProtocolType.Tcp
            };
        }
    }
}
