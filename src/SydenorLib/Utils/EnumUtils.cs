using System;
using System.ComponentModel;
using System.Reflection;

namespace SydenorLib.Utils
{
    public static class EnumUtils<T> where T : struct, Enum
    {
        /// <summary>The value's <see cref="DescriptionAttribute"/> text, or its name when it has none.</summary>
        public static string GetDescriptionFromEnumValue(T value)
        {
            var name = value.ToString();
            return typeof(T).GetField(name)?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        }
    }
}
