/*
 * Contract for an opt-in record whose only member is a settable email address.
 */
namespace ValteMex.FreeTools.Common.EulaForm.OptIn
{
    public interface IOptIn
    {
        string EmailAddress { get; set; }
    }
}
