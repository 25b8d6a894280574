/*
 * Holds an inclusive range and a fallback value, and substitutes the fallback for any value
 * outside the range.
 */
using System;

namespace Sydenor.Backend.Utils
{
    public class MinMaxDefault<T>
        where T : IComparable<T>
    {
        public readonly T Min;
        public readonly T Max;
        public readonly T Default;

        public MinMaxDefault(T min, T max, T def)
        {
            Min = min;
            Max = max;
            Default = def;
        }

        public bool IsValid(T value)
        {
            // Both ends are inclusive; Min is not checked against Max, so an inverted range
            // accepts nothing and GetValidOrDefault then returns Default.
            return value.CompareTo(Min) >= 0 && value.CompareTo(Max) <= 0;
        }

        public T GetValidOrDefault(T value)
        {
            return IsValid(value) ? value : Default;
        }
    }
}
