/*
 * Supplies the numeric codes for general failures in licensing, logging, the business-layer plugin
 * and extension helpers, numbered 0 through 10 and reached via Codes.General.
 */
namespace ValteMex.NetPath.Shared.ErrorCodes.CodeDefinitions
{
    public class General
    {
        internal General()
        {
        }

        /// <summary>
        /// Numbering starts at 0, so 0 from this set identifies a license exception rather than the
        /// absence of an error.
        /// </summary>
        public int LicenseException { get { return 0; } }
        public int FailedToDumpLicenseInformation { get { return 1; } }
        public int NetPathBusinessLayerProxyConnectionFailed { get { return 2; } }
        public int LogHelperUnableToDeleteLogFile { get { return 3; } }
        public int LogHelperUnableToFindPollerConfigFile { get { return 4; } }
        public int NetPathBusinessLayerPluginFailed { get { return 5; } }
        public int NetPathBusinessLayerPluginFailedWhenGeneratingCertificate { get { return 6; } }
        public int NetPathBusinessLayerPluginUnhandledException { get { return 7; } }
        public int ObjectExtensionIfConditionFailed { get { return 8; } }
        public int ObjectExtensionToFailed { get { return 9; } }
        public int StringExtensionsFailed { get { return 10; } }
    }
}
