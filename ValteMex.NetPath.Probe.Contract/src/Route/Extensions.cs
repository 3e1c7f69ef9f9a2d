/*
 * Lazy byte-sequence helpers used to build route identities: an address footprint, adding bytes
 * before or after a sequence, and doubling a chosen escape byte. Each helper is an iterator, so
 * its null check runs only when enumeration starts, not when the method is called.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace ValteMex.NetPath.Probe.Contract.Route
{
    public static class Extensions
    {
        public static IEnumerable<byte> GetFootprint(this IPAddress ipAddress)
        {
            if (ipAddress == null) throw new ArgumentNullException("ipAddress");

            // The footprint is the AddressFamily value cast to a byte, followed by the 4 or 16
            // address bytes, so IPv4 and IPv6 footprints differ in both length and first byte.
            yield return (byte)ipAddress.AddressFamily;

            foreach (var b in ipAddress.GetAddressBytes())
                yield return b;
        }

        public static IEnumerable<byte> Prepend(this IEnumerable<byte> sequence, params byte[] prefix)
        {
            if (sequence == null) throw new ArgumentNullException("sequence");

            if (prefix != null)
                foreach (var b in prefix)
                    yield return b;

            foreach (var b in sequence)
                yield return b;
        }

        public static IEnumerable<byte> Append(this IEnumerable<byte> sequence, params byte[] suffix)
        {
            if (sequence == null) throw new ArgumentNullException("sequence");

            foreach (var b in sequence)
                yield return b;

            if (suffix != null)
                foreach (var b in suffix)
                    yield return b;
        }

        /// <summary>
        /// Each occurrence of escapeByte is emitted twice, so [1,3,2] escaped on 3 becomes
        /// [1,3,3,2], while other bytes pass through unchanged.
        /// </summary>
        public static IEnumerable<byte> Escape(this IEnumerable<byte> sequence, byte escapeByte)
        {
            if (sequence == null) throw new ArgumentNullException("sequence");

            foreach (var @byte in sequence)
            {
                if (@byte == escapeByte)
                    yield return escapeByte;

                yield return @byte;
            }
        }
    }
}
