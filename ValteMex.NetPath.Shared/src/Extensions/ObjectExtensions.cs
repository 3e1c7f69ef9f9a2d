/*
 * Lenient conversion and null tests for arbitrary objects. To<T> converts through the object's
 * string form and returns the default instead of throwing when the input is null, empty,
 * unparsable or fails to convert. IfCondition swaps in an alternate value when a predicate holds.
 */
using System;
using System.ComponentModel;

namespace ValteMex.NetPath.Shared.Extensions
{
    public static class ObjectExtensions
    {
        public static T To<T>(this object targetObject, T defaultValue = default(T))
        {
            try
            {
                if (targetObject == null)
                    return defaultValue;
                var sValue = targetObject.ToString();
                // Enums parse by name or number, ignoring case. This check runs before the empty
                // test, so an empty string reaches Enum.Parse, which throws, and the default is
                // returned.
                if (typeof(T).IsEnum)
                {
                    try
                    {
                        return (T) Enum.Parse(typeof(T), sValue, true);
                    }
                    catch (Exception)
                    {
                    }
                    return defaultValue;
                }
                if (sValue.IsEmpty())
                    return defaultValue;
                return (T) TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(sValue);
            }
            catch (Exception)
            {
            }
            return defaultValue;
        }

        public static bool HasValue(this object targetObject)
        {
            return (targetObject != null && targetObject.ToString().HasValue());
        }

        /// <summary>
        /// A predicate that throws counts as false, so the original object is returned.
        /// </summary>
        public static T IfCondition<T>(this T targetObject, Func<T, bool> condition, T alternateObject)
        {
            try
            {
                if (condition(targetObject))
                    return alternateObject;
            }
            catch (Exception)
            {
            }
            return targetObject;
        }
        
        public static bool IsNull(this object targetObject)
        {
            return targetObject == null;
        }
    }
}
