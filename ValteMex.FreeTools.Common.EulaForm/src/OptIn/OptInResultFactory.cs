/*
 * Builds success or failure results, with an optional error message, behind the factory interface
 * that the service receives.
 */
namespace ValteMex.FreeTools.Common.EulaForm.OptIn
{
    internal sealed class OptInResultFactory : IOptInResultFactory
    {
        public IOptInResult Create(bool success)
        {
            return new OptInResult(success);
        }

        public IOptInResult Create(bool success, string errorMessage)
        {
            return new OptInResult(success, errorMessage);
        }
    }
}
