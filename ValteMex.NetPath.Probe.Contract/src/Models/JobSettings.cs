/*
 * Describes one probing job: target host, port, protocol, poll interval, free-form properties and
 * the TTL range to probe. Both main constructors read the TTL bounds from Settings.Instance when
 * the object is built. The copy constructor instead carries over the source's values, including a
 * MaxTtl changed after construction.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace ValteMex.NetPath.Probe.Contract.Models
{
    public class JobSettings
    {
        public string Endpoint { get; }
        public ushort EndpointPort { get; }
        public ProtocolType ProtocolType { get; }
        public int StartingTtl { get; }
        public int MaxTtl { get; set; }
        public TimeSpan PollInterval { get; }
        public List<KeyValuePair<string, object>> Properties { get; }

        public JobSettings(string endpoint, int port, ProtocolType protocol, TimeSpan pollInterval)
            : this(endpoint, port, protocol, pollInterval, null) { }

        public JobSettings(string endpoint, int port, ProtocolType protocol, TimeSpan pollInterval, List<KeyValuePair<string, object>> properties)
        {
            Endpoint = endpoint;
            // In the default unchecked context the cast keeps only the low 16 bits, so a port of
            // 70000 becomes 4464 and -1 becomes 65535.
            EndpointPort = (ushort)port;
            ProtocolType = protocol;
            PollInterval = pollInterval;
            // A null list is replaced by an empty one, so Properties is never null after this
            // constructor.
            Properties = properties ?? new List<KeyValuePair<string, object>>();
            StartingTtl = Settings.Instance.FirstTtl;
            MaxTtl = Settings.Instance.MaxTtl;
        }

        public JobSettings(JobSettings original)
        {
            if (original == null)
                throw new ArgumentNullException("original");

            Endpoint = original.Endpoint;
            EndpointPort = original.EndpointPort;
            ProtocolType = original.ProtocolType;
            PollInterval = original.PollInterval;
            // Only the list reference is copied, so both settings objects share one Properties
            // list and an entry added through either is seen by both.
            Properties = original.Properties;
            StartingTtl = original.StartingTtl;
            MaxTtl = original.MaxTtl;
        }
    }
}
