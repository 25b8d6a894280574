// Part of the stand-in for the Unity engine's UI Toolkit (UnityEngine.UIElements), written because Unity
// cannot run here. The controls src/ uses. Setting `value` (or TextElement.text) sends a ChangeEvent<T>
// (trickles down and bubbles) when the value changes and the element is in a panel, as Unity does;
// SetValueWithoutNotify never sends one. Typing into a field from the host = setting its value
// (UIElementsHost.Type). Internal parts carry Unity's element names and USS classes (e.g. a text field's
// "unity-text-input" holding a TextElement).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.RegisterCallback(callback);
                return true;
            }
            return false;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.UnregisterCallback(callback);
                return true;
            }
            return false;
        }
    }

    public class BindableElement : VisualElement
    {
        public string bindingPath { get; set; }
    }

    public class TemplateContainer : BindableElement
    {
        public TemplateContainer()
        {
        }

        public TemplateContainer(string templateId)
        {
            this.templateId = templateId;
        }

        public string templateId { get; }
    }

    public class TextElement : BindableElement, INotifyValueChanged<string>
    {
        public static readonly string ussClassName = "unity-text-element";
        private string currentText = string.Empty;

        public TextElement()
        {
            AddToClassList(ussClassName);
        }

        public virtual string text
        {
            get => ((INotifyValueChanged<string>)this).value;
            set => ((INotifyValueChanged<string>)this).value = value;
        }

        public bool enableRichText { get; set; } = true;

        string INotifyValueChanged<string>.value
        {
            get => currentText ?? string.Empty;
            set
            {
                if (currentText == value)
                {
                    return;
                }
                var previous = currentText;
                currentText = value;
                if (panel != null)
                {
                    using (var e = ChangeEvent<string>.GetPooled(previous, value))
                    {
                        e.target = this;
                        SendEvent(e);
                    }
                }
            }
        }

        void INotifyValueChanged<string>.SetValueWithoutNotify(string newValue)
        {
            currentText = newValue;
        }
    }

    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";

        public Label() : this(string.Empty)
        {
        }

        public Label(string text)
        {
            AddToClassList(ussClassName);
            ((INotifyValueChanged<string>)this).SetValueWithoutNotify(text);
        }
    }

    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";
        private Clickable currentClickable;

        public Button() : this(null)
        {
        }

        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => currentClickable;
            set
            {
                if (currentClickable != null && currentClickable.target == this)
                {
                    this.RemoveManipulator(currentClickable);
                }
                currentClickable = value;
                if (currentClickable != null)
                {
                    this.AddManipulator(currentClickable);
                }
            }
        }

        public event Action clicked
        {
            add
            {
                if (currentClickable == null)
                {
                    clickable = new Clickable(value);
                }
                else
                {
                    currentClickable.clicked += value;
                }
            }
            remove
            {
                if (currentClickable != null)
                {
                    currentClickable.clicked -= value;
                }
            }
        }

        public Background iconImage { get; set; }
    }

    public class Image : VisualElement
    {
        public static readonly string ussClassName = "unity-image";

        public Image()
        {
            AddToClassList(ussClassName);
        }

        public Texture image { get; set; }
    }

    public abstract class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string inputUssClassName = ussClassName + "__input";

        private string labelText;

        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList(ussClassName);
            focusable = true;
            labelElement = new Label();
            labelElement.AddToClassList(labelUssClassName);
            if (visualInput != null)
            {
                visualInput.AddToClassList(inputUssClassName);
                HierarchyInsert(0, visualInput);
            }
            this.label = label;
        }

        protected TValueType rawValue { get; set; }

        public Label labelElement { get; }

        public string label
        {
            get => labelText;
            set
            {
                labelText = value;
                ((INotifyValueChanged<string>)labelElement).SetValueWithoutNotify(value);
                if (string.IsNullOrEmpty(value))
                {
                    labelElement.RemoveFromHierarchy();
                }
                else if (labelElement.parent == null)
                {
                    HierarchyInsert(0, labelElement);
                }
            }
        }

        public virtual TValueType value
        {
            get => rawValue;
            set
            {
                var previous = rawValue;
                if (EqualityComparer<TValueType>.Default.Equals(previous, value))
                {
                    return;
                }
                SetValueWithoutNotify(value);
                if (panel != null && !EqualityComparer<TValueType>.Default.Equals(previous, rawValue))
                {
                    using (var e = ChangeEvent<TValueType>.GetPooled(previous, rawValue))
                    {
                        e.target = this;
                        SendEvent(e);
                    }
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            rawValue = newValue;
        }
    }

    public abstract class BaseBoolField : BaseField<bool>
    {
        private readonly Label textLabel = new Label();

        protected BaseBoolField(string label) : base(label, new VisualElement())
        {
            var checkmark = new VisualElement { name = "unity-checkmark" };
            ElementAt(childCount - 1).Add(checkmark);
            RegisterCallback<ClickEvent>(e =>
            {
                if (e.button == 0)
                {
                    // Only a left-button ClickEvent flips the value; Unity's toggle also flips on
                    // a keyboard submit such as Space or Enter, which does nothing here.
                    value = !value;
                }
            });
        }

        public string text
        {
            get => textLabel.text;
            set
            {
                ((INotifyValueChanged<string>)textLabel).SetValueWithoutNotify(value);
                if (textLabel.parent == null)
                {
                    HierarchyInsert(hierarchyChildren.Count, textLabel);
                }
            }
        }

        public override void SetValueWithoutNotify(bool newValue)
        {
            base.SetValueWithoutNotify(newValue);
            EnableInClassList("unity-toggle--checked", newValue);
        }
    }

    public class Toggle : BaseBoolField
    {
        public new static readonly string ussClassName = "unity-toggle";

        public Toggle() : this(null)
        {
        }

        public Toggle(string label) : base(label)
        {
            AddToClassList(ussClassName);
        }
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
    }

    internal interface ITypeable
    {
        void TypeText(string text);
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>, ITextEdition, ITypeable
    {
        public new static readonly string ussClassName = "unity-base-text-field";
        public static readonly string placeholderUssClassName = ussClassName + "__input--placeholder";

        private string currentText = string.Empty;
        private string placeholderText = string.Empty;

        public abstract class TextInputBase : VisualElement
        {
            protected TextInputBase()
            {
                name = "unity-text-input";
                AddToClassList("unity-base-text-field__input");
                textElement = new TextElement { name = "unity-text-element", focusable = true };
                HierarchyInsert(0, textElement);
            }

            internal TextElement textElement { get; }
        }

        internal sealed class TextInput : TextInputBase
        {
        }

        protected TextInputBaseField(string label) : base(label, new TextInput())
        {
            AddToClassList(ussClassName);
            delegatesFocus = true;
        }

        private TextInputBase textInput => this.Q<TextInputBase>();

        public string text
        {
            get => currentText;
            protected set
            {
                currentText = value ?? string.Empty;
                var inner = textInput?.textElement;
                if (inner != null)
                {
                    ((INotifyValueChanged<string>)inner).SetValueWithoutNotify(currentText);
                }
                UpdatePlaceholderClassList(null);
            }
        }

        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public bool isDelayed { get; set; }
        public int maxLength { get; set; } = -1;
        public ITextEdition textEdition => this;

        string ITextEdition.placeholder
        {
            get => placeholderText;
            set
            {
                placeholderText = value ?? string.Empty;
                UpdatePlaceholderClassList(null);
            }
        }

        bool ITextEdition.hidePlaceholderOnFocus { get; set; }

        protected virtual string ValueToString(TValueType value)
        {
            return value?.ToString() ?? string.Empty;
        }

        protected virtual TValueType StringToValue(string str)
        {
            return rawValue;
        }

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            base.SetValueWithoutNotify(newValue);
            text = ValueToString(rawValue);
            cursorIndex = selectIndex = text.Length;
        }

        void ITypeable.TypeText(string typed)
        {
            if (maxLength >= 0 && typed.Length > maxLength)
            {
                typed = typed.Substring(0, maxLength);
            }
            // The typed text becomes the value at once even when isDelayed is set, while Unity
            // waits for Enter or for focus to leave a delayed field before it changes the value.
            value = StringToValue(typed);
        }

        // Shows the placeholder class while the field is empty (and, with hidePlaceholderOnFocus, not focused).
        // src/ calls this through reflection (TextFieldBugfixAttachment).
        private void UpdatePlaceholderClassList(EventBase evt)
        {
            var focused = focusController?.focusedElement == this;
            var show = placeholderText.Length > 0 && currentText.Length == 0 && !(focused && textEdition.hidePlaceholderOnFocus);
            EnableInClassList(placeholderUssClassName, show);
        }
    }

    public class TextField : TextInputBaseField<string>
    {
        public new static readonly string ussClassName = "unity-text-field";

        public TextField() : this(null)
        {
        }

        public TextField(string label) : base(label)
        {
            AddToClassList(ussClassName);
            SetValueWithoutNotify(string.Empty);
        }

        public bool multiline { get; set; }

        protected override string ValueToString(string value)
        {
            return value ?? string.Empty;
        }

        protected override string StringToValue(string str)
        {
            return str;
        }
    }

    public abstract class TextValueField<TValueType> : TextInputBaseField<TValueType>
    {
        protected TextValueField(string label) : base(label)
        {
        }
    }

    public class FloatField : TextValueField<float>
    {
        public new static readonly string ussClassName = "unity-float-field";

        public FloatField() : this(null)
        {
        }

        public FloatField(string label) : base(label)
        {
            AddToClassList(ussClassName);
            SetValueWithoutNotify(0f);
        }

        protected override string ValueToString(float v)
        {
            return v.ToString("0.#######", CultureInfo.InvariantCulture);
        }

        protected override float StringToValue(string str)
        {
            // A comma is read as a decimal point, so "1,5" gives 1.5; text that does not parse,
            // such as "2*3", keeps the old value, while Unity's numeric fields evaluate such
            // expressions.
            return float.TryParse(str?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : rawValue;
        }
    }

    public class IntegerField : TextValueField<int>
    {
        public new static readonly string ussClassName = "unity-integer-field";

        public IntegerField() : this(null)
        {
        }

        public IntegerField(string label) : base(label)
        {
            AddToClassList(ussClassName);
            SetValueWithoutNotify(0);
        }

        protected override string ValueToString(int v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }

        protected override int StringToValue(string str)
        {
            // Text that is not a plain integer, such as "4+1" or a number outside the int range,
            // keeps the old value; Unity evaluates expressions typed into this field.
            return int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : rawValue;
        }
    }

    public enum SliderDirection { Horizontal, Vertical }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        private TValueType low;
        private TValueType high;

        internal BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction) : base(label, new VisualElement())
        {
            var input = ElementAt(childCount - 1);
            var tracker = new VisualElement { name = "unity-tracker" };
            tracker.AddToClassList("unity-base-slider__tracker");
            var dragger = new VisualElement { name = "unity-dragger" };
            dragger.AddToClassList("unity-base-slider__dragger");
            input.Add(tracker);
            input.Add(dragger);
            AddToClassList("unity-base-slider");
            low = start;
            high = end;
            this.direction = direction;
            // A press on the slider jumps to the value under the pointer.
            RegisterCallback<PointerDownEvent>(e =>
            {
                var r = contentRect;
                var local = e.localPosition;
                var t = this.direction == SliderDirection.Horizontal ? (r.width > 0 ? local.x / r.width : 0f) : (r.height > 0 ? local.y / r.height : 0f);
                // Only the press sets the value, and moving the pointer afterwards changes
                // nothing, while Unity's dragger keeps following a drag. Example: with range 0 to
                // 10 and width 200, a press at x 50 gives t 0.25 and value 2.5.
                value = Lerp(Math.Max(0f, Math.Min(1f, t)));
            });
        }

        internal abstract TValueType Lerp(float t);

        public SliderDirection direction { get; set; }

        public TValueType lowValue
        {
            get => low;
            set
            {
                low = value;
                SetValueWithoutNotify(rawValue);
            }
        }

        public TValueType highValue
        {
            get => high;
            set
            {
                high = value;
                SetValueWithoutNotify(rawValue);
            }
        }

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            var min = low.CompareTo(high) <= 0 ? low : high;
            var max = low.CompareTo(high) <= 0 ? high : low;
            base.SetValueWithoutNotify(newValue.CompareTo(min) < 0 ? min : newValue.CompareTo(max) > 0 ? max : newValue);
        }
    }

    public class Slider : BaseSlider<float>
    {
        public new static readonly string ussClassName = "unity-slider";

        public Slider() : this(null)
        {
        }

        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal) : this(null, start, end, direction)
        {
        }

        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal)
            : base(label, start, end, direction)
        {
            AddToClassList(ussClassName);
            SetValueWithoutNotify(start);
        }

        internal override float Lerp(float t)
        {
            return lowValue + (highValue - lowValue) * t;
        }
    }

    public class MinMaxSlider : BaseField<Vector2>
    {
        public new static readonly string ussClassName = "unity-min-max-slider";
        public static readonly string trackerUssClassName = ussClassName + "__tracker";
        public static readonly string draggerUssClassName = ussClassName + "__dragger";
        public static readonly string minThumbUssClassName = ussClassName + "__min-thumb";
        public static readonly string maxThumbUssClassName = ussClassName + "__max-thumb";

        private float lowLimitValue;
        private float highLimitValue;

        public MinMaxSlider() : this(null)
        {
        }

        public MinMaxSlider(string label, float minValue = 0f, float maxValue = 10f, float minLimit = float.MinValue, float maxLimit = float.MaxValue)
            : base(label, new VisualElement())
        {
            AddToClassList(ussClassName);
            var input = ElementAt(childCount - 1);
            var tracker = new VisualElement { name = "unity-tracker" };
            tracker.AddToClassList(trackerUssClassName);
            var dragger = new VisualElement { name = "unity-dragger" };
            dragger.AddToClassList(draggerUssClassName);
            var minThumb = new VisualElement { name = "unity-thumb-min" };
            minThumb.AddToClassList(minThumbUssClassName);
            var maxThumb = new VisualElement { name = "unity-thumb-max" };
            maxThumb.AddToClassList(maxThumbUssClassName);
            input.Add(tracker);
            input.Add(dragger);
            dragger.Add(minThumb);
            dragger.Add(maxThumb);
            lowLimitValue = minLimit;
            highLimitValue = maxLimit;
            SetValueWithoutNotify(new Vector2(minValue, maxValue));
        }

        public float lowLimit
        {
            get => lowLimitValue;
            set
            {
                lowLimitValue = value;
                SetValueWithoutNotify(rawValue);
            }
        }

        public float highLimit
        {
            get => highLimitValue;
            set
            {
                highLimitValue = value;
                SetValueWithoutNotify(rawValue);
            }
        }

        public float minValue
        {
            get => value.x;
            set => this.value = new Vector2(value, this.value.y);
        }

        public float maxValue
        {
            get => value.y;
            set => this.value = new Vector2(this.value.x, value);
        }

        public override void SetValueWithoutNotify(Vector2 newValue)
        {
            var y = Math.Max(lowLimitValue, Math.Min(highLimitValue, newValue.y));
            var x = Math.Max(lowLimitValue, Math.Min(y, newValue.x));
            base.SetValueWithoutNotify(new Vector2(x, y));
        }
    }

    public class Scroller : VisualElement
    {
        public static readonly string ussClassName = "unity-scroller";

        public Scroller()
        {
            AddToClassList(ussClassName);
            slider = new Slider(0f, 100f) { name = "unity-slider" };
            HierarchyInsert(0, slider);
        }

        public Slider slider { get; }
    }

    // Scrolling moves nothing in the stand-in layout: the content keeps its place, scrollOffset is only kept.
    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";
        public static readonly string contentUssClassName = ussClassName + "__content-container";

        private readonly VisualElement content;

        public ScrollView()
        {
            AddToClassList(ussClassName);
            var contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList(ussClassName + "__content-viewport");
            content = new VisualElement { name = "unity-content-container" };
            content.AddToClassList(contentUssClassName);
            contentViewport.HierarchyInsert(0, content);
            HierarchyInsert(0, contentViewport);
            verticalScroller = new Scroller { name = "unity-vertical-scroller" };
            verticalScroller.slider.direction = SliderDirection.Vertical;
            // The vertical scroller stays hidden whatever the content size, while Unity's default
            // visibility shows it once the content overflows.
            verticalScroller.style.display = DisplayStyle.None;
            HierarchyInsert(1, verticalScroller);
        }

        public override VisualElement contentContainer => content;
        public Scroller verticalScroller { get; }
        public float mouseWheelScrollSize { get; set; } = 18f;
        /// <summary>
        /// Any offset is kept exactly as given, with no clamping, while Unity limits the offset to
        /// the range the content can actually scroll.
        /// </summary>
        public Vector2 scrollOffset { get; set; }

        public void ScrollTo(VisualElement child)
        {
            if (child == null || !content.Contains(child))
            {
                throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
            }
            // The offset always becomes the child's position relative to the content, even when
            // the child is already visible: a child at world y 250 in content at y 100 gives y
            // 150. Unity scrolls only as far as needed to show the child, and not at all when it
            // is visible.
            var c = child.worldBound;
            var o = content.worldBound;
            scrollOffset = new Vector2(c.x - o.x, c.y - o.y);
        }
    }
}
