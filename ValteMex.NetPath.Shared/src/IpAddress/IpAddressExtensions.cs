using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ValteMex.NetPath.Shared.IpAddress
{
    public static class IpAddressExtensions
    {
        public static bool IsPrivate(this IPAddress ipAddress)
        {
            if (ipAddress == null) throw new ArgumentNullException(nameof(ipAddress));
            switch (ipAddress.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    var bytes = ipAddress.GetAddressBytes();
                    // Masking with 0xF0 keeps the upper four bits of the second byte, so 172.16 to
                    // 172.31 all match.
                    return bytes[0] == 10 // 10/8(24 bit prefix always)
                        || (bytes[0] == 172 && (bytes[1] & 0xF0) == 16) // 172.16/12 (20 bit prefix)
                        || (bytes[0] == 192 && bytes[1] == 168); // 192.168/16 (16 bit prefix)

                case AddressFamily.InterNetworkV6:
                    // Only addresses whose first byte is 0xFD count as private here.
                    return ipAddress.GetAddressBytes()[0] == 253;
                default:
                    return false;
            }
        }

        // Returns an integer presentation of this IP address.
        public static long ToInt64(this IPAddress ipAddress)
        {
            // A null address throws NullReferenceException here rather than ArgumentNullException.
            if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
                throw new NotSupportedException("IPV6 is not supported by ToInt64");

            var bytes = ipAddress.GetAddressBytes();
            return ((long) bytes[0] << 0x18) | ((long) bytes[1] << 0x10) | ((long) bytes[2] << 8) | bytes[3];
        }

        /// <summary>
        /// Function to convert IP address into string format. The format is used to be able to sort IP addresses correctly as string.
        /// </summary>        
        /// <param name="ipAddress">the IP address.</param>
        /// <returns>the string representation of IP address</returns>
        public static string FormatSortable(this IPAddress ipAddress)
        {
            if (ipAddress == null) throw new ArgumentNullException(nameof(ipAddress));
            switch (ipAddress.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    return FormatSortableIPv4(ipAddress);
                case AddressFamily.InterNetworkV6:
                    return FormatSortableIPv6(ipAddress);
                default:
                    throw new NotImplementedException(string.Format("IP address family '{0}' not supported.", ipAddress.AddressFamily));
            }
        }

        private static string FormatSortableIPv4(IPAddress ipAddress)
        {
            var bytes = ipAddress.GetAddressBytes();

            return string.Format(CultureInfo.InvariantCulture, "{0:D3}.{1:D3}.{2:D3}.{3:D3}", bytes[0], bytes[1], bytes[2], bytes[3]);
        }

        private static string FormatSortableIPv6(IPAddress ipAddress)
        {
            var bytes = ipAddress.GetAddressBytes();

            var result = new StringBuilder(39);
            for (var i = 0; i < 16; i += 2)
            {
                if (i > 0)
                    result.Append(':');
                // Four uppercase hex digits per group with no "::" compression, always 39
                // characters.
                result.AppendFormat(CultureInfo.InvariantCulture, "{0:X2}{1:X2}", bytes[i], bytes[i + 1]);
            }

            return result.ToString();
        }

        /// <summary>
        /// Parses the IP address in a sortable format. This is opposite to FormatSortable.
        /// The following formats are supported:
        ///    -IPv4: XXX.XXX.XXX.XXX (15 character string). Example: 001.020.123.204
        ///    -IPv6: AAAA:AAAA:AAAA:AAAA:AAAA:AAAA:AAAA:AAAA (39 character string). Example: 0000:00FF:0000:0000:0000:0000:0000:0001
        /// </summary>
        /// <remarks>This method is dedicated for reporting in a centralized manner.</remarks>
        /// <param name="sortableIp">sortable IP address.</param>
        /// <returns>the IP address instance.</returns>
        public static IPAddress ParseSortableIpAddress(this string sortableIp)
        {
            if (sortableIp == null) throw new ArgumentNullException(nameof(sortableIp));

            IPAddress parsedIp;
            if (TryParseSortableIPv4(sortableIp, out parsedIp))
                return parsedIp;
            if (TryParseSortableIPv6(sortableIp, out parsedIp))
                return parsedIp;

            throw new ArgumentOutOfRangeException(nameof(sortableIp), sortableIp, "Sortable format of IP address not recognized.");
        }

        /// <summary>
        ///   Parses sortable IP address in the format XXX.XXX.XXX.XXX (15 char length).
        /// </summary>
        private static bool TryParseSortableIPv4(string sortableIp, out IPAddress ip)
        {
            // Only the exact 15-character dotted layout is accepted; anything else falls through
            // to the IPv6 check.
            if (sortableIp.Length == 15 && sortableIp[3] == '.' && sortableIp[7] == '.' && sortableIp[11] == '.')
            {
                var bytes = new byte[]
                {
                    ParseByteDec(sortableIp, 0, 3),
                    ParseByteDec(sortableIp, 4, 7),
                    ParseByteDec(sortableIp, 8, 11),
                    ParseByteDec(sortableIp, 12, 15)
                };
                ip = new IPAddress(bytes);
                return true;
            }

            ip = null;
            return false;
        }

        /// <summary>
        ///   Parses a "sortable" IP address in format 'AAAA:AAAA:AAAA:AAAA:AAAA:AAAA:AAAA:AAAA' (AAAA is an unsigned short value in hex form, 39 char length).
        /// </summary>
        private static bool TryParseSortableIPv6(string sortableIp, out IPAddress ip)
        {
            if (sortableIp.Length == 39)
            {
                var hasColon = true;
                // Checks the colons at 4, 9, ..., 34; the loop stops as soon as one is missing.
                for (var i = 4; hasColon && i < 39; hasColon &= sortableIp[i] == ':', i += 5)
                { }

                if (hasColon)
                {
                    var bytes = new byte[16];
                    int index = 0, bytesIndex = 0;
                    while (index < 39)
                    {
                        bytes[bytesIndex] = ParseByteHex(sortableIp, index, index + 2);
                        bytes[bytesIndex + 1] = ParseByteHex(sortableIp, index + 2, index + 4);
                        index += 5;
                        bytesIndex += 2;
                    }

                    ip = new IPAddress(bytes);
                    return true;
                }
            }

            ip = null;
            return false;
        }

        private static byte ParseByteDec(string sortableIp, int index, int upToIndex)
        {
            int val = 0;
            for (; index < upToIndex; index++)
            {
                var ch = sortableIp[index];
                if ('0' <= ch && ch <= '9')
                    val = val * 10 + (ch - '0');
                else
                    throw new ArgumentOutOfRangeException(nameof(sortableIp), sortableIp, $"Invalid digit at index {index}.");
            }

            // Three digits can reach 999; a value above 255 throws OverflowException.
            return checked((byte) val);
        }

        private static byte ParseByteHex(string sortableIp, int index, int upToIndex)
        {
            int val = 0;
            for (; index < upToIndex; index++)
            {
                var ch = sortableIp[index];
                int digit;
                if ('0' <= ch && ch <= '9')
                    digit = ch - '0';
                else if ('A' <= ch && ch <= 'F')
                    digit = ch - 'A' + 10;
                else if ('a' <= ch && ch <= 'f')
                    digit = ch - 'a' + 10;
                else
                    throw new ArgumentOutOfRangeException(nameof(sortableIp), sortableIp, $"Invalid digit at index {index}.");
                // Hex digits may be in either case, so lowercase input parses too.
                val = val * 16 + digit;
            }

            return unchecked((byte) val);
        }

        /// <summary>
        /// Special helper function using bit masking to format the IP addresses for range check using strings. 
        /// Fills up the numbers with '1s' or '0s'. Could be used to hold the max value for range check made with strings
        /// </summary>
        /// <param name="prefix">initial IP address</param>
        /// <param name="length">the number of bits to ignore (prefix length)</param>
        /// <returns>IP address with masked values</returns>
        public static IPAddress GetAddressRangeLow(this IPAddress prefix, int length)
        {
            if (prefix == null) throw new ArgumentNullException(nameof(prefix));
            return MaskAddressRangeLowBits(prefix, length, false);
        }

        /// <summary>
        /// Special helper function using bit masking to format the IP addresses for range check using strings. 
        /// Fills up the numbers with '1s' or '0s'. Could be used to hold the max value for range check made with strings
        /// </summary>
        /// <param name="prefix">initial IP address</param>
        /// <param name="length">the number of bits to ignore (prefix length)</param>
        /// <returns>IP address with masked values</returns>
        public static IPAddress GetAddressRangeHigh(this IPAddress prefix, int length)
        {
            if (prefix == null) throw new ArgumentNullException(nameof(prefix));
            return MaskAddressRangeLowBits(prefix, length, true);
        }

        private static IPAddress MaskAddressRangeLowBits(IPAddress prefix, int length, bool setBits)
        {
            switch (prefix.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                case AddressFamily.InterNetworkV6:
                    var bytes = prefix.GetAddressBytes();
                    // Length is bounded for IPv4 at 32 and IPv6 at 128; a negative length is not
                    // rejected here.
                    if (length > bytes.Length * 8)
                        throw new ArgumentOutOfRangeException(nameof(length), length,
                            string.Format("Subnet length too large for the '{0}' IP address family.", prefix.AddressFamily));
                    var index = length / 8;
                    var mask = 0xFF >> (length % 8);
                    // When length equals the full bit width, index is past the end and the address
                    // is returned unchanged.
                    if (index < bytes.Length)
                    {
                        if (setBits)
                            bytes[index] |= (byte) mask;
                        else
                            bytes[index] &= (byte) ~mask;
                    }

                    // Pre-increment skips the boundary byte handled above and fills every later
                    // byte.
                    while (++index < bytes.Length)
                        bytes[index] = setBits ? (byte) 0xFF : (byte) 0;

                    return new IPAddress(bytes);

                default:
                    throw new NotImplementedException($"IP address family '{prefix.AddressFamily}' not supported.");
            }
        }
    }
}
