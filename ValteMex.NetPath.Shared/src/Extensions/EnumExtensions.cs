/*
 * Uses reflection to find the first attribute of type TAttribute on an enum member's field, or
 * default if there is none. A numeric value with no named member throws.
 */
using System;
using System.Linq;

namespace ValteMex.NetPath.Shared.Extensions
{
    public static class EnumExtensions
    {
        public static TAttribute GetAttribute<TAttribute>(this Enum value)
        {
            Type type = value.GetType();
            string name = Enum.GetName(type, value);
            return type.GetField(name)
                .GetCustomAttributes(false)
                .OfType<TAttribute>()
                .FirstOrDefault();
        }
    }
}
