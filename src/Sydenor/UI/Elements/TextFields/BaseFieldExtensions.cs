/*
 * Adds submit, length-limit and clamping behaviour to UI Toolkit fields. The submit helpers turn
 * certain events into a synthetic ChangeEvent: Enter in the inner text element (plus Tab for the
 * global-click variant), focus loss, or a pointer press outside the focused field. In that event
 * the previous and new values are both the current value, and ApplyMinMax clamps alongside it.
 * SetMinMax stores bounds as a float tuple in userData, which ApplyMinMax reads back, so it
 * replaces any other userData. The max-length helper trims text after each change and restores the
 * caret.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.TextFields
{
    public static class BaseFieldExtensions
    {
        public static void RegisterSubmitCallback<T>(this BaseField<T> field, Action<ChangeEvent<T>> callback)
        {
            // Set when Enter submitted and blurred the field, so the FocusOut that follows does
            // not invoke the callback a second time.
            var submittedOnKey = false;
            // If there is no unity-text-input child or no TextElement inside it, the key handler
            // is not registered, while the focus-out handler still is.
            field.Q("unity-text-input")?.Q<TextElement>()?.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode != KeyCode.KeypadEnter && evt.keyCode != KeyCode.Return)
                {
                    return;
                }
                field.ApplyMinMax();
                // Previous and new value are identical, so handlers cannot see what changed from
                // the event itself.
                var changeEvent = ChangeEvent<T>.GetPooled(field.value, field.value);
                changeEvent.target = field;
                callback?.Invoke(changeEvent);
                submittedOnKey = true;
                // Blur raises FocusOut, which finds submittedOnKey set and clears it instead of
                // submitting again.
                field.Blur();
                evt.StopPropagation();
            });
            field.RegisterCallback<FocusOutEvent>(_ =>
            {
                if (submittedOnKey)
                {
                    submittedOnKey = false;
                    return;
                }
                field.ApplyMinMax();
                var changeEvent = ChangeEvent<T>.GetPooled(field.value, field.value);
                changeEvent.target = field;
                field.Blur();
                callback?.Invoke(changeEvent);
            });
        }
        
        
        public static void RegisterSubmitOnGlobalClick<T>(this BaseField<T> field, VisualElement root, Action<ChangeEvent<T>> callback)
        {
            field.Q("unity-text-input")?.Q<TextElement>()?.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Tab also submits here, and the field is not blurred by this handler.
                if (evt.keyCode != KeyCode.KeypadEnter && evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.Tab)
                {
                    return;
                }
                var changeEvent = ChangeEvent<T>.GetPooled(field.value, field.value);
                changeEvent.target = field;
                field.ApplyMinMax();
                callback?.Invoke(changeEvent);
                evt.StopPropagation();
            });
            
            // Registered on root in the trickle-down phase, so it runs before the pressed element
            // handles the event.
            root.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Acts only while this field holds focus.
                if (field.focusController?.focusedElement != field)
                {
                    return;
                }

                if (!field.worldBound.Contains(evt.position))
                {
                    var changeEvent = ChangeEvent<T>.GetPooled(field.value, field.value);
                    changeEvent.target = field;
                    field.ApplyMinMax();
                    callback?.Invoke(changeEvent);
                    field.Blur();
                    // After submitting and blurring, the element under the pointer is picked and
                    // sent a ClickEvent, which the using block disposes after dispatch.
                    var panelHandler = root.panel?.Pick(evt.position);
                    if (panelHandler != null)
                    {
                        using (var clickEvent = new ClickEvent { target = panelHandler })
                        {
                            panelHandler.SendEvent(clickEvent);
                        }
                    }
                }
            }, TrickleDown.TrickleDown);
        }
        
        public static void RegisterValueChangedCallbackWithMaxLength<T>(this BaseField<T> field, Action<string> callback, int maxLength = -1)
        {
            // Guards the handler against re-entry while it rewrites the field's value.
            var isProcessing = false;
            field.RegisterCallback<ChangeEvent<T>>(evt =>
            {
                // Fields other than TextField are ignored, so for them the callback never runs.
                if (isProcessing || field is not TextField textField) return;

                if (evt.newValue?.ToString() is not { } newValue)
                {
                    return;
                }
                var previousValue = evt.previousValue?.ToString() ?? "";
                
                isProcessing = true;
                var cursorPosition = textField.cursorIndex;
                var selectIndex = textField.selectIndex;
                
                // Three cases when the text is too long. Text appended to the old value is cut to
                // maxLength. When the old value already filled the limit, the edit is rejected and
                // the old value restored. Any other edit is cut to maxLength.
                if (maxLength > 0 && newValue.Length > maxLength)
                {
                    if (newValue.StartsWith(previousValue) && newValue.Length > previousValue.Length)
                    {
                        newValue = newValue.Substring(0, maxLength);
                        textField.SetValueWithoutNotify(newValue);
                        cursorPosition = Mathf.Min(cursorPosition, newValue.Length);
                        selectIndex = Mathf.Min(selectIndex, newValue.Length);
                    }else if (previousValue.Length == maxLength)
                    {
                        textField.SetValueWithoutNotify(previousValue);
                        // The caret moves back by the number of extra characters, clamped into the
                        // old text: maxLength 5, old "abcde", new "abXcde", caret 3 gives 3 - (6 -
                        // 5) = 2.
                        selectIndex = cursorPosition = Math.Clamp(cursorPosition - (newValue.Length - previousValue.Length), 0 , previousValue.Length - 1);
                        newValue = previousValue;
                    }
                    else
                    {
                        newValue = newValue.Substring(0, maxLength);
                        textField.SetValueWithoutNotify(newValue);
                        cursorPosition = Mathf.Min(cursorPosition, newValue.Length);
                        selectIndex = Mathf.Min(selectIndex, newValue.Length);
                    }
                    
                    
                    textField.cursorIndex = cursorPosition;
                    textField.selectIndex = selectIndex;
                }
                
                isProcessing = false;
                // Receives the final text, trimmed, restored or unchanged.
                callback?.Invoke(newValue);
            });
        }
        
        public static void SetMinMax<T>(this BaseField<T> field, float min, float max)
        {
            // Only FloatField and IntegerField accept bounds; any other field only logs a warning.
            if (field is FloatField or IntegerField)
            {
                field.userData = (min, max);
            }
            else
            {
                Debug.LogWarning($"SetMinMax is only applicable to FloatField and IntegerField. {field.GetType().Name} is not supported.");
            }
        }
        
        private static void ApplyMinMax<T>(this BaseField<T> field)
        {
            // Without a tuple of exactly two floats in userData, nothing is clamped.
            if (field.userData is not System.Runtime.CompilerServices.ITuple { Length: 2 } tuple || tuple[0] is not float min || tuple[1] is not float max)
            {
                return;
            }

            if (field is FloatField floatField)
            {
                var value = floatField.value;
                var clamped = Mathf.Clamp(value, min, max);
                if (!Mathf.Approximately(value, clamped))
                {
                    floatField.SetValueWithoutNotify(clamped);
                }
            }
            else if (field is IntegerField intField)
            {
                var value = intField.value;
                // Integer bounds are rounded, so min 0.6 and max 9.4 clamp to 1..9.
                var clamped = Mathf.Clamp(value, Mathf.RoundToInt(min), Mathf.RoundToInt(max));
                if (value != clamped)
                {
                    intField.SetValueWithoutNotify(clamped);
                }
            }
        }
    }
}
