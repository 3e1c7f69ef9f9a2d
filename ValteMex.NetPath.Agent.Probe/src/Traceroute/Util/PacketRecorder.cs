/*
 * Captures a job's traffic to pcap files. StartRecording opens each distinct capture device once,
 * sets a filter built from that device's local address and the targets, and starts a background
 * thread that hands received packets to that device's dump file. Dispose must follow to stop those
 * threads and close the files, and RemoveFiles deletes the files written. While the recorder is
 * disabled, StartRecording does nothing, so FileName stays null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using PcapDotNet.Core;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Agent.Probe.Traceroute.Packet;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    /// <summary>
    /// Records a job's traffic to pcap files, one per capture device, from StartRecording until
    /// Dispose. The first device's file is FullFilePath; further devices add "_n" to the name.
    /// </summary>
    internal class PacketRecorder : IPacketRecorder
    {
        private static readonly Log Logger = new Log();

        /// <summary>
        /// The folder under the machine-wide application data folder is shared by every recorder,
        /// so two names match only for the same endpoint, port and second.
        /// </summary>
        private static readonly string RecordingFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValteMex", "Logs", "NetPath", "Pcap");

        private readonly string endpoint;
        private readonly int port;
        private readonly PacketDevice[] devices;
        /// <summary>
        /// Read by the same index as devices: localIps[i] is the address that the filter for device
        /// i uses.
        /// </summary>
        private readonly IPAddress[] localIps;
        private readonly IPAddress[] targetIps;
        private readonly bool enabled;
        private readonly bool enableAdvancedBpf;
        private readonly List<Recording> recordings = new List<Recording>();

        public PacketRecorder(string endpoint, int port, PacketDevice[] devices, IPAddress[] localIps, IPAddress[] targetIps, bool enabled, bool enableAdvancedBpf)
        {
            this.endpoint = endpoint;
            this.port = port;
            this.devices = devices;
            this.localIps = localIps;
            // Null targets are dropped here, so BuildFilter never writes "host " with no address
            // after it.
            this.targetIps = targetIps.Where(ip => ip != null).ToArray();
            this.enabled = enabled;
            this.enableAdvancedBpf = enableAdvancedBpf;
            // Endpoint, port and local start time to the second, so port 443 gives a name of the
            // form endpoint_443_yyyyMMdd_HHmmss.pcap.
            FileNameTemplate = "{0}_{1}_{2:yyyyMMdd_HHmmss}.pcap";
        }

        public string FileName { get; set; }
        public string FileNameTemplate { get; set; }
        public string FullFilePath => FileName == null ? null : Path.Combine(RecordingFolder, FileName);
        /// <summary>
        /// Becomes true once the first device is added to recordings, which is what stops a second
        /// StartRecording from opening the devices again.
        /// </summary>
        public bool CapturingStarted => recordings.Count > 0;

        public void StartRecording()
        {
            if (!enabled || CapturingStarted)
            {
                return;
            }

            Directory.CreateDirectory(RecordingFolder);
            FileName = string.Format(FileNameTemplate, endpoint, port, DateTime.Now);
            // Each device is opened once even if devices lists it several times. GroupBy keeps the
            // first index, so for devices A, B, A two files are made, and the filter for A uses
            // localIps[0].
            var deviceIndexes = Enumerable.Range(0, devices.Length).GroupBy(i => devices[i]).Select(g => g.First()).ToList();
            foreach (var i in deviceIndexes)
            {
                // The first file takes FullFilePath. Later ones insert _1, _2 and so on before the
                // extension, counted from the recordings made so far.
                var path = recordings.Count == 0 ? FullFilePath : Path.Combine(RecordingFolder, Path.GetFileNameWithoutExtension(FileName) + "_" + recordings.Count + Path.GetExtension(FileName));
                // This blocks until the device is open. A failed open comes out of Result as an
                // AggregateException.
                var communicator = new PacketDeviceWrapper(devices[i]).OpenAsync(Settings.Instance.PCapSnapLen, Settings.Instance.PCapReadTimeout, CancellationToken.None).Result;
                communicator.SetFilter(BuildFilter(localIps[i]));
                var recording = new Recording(communicator, new PacketDumpFileWrapper(communicator.OpenDump(path)), path);
                recordings.Add(recording);
                // The thread starts only after the recording is in the list, so Dispose finds
                // every thread it has to stop.
                recording.Thread.Start();
                Logger.Info($"Recording {endpoint}:{port} to {path}");
            }
        }

        /// <summary>
        /// Traffic between the local address and the targets, and the ICMP messages that routers
        /// send back: all ICMP, or with the advanced filter only ICMP to the local address.
        /// </summary>
        private string BuildFilter(IPAddress localIp)
        {
            var targets = string.Join(" or ", targetIps.Select(ip => "host " + ip));
            // With local address L and targets T1 and T2, this gives (host L and (host T1 or host
            // T2)). With no targets it is just (host L).
            var filter = $"(host {localIp}" + (targets.Length > 0 ? $" and ({targets}))" : ")");
            // An ICMP reply from a router involves the local address but no target, so it fails
            // the host clause. It is kept only because this ICMP clause is ORed with the whole of
            // that clause.
            return filter + (enableAdvancedBpf ? $" or (icmp and dst host {localIp})" : " or icmp");
        }

        public void RemoveFiles()
        {
            // Only paths that still exist are deleted. The recordings stay in the list, so
            // CapturingStarted remains true afterwards.
            foreach (var recording in recordings.Where(r => File.Exists(r.Path)))
            {
                File.Delete(recording.Path);
            }
        }

        public void Dispose()
        {
            foreach (var recording in recordings)
            {
                // Break comes first so the receive call on the recording thread can return and
                // Join can finish. The dump file is flushed and closed only after that thread
                // stops writing to it, and the communicator is closed last.
                recording.Communicator.Break();
                recording.Thread.Join();
                recording.DumpFile.Flush();
                recording.DumpFile.Dispose();
                recording.Communicator.Dispose();
            }
        }

        private class Recording
        {
            public Recording(IPacketCommunicatorWrapper communicator, IPacketDumpFileWrapper dumpFile, string path)
            {
                Communicator = communicator;
                DumpFile = dumpFile;
                Path = path;
                // The thread is a background thread, so it does not keep the process alive if
                // Dispose is never called.
                Thread = new Thread(() => communicator.ReceivePackets(0, dumpFile.Dump)) { IsBackground = true };
            }

            public IPacketCommunicatorWrapper Communicator { get; }
            public IPacketDumpFileWrapper DumpFile { get; }
            public string Path { get; }
            public Thread Thread { get; }
        }
    }
}
