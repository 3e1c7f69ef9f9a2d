using Xunit;

namespace TraceNG.Tests.App
{
    public class ResourceTests
    {
        /// <summary>
        /// The licence window's logo, which EulaFormRunner looks up by this name in the program's assembly.
        /// </summary>
        [Fact]
        public void LicenceLogoIsEmbeddedInTheProgram()
        {
            Assert.Contains(typeof(ValteMex.FreeTools.TracerouteNG.Program).Assembly.GetManifestResourceNames(),
                name => name.Contains("Traceroute01"));
        }
    }
}
