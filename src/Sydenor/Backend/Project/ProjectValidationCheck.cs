using System;

namespace Sydenor.Backend.Project
{
    /// <summary>
    /// One measured value of <see cref="ProjectValidationReport"/> and the rule it must meet. The rule is applied to the
    /// current value on every read, so a value changed in place (a list filled later) is judged as it is now.
    /// </summary>
    public class ProjectValidationCheck<T>
    {
        private readonly Func<T, bool> rule;

        /// <summary>
        /// Bounds is only kept for display. The rule carries its own limit, so both must be changed
        /// together.
        /// </summary>
        public ProjectValidationCheck(T initialValue, Func<T, bool> rule, T bounds = default)
        {
            Value = initialValue;
            this.rule = rule;
            Bounds = bounds;
        }

        public T Value { get; private set; }

        /// <summary>The limit the value is checked against, where the rule has one (shown to the user).</summary>
        public T Bounds { get; }

        public bool IsValid => rule(Value);

        /// <returns>Whether the new value is valid.</returns>
        public bool UpdateValue(T value)
        {
            // The value is stored even when it is invalid; the return value only reports the
            // result.
            Value = value;
            return IsValid;
        }
    }
}
