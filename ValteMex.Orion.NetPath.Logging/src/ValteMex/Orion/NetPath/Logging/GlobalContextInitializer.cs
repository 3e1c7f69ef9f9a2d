/*
 * Publishes the given assembly's version, full name and image runtime version as log4net global
 * context properties, shared by every thread's log events.
 */
using System.Reflection;
using log4net;

namespace ValteMex.Orion.NetPath.Logging {
    internal static class GlobalContextInitializer
    {
        internal static void SetProperties(Assembly entryAssembly)
        {
            var assemblyVersion = entryAssembly.GetName().Version;
            GlobalContext.Properties["Assembly.Version"] = assemblyVersion.ToString();
            GlobalContext.Properties["Assembly.Version.Short"] = $"{assemblyVersion.Major}_{assemblyVersion.Minor}";
            GlobalContext.Properties["Assembly.FullName"] = entryAssembly.FullName;
            GlobalContext.Properties["Runtime.Version"] = entryAssembly.ImageRuntimeVersion;
        }
    }
}
