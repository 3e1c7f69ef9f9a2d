// Stand-in for PcapDotNet (PcapDotNet.Packets): byte-array readers; hands on to nothing, own code written from the callers.
using System;
using PcapDotNet.Base;
using PcapDotNet.Packets.IpV4;

namespace PcapDotNet.Packets
{
    public enum Endianity
    {
        Big
    }

    /// <summary>Readers of big-endian numbers at an offset; they throw when the bytes run out.</summary>
    public static class ByteArrayExtensions
    {
        public static byte ReadByte(this byte[] buffer, int offset) => buffer[offset];

        public static byte[] ReadBytes(this byte[] buffer, int offset, int length)
        {
            var bytes = new byte[length];
            Buffer.BlockCopy(buffer, offset, bytes, 0, length);
            return bytes;
        }

        /// <summary>
        /// The endianity argument is ignored here and every read is big-endian, unlike PcapDotNet,
        /// which also reads little-endian numbers when given Endianity.Small.
        /// </summary>
        public static ushort ReadUShort(this byte[] buffer, int offset, Endianity endianity) => (ushort)Read(buffer, offset, 2);

        public static UInt24 ReadUInt24(this byte[] buffer, int offset, Endianity endianity) => new UInt24((int)Read(buffer, offset, 3));

        public static uint ReadUInt(this byte[] buffer, int offset, Endianity endianity) => Read(buffer, offset, 4);

        public static IpV4Address ReadIpV4Address(this byte[] buffer, int offset, Endianity endianity) => new IpV4Address(ReadUInt(buffer, offset, endianity));

        private static uint Read(byte[] buffer, int offset, int count)
        {
            if (offset < 0 || offset + count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset), offset, "reading " + count + " bytes past the end of " + buffer.Length);
            }

            uint value = 0;
            for (var i = 0; i < count; i++)
            {
                value = (value << 8) | buffer[offset + i];
            }

            return value;
        }

        internal static void Write(this byte[] buffer, int offset, uint value, int count)
        {
            for (var i = count - 1; i >= 0; i--, value >>= 8)
            {
                buffer[offset + i] = (byte)value;
            }
        }
    }
}
