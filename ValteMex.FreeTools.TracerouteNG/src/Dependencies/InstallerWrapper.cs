/*
 * Starts the Npcap and Visual C++ 2013 installers, which ship in Dependencies\Installers next to
 * the running assembly. Each one runs elevated through the "runas" verb with silent arguments, and
 * the calling thread blocks until the installer exits. Any failure, such as a declined elevation
 * prompt or a missing file, is ignored, so the caller learns the outcome only by checking again
 * afterwards. The console is cleared in every case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ValteMex.FreeTools.TracerouteNG.Dependencies
{
    public static class InstallerWrapper
    {
        private static ProcessStartInfo CreateNPcapProcess()
        {
            var executingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var absolutePath = $@"{executingPath}\Dependencies\Installers\npcap-1.73-oem.exe";
            // The "runas" verb only takes effect when UseShellExecute is true.
            var winPcapStartInfo = new ProcessStartInfo
            {
                FileName = absolutePath,
                Verb = "runas",
                Arguments = WinPcapArguments,
                UseShellExecute = true,
                CreateNoWindow = true
            };

            return winPcapStartInfo;
        }

        private static ProcessStartInfo CreateVCppProcess()
        {
            var executingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var absolutePath = $@"{executingPath}\Dependencies\Installers\2013_vcredist_x86.exe";
            var vcStartInfo = new ProcessStartInfo
            {
                FileName = absolutePath,
                Verb = "runas",
                Arguments = "/q /norestart",
                UseShellExecute = true,
                CreateNoWindow = true
            };

            return vcStartInfo;
        }

        public static void LaunchNPcapInstaller()
        {
            Console.WriteLine("Installing NPcap...");

            try
            {
                // Start throws if the user cancels the elevation prompt or the file is missing;
                // the empty catch lets the dependency check report the failure instead.
                using (var process = new Process { StartInfo = CreateNPcapProcess() })
                {
                    process.Start();
                    process.WaitForExit();
                }
            }
            catch { }
            finally
            {
                // Runs on success and on failure alike, and removes the "Installing" message.
                Console.Clear();
            }
        }

        public static void LaunchVCppInstaller()
        {
            Console.WriteLine("Installing Visual C++ Redistributable Packages for Visual Studio 2013...");

            try
            {
                using (var process = new Process { StartInfo = CreateVCppProcess() })
                {
                    process.Start();
                    process.WaitForExit();
                }
            }
            catch { }
            finally
            {
                Console.Clear();
            }
        }

        /// <summary>
        /// The Npcap installer's silent-install options. When the reported OS version is below 6.2,
        /// " /prior_driver=yes" is added, so the string ends "/winpcap_mode=no /prior_driver=yes";
        /// otherwise it ends at "/winpcap_mode=no".
        /// </summary>
        private static readonly string WinPcapArguments =
            "/S " +
            "/npf_startup=yes " +
            "/loopback_support=no " +
            "/dlt_null=no " +
            "/dot11_support=yes " +
            "/vlan_support=yes " +
            "/winpcap_mode=no" +
            (
                Environment.OSVersion.Version >= new Version(6, 2) ?
                    "" :
                    " /prior_driver=yes"
            );
    }
}
