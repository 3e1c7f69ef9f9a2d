/*
 * Shows the EULA window with a logo read from an embedded assembly resource and reports whether
 * the user accepted. The constructor passes the window a deferred lookup, which the window runs
 * once while it is being built, so the resource search happens inside the window's constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ValteMex.FreeTools.Common.EulaForm.Forms;

namespace ValteMex.FreeTools.Common.EulaForm
{
    public class EulaFormRunner
    {
        private readonly EulaWindow dlg;
        private const string DefaultLogoEmbeddedResourceName = "images.Logo.png";
        public EulaFormRunner(Type targetType, string embeddedResourceName)
        {
            // The lambda captures the type and name, and the window calls it once to get the logo
            // stream.
            dlg = new EulaWindow(() => GetFromResources(targetType, embeddedResourceName));
        }

        /// <summary>
        /// Looks up the default logo name in this library's own assembly.
        /// </summary>
        public EulaFormRunner() : this(typeof(EulaFormRunner), DefaultLogoEmbeddedResourceName) {}

        public bool PromtUserToAgreeEula()
        {
            // ShowDialog returns bool?, so a null or false result both count as not accepted.
            return dlg.ShowDialog() == true;
        }

        private Stream GetFromResources(Type targetType, string embeddedResourceName)
        {
            // Picks the first manifest resource name that contains the given text, ignoring case;
            // for example, a full name ending in images.Logo.png matches the default.
            var nameFromManifestResourceNames =
                    targetType.Assembly.GetManifestResourceNames()
                              .FirstOrDefault(n => n.IndexOf(embeddedResourceName, StringComparison.InvariantCultureIgnoreCase) > -1);
            return targetType.Assembly.GetManifestResourceStream(nameFromManifestResourceNames);
        }
    }
}
