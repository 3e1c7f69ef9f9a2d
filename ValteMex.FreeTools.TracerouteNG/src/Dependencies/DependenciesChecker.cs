/*
 * Makes sure the packet capture DLL and the x86 Visual C++ 2013 runtime are present, running the
 * bundled installers when they are not. It then checks again and records which capture driver the
 * trace client should use.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteClients;
using ValteMex.FreeTools.TracerouteNG.Dependencies.Checks;

namespace ValteMex.FreeTools.TracerouteNG.Dependencies
{
    public static class DependenciesChecker
    {
        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr LoadLibrary(string lpFileName);

        private static bool NPcapInstalled() => ApplicationDetector.IsApplicationInstalled(new StandardCheck("Npcap"));

        private static bool VC2013Installed() => ApplicationDetector.IsApplicationInstalled(new StandardCheck("Microsoft Visual C++ 2013 Redistributable (x86)", ProgramVersion.x86));

        /// <summary>
        /// Installers run first, so the checks that follow see the state after installation; false
        /// means a dependency is still missing.
        /// </summary>
        public static bool CheckAndInstallDependencies()
        {
            TryInstallDependencies();
            if (!PcapBinariesExist() || !VC2013Installed()) return false;

            // PcapType is set only after both dependencies are confirmed; WinPcap is chosen when
            // no Npcap entry is detected, even though the DLL was found.
            TraceRouteClient.PcapType = NPcapInstalled() ? PcapType.NPcap : PcapType.WinPcap;
            
            return true;
        }

        public static void TryInstallDependencies()
        {
            if (!PcapBinariesExist()) 
                InstallerWrapper.LaunchNPcapInstaller();

            if (!VC2013Installed())
                InstallerWrapper.LaunchVCppInstaller();
        }

        private static bool PcapBinariesExist()
        {
            var systemDir = Environment.SystemDirectory;
            return DllExists($@"{systemDir}\NPcap\Packet.dll");
        }

        /// <summary>
        /// LoadLibrary returns a non-zero handle only when the DLL is found and loads into this
        /// process.
        /// </summary>
        private static bool DllExists(string fileName) =>
            LoadLibrary(fileName) != IntPtr.Zero;
    }
}
