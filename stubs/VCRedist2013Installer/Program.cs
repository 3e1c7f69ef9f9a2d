// Stand-in for the Visual C++ 2013 (x86) redistributable installer (2013_vcredist_x86.exe). Nothing on Linux
// needs that runtime, so it installs no files: it records its product in HKEY_LOCAL_MACHINE's uninstall key, as the
// real installer does. Its options (/q /norestart) are accepted and ignored.
using System;
using Microsoft.Win32;

namespace VCRedist2013Installer
{
    public static class Program
    {
        private const string ProductKey = "VC_Redist_2013_x86";
        private const string Version = "12.0.40664.0";

        public static int Main(string[] args)
        {
            using (var key = Registry.LocalMachine.CreateSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{ProductKey}"))
            {
                key.SetValue("DisplayName", $"Microsoft Visual C++ 2013 Redistributable (x86) - {Version}");
            }

            Console.WriteLine("Microsoft Visual C++ 2013 Redistributable (x86) recorded.");
            return 0;
        }
    }
}
