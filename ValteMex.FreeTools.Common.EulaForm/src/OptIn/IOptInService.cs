/*
 * Sends an opt-in record asynchronously and yields a result reporting success or an error.
 */
using System.Threading.Tasks;

namespace ValteMex.FreeTools.Common.EulaForm.OptIn
{
    public interface IOptInService
    {
        Task<IOptInResult> SendAsync(IOptIn optIn);
    }
}
