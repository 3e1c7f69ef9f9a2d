// Stand-in for PcapDotNet (PcapDotNet.Packets): a captured or built frame and its byte views, own code written
// from the callers; the checksum checks of the views hand on to PacketDotNet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PcapDotNet.Base;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.IpV6;

namespace PcapDotNet.Packets
{
    /// <summary>Link types with libpcap's numbers (DLT_EN10MB is 1); others show as their number.</summary>
    public enum DataLinkKind
    {
        Ethernet = 1
    }

    public struct DataLink
    {
        public DataLink(DataLinkKind kind)
        {
            Kind = kind;
        }

        public DataLinkKind Kind { get; }
    }

    /// <summary>One frame with its capture (or build) time, in local time.</summary>
    public class Packet
    {
        internal readonly byte[] Buffer;

        public Packet(byte[] data, DateTime timestamp, DataLinkKind dataLink)
        {
            Buffer = data;
            Timestamp = timestamp;
            DataLink = new DataLink(dataLink);
        }

        public DateTime Timestamp { get; }

        public DataLink DataLink { get; }

        public EthernetDatagram Ethernet => new EthernetDatagram(Buffer, 0, Buffer.Length);

        /// <summary>The whole frame read as an IPv4 datagram; the callers take its bytes.</summary>
        public IpV4Datagram IpV4 => new IpV4Datagram(Buffer, 0, Buffer.Length);

        /// <summary>Headers, lengths and checksums of every layer that is known are sane.</summary>
        public bool IsValid => DataLink.Kind == DataLinkKind.Ethernet && Ethernet.IsValid;
    }

    /// <summary>A view on part of a frame's bytes.</summary>
    public class Datagram : IEnumerable<byte>
    {
        internal readonly byte[] Buffer;
        internal readonly int StartOffset;

        public Datagram(byte[] buffer) : this(buffer, 0, buffer.Length)
        {
        }

        internal Datagram(byte[] buffer, int offset, int length)
        {
            Buffer = buffer;
            StartOffset = offset;
            Length = Math.Max(0, Math.Min(length, buffer.Length - offset));
        }

        internal int Length { get; }

        public virtual bool IsValid => true;

        public byte[] ToArray() => Buffer.ReadBytes(StartOffset, Length);

        public string ToHexadecimalString() => this.BytesSequenceToHexadecimalString();

        public IEnumerator<byte> GetEnumerator() => Buffer.Skip(StartOffset).Take(Length).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal byte ByteAt(int offset) => Buffer[StartOffset + offset];

        internal ushort UShortAt(int offset) => Buffer.ReadUShort(StartOffset + offset, Endianity.Big);

        internal uint UIntAt(int offset) => Buffer.ReadUInt(StartOffset + offset, Endianity.Big);
    }

    public interface ILayer
    {
        int Length { get; }
    }

    /// <summary>A layer writes its header; values it leaves unset are taken from the layer after it.</summary>
    public abstract class Layer : ILayer
    {
        public abstract int Length { get; }

        internal abstract void Write(byte[] buffer, int offset, int payloadLength, ILayer nextLayer);
    }

    public sealed class PayloadLayer : Layer
    {
        public Datagram Data { get; set; }

        public override int Length => Data.Length;

        internal override void Write(byte[] buffer, int offset, int payloadLength, ILayer nextLayer)
        {
            System.Buffer.BlockCopy(Data.Buffer, Data.StartOffset, buffer, offset, Data.Length);
        }
    }

    public static class PacketBuilder
    {
        /// <summary>
        /// Writes the layers one after the other into an Ethernet frame, filling EtherType, protocol and lengths
        /// from the following layers, then the checksums that were left unset (PacketDotNet computes them).
        /// </summary>
        public static Packet Build(DateTime timestamp, params ILayer[] layers)
        {
            var buffer = new byte[layers.Sum(layer => layer.Length)];
            var offset = 0;
            var ipIndex = -1;
            var ipOffset = 0;
            for (var i = 0; i < layers.Length; i++)
            {
                ((Layer)layers[i]).Write(buffer, offset, buffer.Length - offset - layers[i].Length, Next(layers, i));
                if (ipIndex < 0 && (layers[i] is IpV4Layer || layers[i] is IpV6Layer))
                {
                    ipIndex = i;
                    ipOffset = offset;
                }

                offset += layers[i].Length;
            }

            if (ipIndex >= 0 && layers[ipIndex] is IpV6Layer ipV6Layer)
            {
                ipV6Layer.FillChecksums(buffer, ipOffset, Next(layers, ipIndex));
            }
            else if (ipIndex >= 0)
            {
                ((IpV4Layer)layers[ipIndex]).FillChecksums(buffer, ipOffset, Next(layers, ipIndex));
            }

            return new Packet(buffer, timestamp, DataLinkKind.Ethernet);
        }

        private static ILayer Next(ILayer[] layers, int index) => index + 1 < layers.Length ? layers[index + 1] : null;
    }
}
