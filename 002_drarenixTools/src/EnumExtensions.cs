/*
 * Returns an enum value's DescriptionAttribute text, falling back to its name.
 */
using System;
using System.ComponentModel;

namespace drarenix.Tools;

public static class EnumExtensions
{
    public static string Description(this Enum value)
    {
        // Combined flags or undefined numbers format as "A, B" or "5", match no field and yield an
        // empty string.
        System.Reflection.FieldInfo? field = value.GetType().GetField(value.ToString());
        if(field == null)
        {
            return string.Empty;
        }

        if(field.GetCustomAttributes(typeof(DescriptionAttribute), false) is DescriptionAttribute[] {Length: > 0} attributes)
        {
            return attributes[0].Description;
        }

        return value.ToString();
    }
}
