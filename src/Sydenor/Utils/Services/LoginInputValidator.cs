/*
 * Sets up the login form checks: the constructor registers, per field key, an ordered list of
 * conditions, and each condition tests a value and carries a function that gives its error text.
 * The email field is checked for emptiness first and then against a simple address pattern; the
 * password field only for emptiness.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Sydenor.Utils.Services
{
    /// <summary>
    /// Checks the login form: "email" must be a filled-in e-mail address, "password" must be filled in.
    /// </summary>
    public class LoginInputValidator : InputValidator
    {
        private static readonly Regex EmailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        public LoginInputValidator()
        {
            Cumulate = false;

            AddValidation("email", new List<Condition>
            {
                new ConditionNotEmpty(() => I18n.Other.Get("loginEmailEmptyError")),
                new ConditionEmail(() => I18n.Other.Get("loginEmailInvalidError"))
            });
            AddValidation("password", new List<Condition>
            {
                new ConditionNotEmpty(() => I18n.Other.Get("loginPasswordEmptyError"))
            });
        }

        private class ConditionNotEmpty : ConditionWithDynamicErrorMessage
        {
            public ConditionNotEmpty(Func<string> getErrorMessageFunc) : base(getErrorMessageFunc)
            {
            }

            /// <summary>
            /// The value is cast to string, so any other type throws here; null and "" both fail
            /// the check.
            /// </summary>
            public override bool Validate(object value) => !string.IsNullOrEmpty((string)value);
        }

        private class ConditionEmail : ConditionWithDynamicErrorMessage
        {
            public ConditionEmail(Func<string> getErrorMessageFunc) : base(getErrorMessageFunc)
            {
            }

            public override bool Validate(object value) => EmailRegex.IsMatch((string)value);
        }
    }
}
