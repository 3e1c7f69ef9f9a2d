/*
 * Supplies a read-only auth token and URL as strings.
 */
namespace ValteMex.FreeTools.Common.EulaForm.OptIn.SalesForce
{
    public interface ISalesForceConfigurationProvider
    {
        string AuthToken { get; }

        string Url { get; }
    }
}
