using ValteMex.Orion.NetPath.Logging;
using Xunit;

namespace TraceNG.Tests.Logging
{
    public class LogTests
    {
        [Fact]
        public void ErrorCodeFromIntCarriesTheCode()
        {
            Assert.Equal(42, 42.From().CodeNumber);
        }
    }
}
