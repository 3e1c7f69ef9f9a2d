namespace ValteMex.NetPath.Probing.Common.Util
{
    using System.Net;
    using System.Threading.Tasks;

    /// <summary>
    /// wrapper around System.NET.DNS class
    /// </summary>
    public interface IDnsWrapper
    {
        /// <summary>
        /// Performs a reverse DNS lookup using the Async pattern.
        /// </summary>
        /// <param name="hostNameOrAddress">An IP address in IPv4 or IPv6 format.</param>
        /// <returns>DNS host entry.</returns>
        Task<IPHostEntry> GetHostEntryAsync(string hostNameOrAddress);
    }
}
