/*
 * Float field that shows a non-pickable unit label inside its text input and formats its value
 * with zero to three optional decimal places. Setting MaxPrecision rewrites the current value
 * without notification, so the shown text takes the new format.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.TextFields
{
    [UxmlElement]
    public partial class UnitFloatField : FloatField
    {
        private string unitText;
        private Label unitLabel;
        private int precision = 1;
        
        [UxmlAttribute]
        public string Unit
        {
            get => unitText;
            set
            {
                unitText = value;
                unitLabel.text = unitText;
            }
        }

        [UxmlAttribute]
        public int MaxPrecision
        {
            get => precision;
            set
            {
                // Values outside 0..3 are clamped, e.g. 5 becomes 3, so this setter never leads to
                // the default branch of ValueToString.
                precision = Mathf.Clamp(value, 0, 3);
                SetValueWithoutNotify(this.value);
            }
        }
        public UnitFloatField()
        {
            var input = this.Q<TextInputBase>();
            input.style.overflow = Overflow.Visible;
            var inputElement = (VisualElement)input.Q<TextElement>();
            inputElement.AddToClassList("regular14");
            inputElement.AddToClassList("default");
            unitLabel = new Label();
            // Ignoring picking keeps the label from becoming the target of pointer events.
            unitLabel.pickingMode = PickingMode.Ignore;
            unitLabel.AddToClassList("regular14");
            unitLabel.AddToClassList("muted");
            input.Add(unitLabel);
            var warningIcon = new VisualElement();
            warningIcon.AddToClassList("warning-icon");
            this.Add(warningIcon);
        }

        /// <summary>
        /// '#' placeholders drop trailing zeros: with precision 2, 3.10 shows as 3.1 and 3.00 as 3.
        /// </summary>
        protected override string ValueToString(float value)
        {
            return precision switch
            {
                0 => $"{value:0}",
                1 => $"{value:0.#}",
                2 => $"{value:0.##}",
                3 => $"{value:0.###}",
                _ => value.ToString()
            };
        }
    }
}
