/*
 * Reads typed values out of a list of name/value pairs, using the constant names below as keys.
 * The lookup ignores case, and a null list or a missing name yields the supplied default.
 */
using System.Collections.Generic;
using System;
using static ValteMex.NetPath.Shared.EndpointServicePropertiesConst;

namespace ValteMex.NetPath.Shared
{
    public class EndpointServicePropertiesConst
    {
        public const String PcapRecordingEnabled = "PcapRecordingEnabled";
        public const String AdditionalEndpoints = "AdditionalEndpoints";
    }

    public static class EndpointServicePropertiesExtensions
    {
        public static T Get<T>(this List<KeyValuePair<String, Object>> self, String propertyName, T defaultVal)
        {
            if (self == null)
                return defaultVal;
            var index = self.FindIndex(n => n.Key.Equals(propertyName, StringComparison.InvariantCultureIgnoreCase));
            // Only the first matching pair is used. Convert.ChangeType can throw when the stored
            // value cannot become T.
            return index >= 0 ? (T) Convert.ChangeType(self[index].Value, typeof(T)) : defaultVal;
        }
    }
}
