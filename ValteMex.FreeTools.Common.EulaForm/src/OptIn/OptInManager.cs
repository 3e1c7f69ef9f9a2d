using System;
using System.Configuration;

namespace ValteMex.FreeTools.Common.EulaForm.OptIn
{
    /// <summary>
    /// Tracks two persisted flags, opted-in and skipped, and derives from them whether the opt-in
    /// dialog still needs to be shown. Every property access reads or writes the registry directly,
    /// with no caching, and each flag's value name is the property's own name.
    /// </summary>
    public class OptInManager : IOptInManager
    {
        private IOptInRegistry registry;

        public OptInManager(IOptInRegistry registry)
        {
            this.registry = registry;
            InitializeConfiguration();
        }

        private void InitializeConfiguration()
        {
            var configpath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"YourConfigFileName.config");
            var configFile = new ExeConfigurationFileMap() { ExeConfigFilename = configpath };
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
        }

        public bool HasUserOptedIn
        {
            get
            {
                // nameof keeps the stored value name in step with the property name.
                return registry.GetBoolean(nameof(HasUserOptedIn));
            }
            set
            {
                registry.Set(nameof(HasUserOptedIn), value);
            }
        }

        public bool HasUserSkippedOptIn
        {
            get
            {
                return registry.GetBoolean(nameof(HasUserSkippedOptIn));
            }
            set
            {
                registry.Set(nameof(HasUserSkippedOptIn), value);
            }
        }

        public bool ShouldShowOptInDialog
        {
            get
            {
                // The result is true only when both flags are false; for example, opted-in false
                // with skipped true gives false.
                return HasUserOptedIn == false && HasUserSkippedOptIn == false;
            }
        }
    }
}
