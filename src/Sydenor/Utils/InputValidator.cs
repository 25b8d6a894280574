/*
 * Validates named text fields against lists of Condition objects that are registered beforehand.
 * Validate trims the value, runs the conditions in order and stores the failure messages joined by
 * newlines, which GetErrorMessage then returns. When Cumulate is false, validation stops at the
 * first failure. An input must be registered before it is validated, or validation throws.
 */
using System.Collections.Generic;

namespace Sydenor.Utils {

    public class InputValidator
    {
        public void AddValidation(string inputName, List<Condition> conditions) {
            // Dictionary.Add throws if the same name is registered twice.
            inputData.Add(inputName, new InputFieldValidationData(conditions));
        }

        /// <summary>
        /// Does nothing for a name that is not registered, and resets that field's stored message.
        /// </summary>
        protected void UpdateValidation(string inputName, List<Condition> conditions) {
            if (inputData.ContainsKey(inputName)) {
                inputData[inputName] = new InputFieldValidationData(conditions);
            }
        }
        
        /// <summary>
        /// Throws for a name that is not registered. Gives null when the last validation passed or
        /// none has run.
        /// </summary>
        public string GetErrorMessage(string inputName) => inputData[inputName].message;

        public bool Validate(KeyValuePair<string, string> input) => Validate(input.Key, input.Value);

        public bool Validate(string inputName, string value) {
            if (!inputData.ContainsKey(inputName) || inputData[inputName] == null) {
                throw new System.Exception("form validator tries to validate unregistered input");
            }
            // A null value throws here.
            value = value.Trim();
            var success = true;
            inputData[inputName].message = null;
            foreach (var condition in inputData[inputName].conditions)
            {
                if (!condition.Validate(value))
                {
                    // Appending to a null string in C# acts as appending to an empty one, so the
                    // first message starts clean.
                    inputData[inputName].message += condition.GetErrorMessage() + System.Environment.NewLine;
                    success = false;
                    if (!Cumulate) break;
                }
            }
            if (inputData[inputName].message != null) {
                // Removes the trailing newline left by the last message.
                inputData[inputName].message = inputData[inputName].message.Trim();
            }
            return success;
        }
        
        public bool ValidateAll(IDictionary<string, string> inputs)
        {
            var result = true;
            foreach (var input in inputs) {
                // Uses &= rather than a short-circuit operator, so every input is validated and
                // its message updated even after an earlier failure.
                result &= Validate(input);
            }
            return result;
        }

        public void Clear() {
            // Clears the messages but keeps the registrations.
            foreach (var input in new List<string>(inputData.Keys))
                inputData[input].message = null;
        }

        /// <summary>
        /// When true, the default, every failing condition adds its message.
        /// </summary>
        protected bool Cumulate { get; set; } = true;

        private class InputFieldValidationData
        {
            public string message;
            
            public readonly List<Condition> conditions;

            public InputFieldValidationData(List<Condition> conditions)
            {
                this.conditions = conditions;
            }
        }

        private readonly Dictionary<string, InputFieldValidationData> inputData = new ();

    }

}
