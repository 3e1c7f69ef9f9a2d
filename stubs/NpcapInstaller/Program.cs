// Stand-in for the Npcap installer (npcap-1.73-oem.exe). On Linux the capture driver is this machine's libpcap
// (Debian package libpcap0.8): when it loads, its product name is recorded in HKEY_LOCAL_MACHINE's uninstall key,
// as the real installer records Npcap. The installer's options are accepted and ignored.
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace NpcapInstaller
{
    public static class Program
    {
        [DllImport("libpcap.so.0.8")]
        private static extern IntPtr pcap_lib_version();

        public static int Main(string[] args)
        {
            string libraryVersion;
            try
            {
                libraryVersion = Marshal.PtrToStringAnsi(pcap_lib_version());
            }
            catch (DllNotFoundException)
            {
                Console.Error.WriteLine("libpcap is not installed (Debian package libpcap0.8): Npcap not recorded.");
                return 1;
            }

            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NpcapInst"))
            {
                key.SetValue("DisplayName", "Npcap");
            }

            Console.WriteLine($"Npcap recorded: {libraryVersion}");
            return 0;
        }
    }
}
