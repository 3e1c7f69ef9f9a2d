// Stand-in for PcapDotNet (PcapDotNet.Base): the members TraceNG calls; hands on to nothing, own code written from its callers.
using System.Collections.Generic;
using System.Linq;

namespace PcapDotNet.Base
{
    /// <summary>A 24-bit unsigned number, as read from three bytes (an MPLS label entry).</summary>
    public struct UInt24
    {
        private readonly int value;

        internal UInt24(int value)
        {
            this.value = value & 0xFFFFFF;
        }

        public static implicit operator int(UInt24 value) => value.value;
    }

    public static class ByteSequenceExtensions
    {
        /// <summary>Two lower-case hex digits a byte, no separators.</summary>
        public static string BytesSequenceToHexadecimalString(this IEnumerable<byte> bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }
    }
}
