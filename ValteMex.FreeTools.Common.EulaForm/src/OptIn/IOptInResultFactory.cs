/*
 * Internal factory that builds opt-in results, with or without an error message.
 */
namespace ValteMex.FreeTools.Common.EulaForm.OptIn
{
    internal interface IOptInResultFactory
    {
        IOptInResult Create(bool success);

        IOptInResult Create(bool success, string errorMessage);
    }
}
