using System.Globalization;
using System.Net.Mail;
using System.Windows.Controls;

namespace ValteMex.FreeTools.Common.EulaForm.ValidationRules
{
    /// <summary>
    /// WPF validation rule that accepts any text System.Net.Mail.MailAddress can parse, for example
    /// "a@b", and rejects text it cannot parse, such as "ab".
    /// </summary>
    internal class EmailAddressRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                // Empty or malformed text makes the constructor throw, and a null value throws in
                // ToString. All of these land in the catch and return the same message.
                new MailAddress(value.ToString());
            }
            catch (System.Exception)
            {
                return new ValidationResult(false, "Please enter a valid email address.");
            }
            return new ValidationResult(true, null);
        }
    }
}
