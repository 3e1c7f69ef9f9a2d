// Stand-in for ValteMex.Npcap.Net's Initializer: on Linux the capture library is this machine's libpcap,
// which is initialized here before any capture is opened.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ValteMex.Npcap.Net
{
    public static class Initializer
    {
        private const uint PcapCharEncUtf8 = 1;

        [DllImport("libpcap.so.0.8")]
        private static extern int pcap_init(uint options, StringBuilder errorBuffer);

        /// <summary>
        /// Initializes libpcap for UTF-8 names and messages; throws when it cannot be loaded or refuses.
        /// </summary>
        public static void Initialize()
        {
            var errorBuffer = new StringBuilder(256);
            if (pcap_init(PcapCharEncUtf8, errorBuffer) != 0)
            {
                throw new InvalidOperationException($"The capture library could not be initialized: {errorBuffer}");
            }
        }
    }
}
