/*
 * Parses raw captured Ethernet frames into PcapDotNet layers and extracts MPLS label entries from
 * ICMP replies. The IPv4 and TCP readers take fixed header fields in big-endian order from a given
 * offset, and return false instead of throwing on short or malformed input. The frame-level
 * extension reader chains these calls: first the outer IPv4 header after the Ethernet header, then
 * the IPv4 header quoted inside the ICMP message, then a byte scan for the extension header. The
 * scan starts at an offset derived from both total lengths. Results come back through out
 * parameters, which are null or None on failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ValteMex.Orion.NetPath.Logging;
using PcapDotNet.Packets;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Transport;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Shared;
using ValteMex.NetPath.Shared.ErrorCodes;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Packet
{
    internal sealed class PacketHelper
    {
        #region Constants

        private const int EthernetHeaderSize = 14;

        #endregion

        #region Static Fields

        private static readonly Log Logger = new Log();

        /// <summary>
        /// Byte pattern the extension scan looks for; it has the same hex digits as
        /// IcmpExtension.ExtensionHeader.
        /// </summary>
        private static readonly byte[] IcmpExtensionHeader = new byte[] { 0x20, 0x00 };

        /// <summary>
        /// Stateless singleton; the private constructor leaves this as the only instance.
        /// </summary>
        public static readonly PacketHelper Default = new PacketHelper();

        private static readonly Endianity endianity = Endianity.Big;

        #endregion

        #region Constructors and Destructors

        private PacketHelper() {}

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Returns the IPv4 header embedded in an ICMP message; totalLength is that quoted header's
        /// total length field, not the length of the frame.
        /// </summary>
        public bool TryGetIcmpPayloadIpV4Layer(
            byte[] ethernetFrame,
            int icmpMessageOffset,
            out IpV4Layer ipV4Layer,
            out int totalLength)
        {
            // https://tools.ietf.org/html/rfc792
            // first 8 bytes are header for ICMP message

            if (TryGetIpV4Layer(ethernetFrame, icmpMessageOffset + 8, out ipV4Layer, out totalLength))
            {
                return true;
            }

            ipV4Layer = null;
            return false;
        }

        public bool TryGetIpV4Layer(byte[] ethernetFrame, int ipLayeroffset, out IpV4Layer ipV4Layer, out int totalLength)
        {
            // Set first so every return path leaves it defined; it stays 0 on failure.
            totalLength = 0;

            // Ethernet header is 14 bytes (6 - destination MAC, 6 - source MAC, 2 - type) 
            // IP header is 20
            if (ethernetFrame.Length < ipLayeroffset + 20)
            {
                Logger.Debug("input bytes don't contain IP header... length is too short.");
                ipV4Layer = null;
                return false;
            }

            // Copies everything from the offset to the end, so the field reads below use offsets
            // relative to the IP header.
            var ipHeaderBytes = ethernetFrame.Skip(ipLayeroffset).ToArray();

            // https://tools.ietf.org/html/rfc791 
            // http://www.networksorcery.com/enp/workshops/AdvNotes.htm
            var ipVersion = Convert.ToInt32(ipHeaderBytes[0]);
            // The first byte packs the version into the high nibble and the header length into the
            // low one; 0x45 gives version 4.
            if (ipVersion >> 4 != 4)
            {
                Logger.DebugFormat("wrong IP version: {0}", ipVersion >> 4);
                ipV4Layer = null;
                return false;
            }

            // remove the IP version
            var headerLengthInWords = ipVersion & 15;

            // Header length counts 32-bit words, so 5 words is 20 bytes and the maximum of 15
            // words is 60 bytes.
            var ipHeaderLength = (headerLengthInWords * 32) / 8;

            // wrong format? try and get what you can by returning headerlength as the rest of the packet
            if (ipHeaderLength < 20) ipHeaderLength = ipHeaderBytes.Length - 20;

            Logger.DebugFormat("IP header len: {0}", ipHeaderLength);

            try
            {
                // Bytes 6-7 hold the flags and the 13-bit fragment offset. The 0x4000 mask keeps
                // only the don't-fragment bit, which is parsed as a number into the options enum,
                // e.g. "16384" or "0".
                var fragmentsRawValue = ByteArrayExtensions.ReadUShort(ipHeaderBytes, 6, endianity);
                IpV4FragmentationOptions fragmentationOptions;
                if (!Enum.TryParse((fragmentsRawValue & 0x4000).ToString(), out fragmentationOptions))
                {
                    fragmentationOptions = IpV4FragmentationOptions.None;
                }

                // Bytes 2-3 hold the total datagram length, header plus data. It is returned
                // separately because the extension reader uses it to find where its scan starts.
                totalLength = ByteArrayExtensions.ReadUShort(ipHeaderBytes, 2, endianity);
                // Fields follow RFC 791 positions within the first 20 bytes; options beyond them
                // are not read.
                ipV4Layer = new IpV4Layer
                {
                    TypeOfService = ByteArrayExtensions.ReadByte(ipHeaderBytes, 1),
                    Identification = ByteArrayExtensions.ReadUShort(ipHeaderBytes, 4, endianity),
                    Ttl = ByteArrayExtensions.ReadByte(ipHeaderBytes, 8),
                    Protocol = (IpV4Protocol) ByteArrayExtensions.ReadByte(ipHeaderBytes, 9),
                    HeaderChecksum = ByteArrayExtensions.ReadUShort(ipHeaderBytes, 10, endianity),
                    Source = ByteArrayExtensions.ReadIpV4Address(ipHeaderBytes, 12, endianity),
                    CurrentDestination = ByteArrayExtensions.ReadIpV4Address(ipHeaderBytes, 16, endianity),
                    Fragmentation = new IpV4Fragmentation(
                        fragmentationOptions,
                        (ushort)(fragmentsRawValue & 0x1fff))
                };
                return true;
            }
            catch
            {
                // Any failure while reading fields ends as false with a null layer instead of an
                // exception.
                Logger.DebugFormat("IP header parsing failed: {0}", ipHeaderBytes);
                ipV4Layer = null;
                return false;
            }
        }

        /// <summary>
        /// tcpLayeroffset must point at the TCP source port, and at least 20 bytes must follow it.
        /// </summary>
        public bool TryGetTcpLayer(byte[] ethernetFrame, int tcpLayeroffset, out TcpLayer tcpLayer)
        {
            // TCP header is 20
            if (ethernetFrame.Length < tcpLayeroffset + 20)
            {
                Logger.Debug("input bytes don't contain TCP header... length is too short.");
                tcpLayer = null;
                return false;
            }

            var tcpHeaderBytes = ethernetFrame.Skip(tcpLayeroffset).ToArray();

            try
            {
                TcpControlBits tcpControlBits;
                // Bytes 12-13 hold both the data offset and the flags. The 0x01ff mask keeps the
                // nine flag bits, e.g. 0x5012 gives 0x012, which is SYN with ACK.
                if (
                    !Enum.TryParse(
                        (ByteArrayExtensions.ReadUShort(tcpHeaderBytes, 12, endianity) & 0x01ff).ToString(
                            CultureInfo.InvariantCulture),
                        true,
                        out tcpControlBits))
                {
                    tcpControlBits = TcpControlBits.None;
                }

                // Data offset and options are not read, so the layer describes only the fixed
                // 20-byte header.
                tcpLayer = new TcpLayer
                {
                    SourcePort = ByteArrayExtensions.ReadUShort(tcpHeaderBytes, 0, endianity),
                    DestinationPort = ByteArrayExtensions.ReadUShort(tcpHeaderBytes, 2, endianity),
                    SequenceNumber = ByteArrayExtensions.ReadUInt(tcpHeaderBytes, 4, endianity),
                    AcknowledgmentNumber = ByteArrayExtensions.ReadUInt(tcpHeaderBytes, 8, endianity),
                    ControlBits = tcpControlBits,
                    Window = ByteArrayExtensions.ReadUShort(tcpHeaderBytes, 14, endianity),
                    Checksum = ByteArrayExtensions.ReadUShort(tcpHeaderBytes, 16, endianity),
                    UrgentPointer = ByteArrayExtensions.ReadUShort(tcpHeaderBytes, 18, endianity)
                };
                return true;
            }
            catch
            {
                Logger.Error(string.Format("Tcp header parsing failed: {0}; Error code: {1}", tcpHeaderBytes, Codes.Probe.TcpHeaderParsingFailed));
                tcpLayer = null;
                return false;
            }
        }

        /// <summary>
        /// Finds MPLS entries in an ICMP reply frame; icmpExtension stays None unless every step
        /// succeeds.
        /// </summary>
        public bool TryGetIcmpExtension(byte[] ethernetFrame, out IcmpExtension icmpExtension)
        {
            icmpExtension = IcmpExtension.None;

            IpV4Layer ipv4Layer;
            int ipv4Length;
            if (!TryGetIpV4Layer(ethernetFrame, EthernetHeaderSize, out ipv4Layer, out ipv4Length))
            {
                return false;
            }

            IpV4Layer icmpIpV4layer;
            int icmpIpV4Length;
            // The quoted IPv4 header follows the outer IP header and the ICMP header; its total
            // length is needed for the scan offset below.
            if (
                !TryGetIcmpPayloadIpV4Layer(
                    ethernetFrame,
                    EthernetHeaderSize + ipv4Layer.Length,
                    out icmpIpV4layer,
                    out icmpIpV4Length))
            {
                return false;
            }

            // The scan starts at the Ethernet header size plus the difference of the two total
            // lengths: outer 96 and quoted 60 start it at byte 50.
            if (TryGetIcmpExtension(ethernetFrame, EthernetHeaderSize + (ipv4Length - icmpIpV4Length), out icmpExtension))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scans from icmpExtensionOffset for the extension header and reads the label entries of
        /// the object after it; on success icmpExtension becomes an IcmpMPLSExtension.
        /// </summary>
        public bool TryGetIcmpExtension(byte[] ethernetFrame, int icmpExtensionOffset, out IcmpExtension icmpExtension)
        {
            icmpExtension = IcmpExtension.None;

            // At least four bytes must follow the offset for an extension header to fit.
            if (ethernetFrame.Length < icmpExtensionOffset + 4)
            {
                Logger.DebugFormat("input bytes don't contain ICMP extension... length is too short.");
                return false;
            }

            var mplsInfos = new List<MPLSInfo>();
            var icmpExtensionBytes = ethernetFrame.Skip(icmpExtensionOffset).ToArray();

            // Steps two bytes at a time, so only even positions relative to the offset are tested
            // for the header pattern.
            for (int b = 0, icmpBLength = icmpExtensionBytes.Length; b < icmpBLength - 4; b+=2)
            {
                if(icmpExtensionBytes.ReadBytes(b, 2).SequenceEqual(IcmpExtensionHeader))
                {
                    Logger.DebugFormat("Found ICMP extension: {0}", icmpExtensionBytes);
                    // The object length is read from b + 4 and b + 5, so a header found this close
                    // to the end can't be followed, and this break ends the whole scan.
                    if (b >= icmpBLength - 6)
                    {
                        Logger.DebugFormat("Missing ICMP extension data: {0}", icmpExtensionBytes);
                        break;
                    }

                    // This is the length of the object after the 4-byte extension header. It
                    // includes the object's own 4-byte header, so values under 4 are rejected.
                    var extensionLength = icmpExtensionBytes.ReadUShort(b + 4, endianity);
                    if (extensionLength < 4)
                    {
                        Logger.DebugFormat("ICMP extension data too short: {0}", extensionLength);
                        break;
                    }
                    // Index just past the object: a header at b = 0 with length 8 gives 12, which
                    // must not exceed the scanned bytes.
                    var totalLength = b + 4 + extensionLength;
                    if (totalLength > icmpBLength)
                    {
                        Logger.DebugFormat("Wrong extension length probably due to wrong extension section: {0}",
                            icmpExtensionBytes.ReadUShort(b + 4, endianity));
                        break;
                    }


                    b += 8; // move after header, length and checksum
                    // The object's class and type bytes are passed over without being checked. An
                    // entry is read only while a whole 4-byte entry fits: b = 8 with totalLength
                    // 12 reads exactly one.
                    for (; b + 4 <= totalLength; b += 4)
                    {
                        // The label is the top 20 bits and the TTL is the last byte: bytes 00 01
                        // 01 FF give label 16, bottom-of-stack bit set, TTL 255.
                        mplsInfos.Add(new MPLSInfo
                        {
                            // There are four(4) octets per MPLS label entry(i.e., stacked labels),
                            // each octet is to be formatted as follows
                            // 
                            //   0                   1                   2                   3
                            //   0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
                            //  +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
                            //  |Label| |  TTL  |
                            //  |                |Exp|S|               |
                            //  +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
                            // 
                            Label = (int) icmpExtensionBytes.ReadUInt24(b, endianity) >> 4,
                            TTL = icmpExtensionBytes.ReadByte(b + 3)
                        });
                    }

                    // With no entries, the outer loop goes on scanning from past this object.
                    if (mplsInfos.Count > 0)
                    {
                        icmpExtension = new IcmpMPLSExtension();
                        ((IcmpMPLSExtension)icmpExtension).MplsInfos.AddRange(mplsInfos);
                        return true;
                    }
                }
            }
            // Reached when no header is found or a found object is malformed; icmpExtension is
            // still None.
            return false;
        }

        #endregion
    }
}
