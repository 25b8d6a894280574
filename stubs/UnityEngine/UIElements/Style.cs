// Part of the stand-in for the Unity engine's UI Toolkit (UnityEngine.UIElements), written because Unity
// cannot run here. Style values: inline `style` (IStyle) keeps what is set; `resolvedStyle` reads the
// stand-in layout (VisualElement.cs), and display from the inline style or else the style sheets
// (StyleSheet.cs). Nothing is drawn.
using System;
using System.Globalization;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Style values here are structs that pair a value with a StyleKeyword, where Undefined means
    /// the value itself applies. InlineStyle.Parse splits UXML style text on ';' and then on the
    /// first ':', and Set turns a known property name into a typed value. ResolvedStyle reads its
    /// numbers from the element's layout rectangle. For display it tries the inline value, then
    /// StyleSheet.SheetDisplay, then Flex.
    /// </summary>
    public enum LengthUnit { Pixel, Percent, Auto, None }

    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }

    public enum DisplayStyle { Flex, None }

    public enum Visibility { Visible, Hidden }

    public enum Position { Relative, Absolute }

    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }

    public enum Overflow { Visible, Hidden }

    public enum PickingMode { Position, Ignore }

    public enum AngleUnit { Degree, Gradian, Radian, Turn }

    public struct Length : IEquatable<Length>
    {
        public Length(float value) : this(value, LengthUnit.Pixel)
        {
        }

        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public static Length None()
        {
            return new Length(0f, LengthUnit.None);
        }

        public static implicit operator Length(float value)
        {
            return new Length(value);
        }

        // Pixels as they are, percent of `reference`; null for auto/none.
        internal float? Resolve(float reference)
        {
            if (unit == LengthUnit.Pixel) return value;
            if (unit == LengthUnit.Percent) return reference * value / 100f;
            return null;
        }

        public bool Equals(Length other)
        {
            return value.Equals(other.value) && unit == other.unit;
        }

        public override bool Equals(object obj)
        {
            return obj is Length other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(value, unit);
        }

        public static bool operator ==(Length a, Length b) { return a.Equals(b); }
        public static bool operator !=(Length a, Length b) { return !a.Equals(b); }

        public override string ToString()
        {
            return unit == LengthUnit.Percent ? value.ToString(CultureInfo.InvariantCulture) + "%"
                : unit == LengthUnit.Pixel ? value.ToString(CultureInfo.InvariantCulture) + "px" : unit.ToString().ToLowerInvariant();
        }
    }

    public struct StyleLength : IEquatable<StyleLength>
    {
        public StyleLength(float v) : this(new Length(v))
        {
        }

        public StyleLength(Length v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleLength(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        // A value the layout uses: set in px or %, not a keyword.
        internal bool IsSet => keyword == StyleKeyword.Undefined && (value.unit == LengthUnit.Pixel || value.unit == LengthUnit.Percent);

        public static implicit operator StyleLength(float v) { return new StyleLength(v); }
        public static implicit operator StyleLength(Length v) { return new StyleLength(v); }
        public static implicit operator StyleLength(StyleKeyword k) { return new StyleLength(k); }

        public bool Equals(StyleLength other) { return value == other.value && keyword == other.keyword; }
        public override bool Equals(object obj) { return obj is StyleLength other && Equals(other); }
        public override int GetHashCode() { return HashCode.Combine(value, keyword); }
        public static bool operator ==(StyleLength a, StyleLength b) { return a.Equals(b); }
        public static bool operator !=(StyleLength a, StyleLength b) { return !a.Equals(b); }
        public override string ToString() { return keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString(); }
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        public StyleFloat(float v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleFloat(StyleKeyword keyword)
        {
            value = 0f;
            this.keyword = keyword;
        }

        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleFloat(float v) { return new StyleFloat(v); }
        public static implicit operator StyleFloat(StyleKeyword k) { return new StyleFloat(k); }

        public bool Equals(StyleFloat other) { return value.Equals(other.value) && keyword == other.keyword; }
        public override bool Equals(object obj) { return obj is StyleFloat other && Equals(other); }
        public override int GetHashCode() { return HashCode.Combine(value, keyword); }
        public static bool operator ==(StyleFloat a, StyleFloat b) { return a.Equals(b); }
        public static bool operator !=(StyleFloat a, StyleFloat b) { return !a.Equals(b); }
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        public StyleColor(Color v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleColor(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleColor(Color v) { return new StyleColor(v); }
        public static implicit operator StyleColor(StyleKeyword k) { return new StyleColor(k); }

        public bool Equals(StyleColor other) { return value.Equals(other.value) && keyword == other.keyword; }
        public override bool Equals(object obj) { return obj is StyleColor other && Equals(other); }
        public override int GetHashCode() { return HashCode.Combine(value, keyword); }
        public static bool operator ==(StyleColor a, StyleColor b) { return a.Equals(b); }
        public static bool operator !=(StyleColor a, StyleColor b) { return !a.Equals(b); }
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public StyleEnum(T v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleEnum(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleEnum<T>(T v) { return new StyleEnum<T>(v); }
        public static implicit operator StyleEnum<T>(StyleKeyword k) { return new StyleEnum<T>(k); }

        public bool Equals(StyleEnum<T> other) { return value.Equals(other.value) && keyword == other.keyword; }
        public override bool Equals(object obj) { return obj is StyleEnum<T> other && Equals(other); }
        public override int GetHashCode() { return HashCode.Combine(value, keyword); }
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) { return a.Equals(b); }
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) { return !a.Equals(b); }
        public override string ToString() { return keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString(); }
    }

    /// <summary>
    /// Unity's Background can also hold a sprite or a vector image; this stub keeps only a texture
    /// and a render texture, and compares both by reference.
    /// </summary>
    public struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public RenderTexture renderTexture { get; set; }

        public static Background FromTexture2D(Texture2D t) { return new Background { texture = t }; }
        public static Background FromRenderTexture(RenderTexture rt) { return new Background { renderTexture = rt }; }
        public static implicit operator Background(Texture2D v) { return FromTexture2D(v); }

        public bool Equals(Background other) { return ReferenceEquals(texture, other.texture) && ReferenceEquals(renderTexture, other.renderTexture); }
        public override bool Equals(object obj) { return obj is Background other && Equals(other); }
        public override int GetHashCode() { return HashCode.Combine(texture, renderTexture); }
    }

    public struct StyleBackground : IEquatable<StyleBackground>
    {
        public StyleBackground(Background v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v))
        {
        }

        public StyleBackground(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleBackground(Background v) { return new StyleBackground(v); }
        public static implicit operator StyleBackground(Texture2D v) { return new StyleBackground(v); }
        public static implicit operator StyleBackground(StyleKeyword k) { return new StyleBackground(k); }

        public bool Equals(StyleBackground other) { return value.Equals(other.value) && keyword == other.keyword; }
        public override bool Equals(object obj) { return obj is StyleBackground other && Equals(other); }
        public override int GetHashCode() { return HashCode.Combine(value, keyword); }
    }

    public struct Angle : IEquatable<Angle>
    {
        public Angle(float value) : this(value, AngleUnit.Degree)
        {
        }

        public Angle(float value, AngleUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }
        public AngleUnit unit { get; set; }

        public bool Equals(Angle other) { return value.Equals(other.value) && unit == other.unit; }
        public override bool Equals(object obj) { return obj is Angle other && Equals(other); }
        public override int GetHashCode() { return HashCode.Combine(value, unit); }
    }

    public struct Rotate : IEquatable<Rotate>
    {
        public Rotate(Angle angle)
        {
            this.angle = angle;
        }

        public Angle angle { get; set; }

        public bool Equals(Rotate other) { return angle.Equals(other.angle); }
        public override bool Equals(object obj) { return obj is Rotate other && Equals(other); }
        public override int GetHashCode() { return angle.GetHashCode(); }
    }

    public struct StyleRotate : IEquatable<StyleRotate>
    {
        public StyleRotate(Rotate v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleRotate(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleRotate(Rotate v) { return new StyleRotate(v); }
        public static implicit operator StyleRotate(StyleKeyword k) { return new StyleRotate(k); }

        public bool Equals(StyleRotate other) { return value.Equals(other.value) && keyword == other.keyword; }
        public override bool Equals(object obj) { return obj is StyleRotate other && Equals(other); }
        public override int GetHashCode() { return HashCode.Combine(value, keyword); }
    }

    public struct Scale : IEquatable<Scale>
    {
        public Scale(Vector2 scale)
        {
            value = new Vector3(scale.x, scale.y, 1f);
        }

        public Scale(Vector3 scale)
        {
            value = scale;
        }

        public Vector3 value { get; set; }

        public bool Equals(Scale other) { return value.Equals(other.value); }
        public override bool Equals(object obj) { return obj is Scale other && Equals(other); }
        public override int GetHashCode() { return value.GetHashCode(); }
    }

    public struct StyleScale : IEquatable<StyleScale>
    {
        public StyleScale(Scale v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleScale(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleScale(Scale v) { return new StyleScale(v); }
        public static implicit operator StyleScale(Vector2 v) { return new StyleScale(new Scale(v)); }
        public static implicit operator StyleScale(StyleKeyword k) { return new StyleScale(k); }

        public bool Equals(StyleScale other) { return value.Equals(other.value) && keyword == other.keyword; }
        public override bool Equals(object obj) { return obj is StyleScale other && Equals(other); }
        public override int GetHashCode() { return HashCode.Combine(value, keyword); }
    }

    /// <summary>
    /// This stub declares only a subset of Unity's IStyle properties, so code that uses any other
    /// style property will not compile against it.
    /// </summary>
    public interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleLength top { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleLength width { get; set; }
    }

    // The inline style of one element: every property keeps what was set; unset ones read as keyword Null (as in Unity).
    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<Align> alignItems { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleLength marginLeft { get; set; } = StyleKeyword.Null;
        public StyleLength marginRight { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength maxHeight { get; set; } = StyleKeyword.Null;
        public StyleLength maxWidth { get; set; } = StyleKeyword.Null;
        public StyleLength minHeight { get; set; } = StyleKeyword.Null;
        public StyleLength minWidth { get; set; } = StyleKeyword.Null;
        public StyleEnum<Overflow> overflow { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleRotate rotate { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;

        // Inline `style="..."` text from UXML: display, visibility, position, sizes, offsets, margins, flex-grow, overflow.
        internal void Parse(string css)
        {
            foreach (var declaration in css.Split(';'))
            {
                var colon = declaration.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                Set(declaration.Substring(0, colon).Trim().ToLowerInvariant(), declaration.Substring(colon + 1).Trim());
            }
        }

        internal void Set(string property, string text)
        {
            switch (property)
            {
                case "display": display = text == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                case "visibility": visibility = text == "hidden" ? Visibility.Hidden : Visibility.Visible; break;
                case "position": position = text == "absolute" ? Position.Absolute : Position.Relative; break;
                case "overflow": overflow = text == "hidden" ? Overflow.Hidden : Overflow.Visible; break;
                case "flex-grow": flexGrow = ParseFloat(text); break;
                case "width": width = ParseLength(text); break;
                case "height": height = ParseLength(text); break;
                case "left": left = ParseLength(text); break;
                case "top": top = ParseLength(text); break;
                case "right": right = ParseLength(text); break;
                case "bottom": bottom = ParseLength(text); break;
                case "min-width": minWidth = ParseLength(text); break;
                case "min-height": minHeight = ParseLength(text); break;
                case "max-width": maxWidth = ParseLength(text); break;
                case "max-height": maxHeight = ParseLength(text); break;
                case "margin-left": marginLeft = ParseLength(text); break;
                case "margin-right": marginRight = ParseLength(text); break;
                case "margin-top": marginTop = ParseLength(text); break;
                case "margin-bottom": marginBottom = ParseLength(text); break;
            }
        }

        private static float ParseFloat(string text)
        {
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v);
            return v;
        }

        internal static StyleLength ParseLength(string text)
        {
            text = text.Trim().ToLowerInvariant();
            if (text == "auto") return StyleKeyword.Auto;
            if (text == "none") return StyleKeyword.None;
            if (text == "initial") return StyleKeyword.Initial;
            if (text.EndsWith("%")) return new Length(ParseFloat(text.TrimEnd('%')), LengthUnit.Percent);
            return new Length(ParseFloat(text.EndsWith("px") ? text.Substring(0, text.Length - 2) : text));
        }
    }

    /// <summary>
    /// Like IStyle above, this stub lists only a few of the members of Unity's IResolvedStyle.
    /// </summary>
    public interface IResolvedStyle
    {
        Color borderLeftColor { get; }
        float height { get; }
        float left { get; }
        float top { get; }
        float width { get; }
        DisplayStyle display { get; }
        Visibility visibility { get; }
    }

    // resolvedStyle: sizes and offsets from the stand-in layout; display from the inline style, else from the
    // element's style sheets (StyleSheet.SheetDisplay), else flex; visibility from the inline styles.
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement element;

        internal ResolvedStyle(VisualElement element)
        {
            this.element = element;
        }

        /// <summary>
        /// This stub always returns Color.clear, unlike Unity, which gives the element's resolved
        /// left border colour.
        /// </summary>
        public Color borderLeftColor => Color.clear;
        public float height => element.layout.height;
        public float left => element.layout.x;
        public float top => element.layout.y;
        public float width => element.layout.width;
        public DisplayStyle display => element.style.display.keyword == StyleKeyword.Undefined ? element.style.display.value
            : StyleSheet.SheetDisplay(element) ?? DisplayStyle.Flex;
        public Visibility visibility => element.IsVisibleInHierarchy ? Visibility.Visible : Visibility.Hidden;
    }
}
