/*
 * Keeps a TextField's placeholder styling current by calling the non-public
 * UpdatePlaceholderClassList method of TextInputBaseField<string> through reflection whenever the
 * field gains or loses focus, changes value or changes geometry.
 */
using System.Reflection;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements
{
    public static class TextFieldBugfixAttachment
    {
        private static readonly MethodInfo UpdatePlaceholderClassListMethod;

        /// <summary>
        /// The method lookup happens once, for all fields.
        /// </summary>
        static TextFieldBugfixAttachment()
        {
            UpdatePlaceholderClassListMethod = typeof(TextInputBaseField<string>).GetMethod(
                "UpdatePlaceholderClassList", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public static void Attach(TextField textField)
        {
            textField.RegisterCallback<FocusInEvent>(_ => RefreshPlaceholderClass(textField));
            textField.RegisterCallback<FocusOutEvent>(_ => RefreshPlaceholderClass(textField));
            textField.RegisterValueChangedCallback(_ => RefreshPlaceholderClass(textField));
            textField.RegisterCallback<GeometryChangedEvent>(_ => RefreshPlaceholderClass(textField));
        }
        
        private static void RefreshPlaceholderClass(TextField textField)
        {
            // Fields not attached to a panel are skipped.
            if (textField?.panel is null)
                return;

            // The one-element array passes a single null argument.
            UpdatePlaceholderClassListMethod.Invoke(textField, new object[1]);
        }
    }
}
