/*
 * Reports whether an application is installed by opening each of three uninstall and
 * installer-dependency keys under HKEY_LOCAL_MACHINE and letting the supplied check decide whether
 * that key matches.
 */
using System.Linq;
using Microsoft.Win32;

namespace ValteMex.FreeTools.TracerouteNG.Dependencies
{
	public static class ApplicationDetector
	{
		private static readonly string[] registryKeys = new[] { "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "SOFTWARE\\Classes\\Installer\\Dependencies" };

		static bool CheckApplication(string registryKey, IRegisterCheckMode checkNode)
		{
			// A missing key gives null, which counts as no match rather than an error.
			var key = Registry.LocalMachine.OpenSubKey(registryKey);
			if (key != null)
			{
				// The key is closed whether or not it matches.
				try
				{
					if (checkNode.Check(key))
						return true;
				}
				finally
				{
					key.Close();
				}
			}

			return false;
		}

		public static bool IsApplicationInstalled(IRegisterCheckMode checkNode)
		{
			// Any stops at the first key that matches, so later keys are neither opened nor
			// checked.
			return registryKeys.Any(key => CheckApplication(key, checkNode));
		}
	}
}
