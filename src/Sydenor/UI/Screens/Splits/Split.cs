/*
 * Wraps one split row from a UI template. It forwards the row's text, distance, focus and remove
 * interactions as C# events and does not write to the model itself. The distance field shows the
 * split's position relative to a start distance, not its absolute distance on the route. The
 * constructor and Update push model values into the fields without raising change events. They
 * also toggle the row's warning and selected styles.
 */
using System;
using Sydenor.Backend.AR.Object;
using Sydenor.UI.Elements.Utils;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Splits {
    public class Split : TemplateManagementScript {
        public event Action Remove;
        public event Action<bool> OnFocus;
        public event Action<string> TextChanged;
        public event Action<float> DistanceChanged;
        
        /// <summary>
        /// Set once in the constructor; Update's model parameter does not replace it, so UpdateName
        /// always reads this instance.
        /// </summary>
        private readonly ARSplitModel model;
        private Button removeButton;
        private TextField textField;
        private FloatField distanceField;

        public Guid Id { get; private set; }
        
        public Split(VisualElement root, ARSplitModel model, float startDistance, bool valid, bool selected) : base(root) {
            this.model = model;
            textField = root.Q<TextField>("TextField");
            removeButton = root.Q<Button>("RemoveButton");
            distanceField = root.Q<FloatField>("DistanceField");
            
            Id = model.Id;
            // Subscribers receive the raw typed text on every change and must write it back to the
            // model themselves.
            textField.RegisterValueChangedCallback((ChangeEvent<string> evt) => {TextChanged?.Invoke(evt.newValue);});
            textField.RegisterCallback<FocusInEvent>((_) => OnFocus?.Invoke(true));
            // Only Return or keypad Enter ends editing: listeners are told focus was lost, then
            // the field is blurred.
            textField.RegisterCallback<KeyUpEvent>((KeyUpEvent e) => {
                if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
                OnFocus?.Invoke(false);
                textField.Blur();
            });
            textField.SetValueWithoutNotify(model.Text);
            removeButton.clickable.clicked += () => Remove?.Invoke();
            
            distanceField.RegisterValueChangedCallback(evt => DistanceChanged?.Invoke(evt.newValue));
            distanceField.RegisterCallback<FocusInEvent>(_ => OnFocus?.Invoke(true));
            // The field shows the offset from startDistance: a split at DistanceOnRoute 1500 with
            // startDistance 1000 shows 500, and DistanceChanged later reports values on that same
            // relative scale.
            distanceField.SetValueWithoutNotify(model.DistanceOnRoute - startDistance);
            
            SetWarning(!valid);
            SetSelected(selected);
        }

        public void Update(ARSplitModel model, float startDistance, bool valid, bool selected) {
            // Writing only on a difference, and without notification, keeps a refresh from
            // disturbing the text or echoing TextChanged back to listeners.
            if (textField.value != model.Text) {
                textField.SetValueWithoutNotify(model.Text);
            }
            
            // The relative value is compared as an exact float.
            if (distanceField.value != model.DistanceOnRoute - startDistance) {
                distanceField.SetValueWithoutNotify(model.DistanceOnRoute - startDistance);
            }
            
            SetWarning(!valid);
            SetSelected(selected);
        }

        public void Focus() {
            textField.Focus();
        }

        /// <summary>
        /// Restores the text from the model captured at construction.
        /// </summary>
        public void UpdateName() {
            textField.SetValueWithoutNotify(model.Text);
        }

        /// <summary>
        /// Both style toggles act on the child named "Split" inside Root, not on Root itself.
        /// </summary>
        private void SetWarning(bool warning) {
            Root.Q("Split").SetClass("warning", warning);
        }

        private void SetSelected(bool selected) {
            Root.Q("Split").SetClass("selected", selected);
        }
    }
}
