/*
 * Holds a success flag and an optional error message, both fixed at construction; the one-argument
 * constructor leaves ErrorMessage null.
 */
namespace ValteMex.FreeTools.Common.EulaForm.OptIn
{
    internal sealed class OptInResult : IOptInResult
    {
        public OptInResult(bool success)
        {
            Success = success;
        }

        public OptInResult(bool success, string errorMessage)
        {
            Success = success;
            ErrorMessage = errorMessage;
        }

        public bool Success { get; }

        public string ErrorMessage { get; }
    }
}
