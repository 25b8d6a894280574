/*
 * Validation rules for text input. Condition holds a fixed error message, while
 * ConditionWithDynamicErrorMessage asks a function for the message each time it is needed.
 * ConditionEqual and ConditionRange cast the value they are given to string, so a value of another
 * type throws. Their comparands are read through functions at the moment of validation, so changed
 * bounds or targets take effect without rebuilding the condition.
 */
using System;
using SydenorLib.Utils;

namespace Sydenor.Utils
{

    public abstract class Condition
    {

        public abstract bool Validate(object value);

        public virtual string GetErrorMessage()
        {
            return message;
        }

        protected Condition(string message = "")
        {
            this.message = message;
        }

        private readonly string message;
    }

    public class ConditionEqual : Condition
    {

        public ConditionEqual(Func<string> getStringToCompare, string message)
        :
        base(message)
        {
            this.getStringToCompare = getStringToCompare;
        }

        /// <summary>
        /// Uses ordinal string equality against the string the function returns at call time.
        /// </summary>
        public override bool Validate(object value) => getStringToCompare.Invoke() == (string)value;
        
        private readonly Func<string> getStringToCompare;

    }

    public class ConditionRange : ConditionWithDynamicErrorMessage
    {
        public ConditionRange(double from, double to, Func<string> getErrorMessageFunc) :
            base(getErrorMessageFunc)
        {
            // Fixed bounds are wrapped in functions so that both constructors share a single
            // validation path.
            this.getValueFrom = () => from;
            this.getValueTo = () => to;
        }

        public ConditionRange(Func<double> getValueFrom, Func<double> getValueTo, Func<string> getErrorMessageFunc)
        :
        base(getErrorMessageFunc)
        {
            this.getValueFrom = getValueFrom;
            this.getValueTo = getValueTo;
        }
        
        public override bool Validate(object value)
        {
            // Text that cannot be parsed fails the check instead of throwing.
            if (!ParserUtils.TryParseDouble((string)value, out var result))
                return false;
            // Both bounds are inclusive: a range of 1 to 10 accepts "1" and "10".
            return getValueFrom.Invoke() <= result && result <= getValueTo.Invoke();
        }

        private readonly Func<double> getValueFrom;
        
        private readonly Func<double> getValueTo;

    }

    public abstract class ConditionWithDynamicErrorMessage : Condition
    {
        protected ConditionWithDynamicErrorMessage(Func<string> getErrorMessageFunc) :
            base("")
        {
            // The null check at construction means GetErrorMessage can invoke the function without
            // checking it first.
            if (getErrorMessageFunc == null) throw new ArgumentNullException("Missing error message function");
            this.getErrorMessageFunc = getErrorMessageFunc;
        }

        public override string GetErrorMessage()
        {
            return getErrorMessageFunc.Invoke();
        }

        private readonly Func<string> getErrorMessageFunc;

    }

}
