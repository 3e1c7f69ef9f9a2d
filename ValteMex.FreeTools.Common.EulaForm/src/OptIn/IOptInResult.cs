/*
 * Result returned by the opt-in service, with a success flag and error message text.
 */
namespace ValteMex.FreeTools.Common.EulaForm.OptIn
{
    public interface IOptInResult
    {
        bool Success { get; }

        string ErrorMessage { get; }
    }
}
