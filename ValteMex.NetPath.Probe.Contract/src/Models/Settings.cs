/*
 * Holds the agent's tunable settings as one process-wide instance, read from a JSON file under the
 * common application data folder when the type is first used. If the file is absent, a default
 * instance is built, its folder is created and the defaults are written out, so the freshly
 * generated agent GUID is kept for later runs. The same indented JSON from ToString is used both
 * to log the loaded values and as the file content. Values missing from the file keep their
 * initializer defaults, because the deserializer constructs the object first and then sets only
 * the properties it finds.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Probe.Contract.Models
{
    public class Settings
    {
        /// <summary>
        /// Every constructed instance gets a new GUID. When loading, a value present in the file
        /// overwrites it; on first run, LoadFromDefaultPath saves the generated one.
        /// </summary>
        [Category("System Settings"), Description("This will be filled at the first run")]
        public Guid AgentGuid { get; set; } = Guid.NewGuid();

        [Category("System Settings"), Description("Completion Ratio Threshold")]
        public int CompletionRatioThreshold { get; set; } = 95;

        [Category("System Settings"), Description("Web service URL for posting results")]
        public string ServerUrl { get; set; } = "http://localhost:8080/";

        [Category("System Settings"), Description("IP Address associated with the Pcap interface")]
        public string InterfaceIpAddress {
            get => interfaceIpAddress == null || IPAddress.Any.ToString().Equals(interfaceIpAddress) ? null : interfaceIpAddress;
            set => interfaceIpAddress = value;
        }

        [Category("System Settings"), Description("Enable advanced BPF filter")]
        public bool EnableAdvancedBpf { get; set; } = true;

        [Category("System Settings"), Description("Probing trace route by opening/keeping tcp connection")]
        public bool EnableConnectionBasedProbing { get; set; } = true;

        [Category("System Settings"), Description("Matching TCP sequence number")]
        public bool MatchTcpSequenceNumber { get; set; } = false;

        [Category("Debug Settings"), Description("Send HttpGet when Sync packet gets ACK")]
        public bool EnablePacketLossSmoothing { get; set; } = true;

        [Category("System Settings"), Description("Disable RTT smoothing")]
        public bool DisableRttSmoothing { get; set; }

        [Category("Debug Settings"), Description("Trace route Timeout (in milliseconds)")]
        public int TracerouteTimeout { get; set; } = 1000;

        [Category("Debug Settings"), Description("Interval (in milliseconds) between two probes")]
        public int ProbeInterval { get; set; } = 100;

        /// <summary>
        /// The default of 60000 ms is one minute.
        /// </summary>
        [Category("Debug Settings"), Description("Mutex wait time (in milliseconds)")]
        public int MutexWaitInMilliseconds { get; set; } = 60000;

        [Category("Debug Settings"), Description("Tcp Connection Establishment Timeout (in milliseconds)")]
        public int TcpConnectTimeout { get; set; } = 5000;

        [Category("Debug Settings"), Description("Time interval for estimating completion Ratio with in the test")]
        public int MinPathsForEstimation { get; set; } = 3;

        [Category("Debug Settings"), Description("Number of performance probing packets for each hop")]
        public int NumOfPerfPacketsPerHop { get; set; } = 3;

        [Category("Debug Settings"), Description("Memory cache expiration time in minutes")]
        public int CacheExpirationTimeInMinutes { get; set; } = 30;

        /// <summary>
        /// The default of 7200000 ms equals two hours.
        /// </summary>
        [Category("Debug Settings"), Description("Connection KeepAlive Time (in milliseconds)")]
        public int ConnectionKeepAliveTime { get; set; } = 7200000;

        [Category("Debug Settings"), Description("true: always try connection based probing first even if last time it fails; false: if something happens during connection based probing, fall back to standard probing and cache the decision")]
        public bool ForceConnectionBasedProbing { get; set; } = false;

        [Category("Debug Settings"), Description("Use the same source port (52628) for all probing packets")]
        public bool FixSourcePort { get; set; } = false;

        [Category("Debug Settings"), Description("Total number of probes will be performed.")]
        public int NumberOfProbes { get; set; } = -1;

        [Category("Debug Settings"), Description("Re-measure endpoint metris every x number of probes.")]
        public int EndpointRemeasureFrequency { get; set; } = 10;

        [Category("Debug Settings"), Description("The starting TTL for the trace route probing packets")]
        public int FirstTtl { get; set; } = 1;

        [Category("Debug Settings"), Description("The max TTL for the trace route probing packets")]
        public int MaxTtl { get; set; } = 32;

        [Category("Debug Settings"), Description("The max consecutive time out hops before trace route probe stops")]
        public int MaxTimeoutHops { get; set; } = 3;
 
        /// <summary>
        /// With the defaults, a standard probe runs 3 rounds and a connection-based probe runs 1,
        /// and each round goes from TTL 1 to 32 according to these descriptions.
        /// </summary>
        [Category("Debug Settings"), Description("The number of rounds (each round starts from firstTTL to maxTTL) per probe for standard based probing")]
        public int NumberOfRoundsPerProbeStandard { get; set; } = 3;

        [Category("Debug Settings"), Description("The number of rounds (each round starts from firstTTL to maxTTL) per probe for connection based probing")]
        public int NumberOfRoundsPerProbeConnection { get; set; } = 1;

        [Category("Debug Settings"), Description("Export trace route results to local files")]
        public bool ExportFullResults { get; set; } = false;

        [Category("Debug Settings"), Description("Export trace route path to local files")]
        public bool ExportPaths { get; set; } = false;

        [Category("Debug Settings"), Description("true: use Mutex when receiving packets; false: no Mutex when receiving packets")]
        public bool UseMutexAtReceivePackets { get; set; } = false;

        [Category("Debug Settings"), Description("Ignored hop discrepancy only caused by timeout hop")]
        public bool IgnoreTimeoutHops { get; set; } = false;

        [Category("Debug Settings"), Description("true: Send performance test to endpoint with random source port; false: Send performance test to endpoint with same source port")]
        public bool EnableDynamicEndPointPerformanceTest { get; set; } = true;

        [Category("Debug Settings"), Description("Value set into pcap_open as maximal packet snapshot buffer")]
        public int PCapSnapLen { get; set; } = 250;

        [Category("Debug Settings"), Description("Value passed to pcap_open as packet Read timeout")]
        public int PCapReadTimeout { get; set; } = 1;

        [Category("Debug Settings"), Description("The number of retries after probe packet encounter timeout")]
        public int NumberOfRetries { get; set; } = 0;

        [Category("Debug Settings"), Description("true: Enables mutex synchronised access to PCap Api calls")]
        public bool SynchronizePCapCalls { get; set; } = true;

        [Category("Debug Settings"),Description("true: Disable performance test; false: enable performance test")]
        public bool DisablePerformanceTest { get; set; } = false;
        
        [Category("Debug Settings"),Description("true: skips packets larger then maximal snapsnot buffer")]
        public bool GuardPacketSnapLength { get; set; } = true;

        [Category("Debug Settings"), Description("true: send RESET after each round of standard based probing")]
        public bool SendResetPerRoundStandard { get; set; } = false;

        [Category("System Settings"), Description("Number of connection retries in Connection based polling")]
        public int ConnectionBasedConnectionRetries { get; set; } = 1;

        [Category("System Settings"), Description("Delay in Ms among Connection based connection re-establishment after failure")]
        public int ConnectionBasedConnectionRetriesDelay { get; set; } = 0;

        /// <summary>
        /// Logger and DefaultPath must stay declared above Instance. Static initializers run in
        /// textual order, so moving Instance higher would run LoadFromDefaultPath while both are
        /// still null.
        /// </summary>
        private static readonly Log Logger = new Log();
        /// <summary>
        /// Points to NetPathAgent.cfg inside nested folders under the machine-wide common
        /// application data folder; LoadFromDefaultPath creates those folders when needed.
        /// </summary>
        private static readonly string DefaultPath =  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValteMex", "Orion", "NetPath", "NetPathAgent.cfg");

        /// <summary>
        /// Holds the raw value as set or deserialized, including the any-address string that the
        /// InterfaceIpAddress getter hides.
        /// </summary>
        private string interfaceIpAddress;

        /// <summary>
        /// Loaded once, during type initialization. Any file or JSON error thrown there surfaces as
        /// a TypeInitializationException and leaves the type unusable for the rest of the process.
        /// </summary>
        public static Settings Instance { get; } = LoadFromDefaultPath();

        /// <summary>
        /// Serializes every public instance property with indentation. Both the log after loading
        /// and Save use this text, so what is logged matches what would be written.
        /// </summary>
        public override string ToString()
        {
            var serializerSettings = new JsonSerializerSettings { Formatting = Formatting.Indented };
            using (var writer = new StringWriter())
            {
                JsonSerializer.Create(serializerSettings).Serialize(writer, this);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Load settings from the default path (If the file does not exist, create one with the default settings)
        /// </summary>
        /// <returns>The settings.</returns>
        private static Settings LoadFromDefaultPath()
        {
            // An existing file is only read, never rewritten here, so properties missing from it
            // take their defaults in memory without being added to the file.
            if (File.Exists(DefaultPath))
            {
                return Load(DefaultPath);
            }

            Logger.InfoFormat("No settings file at default path ({0}). Creating one with defaults.", DefaultPath);
            var settings = new Settings();
            var folderPath = Path.GetDirectoryName(DefaultPath);

            // The null check covers GetDirectoryName's result for a root path; CreateDirectory
            // changes nothing when the folders already exist.
            if (folderPath != null)
                Directory.CreateDirectory(folderPath);

            // Saving makes the next start take the file branch, so the generated AgentGuid stays
            // the same across restarts.
            settings.Save(DefaultPath);
            return settings;
        }

        private static Settings Load(string path)
        {
            Logger.InfoFormat("Loading settings from {0}", path);

            using (var file = File.OpenText(path))
            using (var reader = new JsonTextReader(file))
            {
                // The instance is built through the parameterless constructor, and then only the
                // properties present in the JSON are assigned; unknown keys are ignored under
                // default serializer settings.
                var loaded = JsonSerializer.Create().Deserialize<Settings>(reader);
                // Logging goes through ToString, which serializes again, so InterfaceIpAddress
                // shows null when the file held the any-address.
                Logger.InfoFormat("Loaded settings:\n{0}", loaded);
                return loaded;
            }
        }

        private void Save(string path)
        {
            Logger.DebugFormat("Writing settings to {0}", path);
            // Creates or overwrites the whole file in one call.
            File.WriteAllText(path, ToString(), Encoding.UTF8);
        }
    }
}
