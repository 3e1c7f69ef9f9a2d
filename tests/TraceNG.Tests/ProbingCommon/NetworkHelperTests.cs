/*
 * Checks DnsResolver against the system resolver for localhost and against TableDns, a wrapper
 * that counts lookups. The checks cover which forward and reverse answers, failures included, are
 * cached, and that a literal address is never looked up. It also checks ConnectWithTimeout against
 * an open and a just-closed loopback port.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ValteMex.NetPath.Probing.Common.Util;
using Xunit;

namespace TraceNG.Tests.ProbingCommon
{
    public class NetworkHelperTests
    {
        /// <summary>Answers from a table and counts the questions; a name not in it fails.</summary>
        private sealed class TableDns : IDnsWrapper
        {
            /// <summary>
            /// Counts every call, answered or failed, so tests can tell lookups from cache hits.
            /// </summary>
            public int Questions;

            public Task<IPHostEntry> GetHostEntryAsync(string hostNameOrAddress)
            {
                Questions++;
                // Any name starting with "known" gets one fixed address; anything else fails with
                // HostNotFound.
                if (hostNameOrAddress.StartsWith("known"))
                {
                    return Task.FromResult(new IPHostEntry { HostName = "known.test", AddressList = new[] { IPAddress.Parse("203.0.113.10") } });
                }
                return Task.FromException<IPHostEntry>(new SocketException((int)SocketError.HostNotFound));
            }
        }

        [Fact]
        public async Task DnsResolverResolvesLocalhostAndReverseResolvesLoopback()
        {
            var addresses = await DnsResolver.Default.GetIpHostEntryAsync("localhost", false);
            var name = await DnsResolver.Default.GetFqdnAsync(IPAddress.Loopback);

            Assert.Contains(IPAddress.Loopback, addresses);
            Assert.StartsWith("localhost", name);
        }

        [Fact]
        public async Task ForwardLookupsAreCachedFailuresAsEmptyAndAnAddressIsNeverLookedUp()
        {
            var dns = new TableDns();
            var resolver = new DnsResolver(dns);
            // Random suffixes give names that no earlier lookup could have cached.
            var known = "known-" + Guid.NewGuid().ToString("N");
            var unknown = "unknown-" + Guid.NewGuid().ToString("N");

            Assert.Equal(IPAddress.Parse("203.0.113.10"), (await resolver.GetIpHostEntryAsync(known, true)).Single());
            Assert.Equal(IPAddress.Parse("203.0.113.10"), (await resolver.GetIpHostEntryAsync(known, true)).Single());
            Assert.Empty(await resolver.GetIpHostEntryAsync(unknown, true));
            Assert.Empty(await resolver.GetIpHostEntryAsync(unknown, true));
            Assert.True(resolver.HasCachedIp(unknown));
            // Each name was asked once and answered from the cache the second time, which makes
            // two questions.
            Assert.Equal(2, dns.Questions);

            // Without the cache every call asks again; an address is its own answer.
            await resolver.GetIpHostEntryAsync(known, false);
            // A literal address comes back as itself, so only the uncached lookup above raised the
            // count to 3.
            Assert.Equal(IPAddress.Parse("203.0.113.20"), (await resolver.GetIpHostEntryAsync("203.0.113.20", true)).Single());
            Assert.Equal(3, dns.Questions);
        }

        [Fact]
        public async Task AFailedReverseLookupGivesAnEmptyNameThatIsCached()
        {
            var dns = new TableDns();
            var resolver = new DnsResolver(dns);
            // Sixteen random bytes form an IPv6 address that no earlier lookup could have cached.
            var address = new IPAddress(Guid.NewGuid().ToByteArray());

            Assert.Equal("", await resolver.GetFqdnAsync(address));
            Assert.Equal("", await resolver.GetFqdnAsync(address));
            // The failure was answered as an empty name and the repeat came from the cache, which
            // makes one question.
            Assert.Equal(1, dns.Questions);
        }

        [Fact]
        public void ConnectWithTimeoutConnectsToAnOpenLoopbackPortAndNotToAClosedOne()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system pick; the port is kept for the closed-port check below.
            var openPort = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                using (var client = new TcpClient())
                {
                    Assert.True(client.ConnectWithTimeout(IPAddress.Loopback, openPort, TimeSpan.FromSeconds(5)));
                }
            }
            finally
            {
                listener.Stop();
            }

            using (var client = new TcpClient())
            {
                // Nothing listens after Stop, so the connect is expected to return false rather
                // than throw.
                Assert.False(client.ConnectWithTimeout(IPAddress.Loopback, openPort, TimeSpan.FromSeconds(5)));
            }
        }
    }
}
