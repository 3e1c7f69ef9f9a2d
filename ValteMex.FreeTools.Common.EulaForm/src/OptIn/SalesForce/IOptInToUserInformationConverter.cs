/*
 * Internal mapping from an opt-in record to a UserInformation object.
 */
namespace ValteMex.FreeTools.Common.EulaForm.OptIn.SalesForce
{
    internal interface IOptInToUserInformationConverter
    {
        UserInformation convert(IOptIn optIn);
    }
}
