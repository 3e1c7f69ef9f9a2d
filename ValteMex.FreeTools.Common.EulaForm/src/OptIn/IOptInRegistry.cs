/*
 * Keyed store access that reads booleans or strings with a fallback default, and writes values of
 * any type.
 */
namespace ValteMex.FreeTools.Common.EulaForm.OptIn
{
    public interface IOptInRegistry
    {
        bool GetBoolean(string key);

        string GetString(string key, string defaultValue);

        void Set(string key, object value);
    }
}
