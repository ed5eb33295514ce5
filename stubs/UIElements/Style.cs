// Stand-in for Unity's UI Toolkit inline styles (UnityEngine.UIElements: IStyle, StyleEnum, StyleLength,
// Length, StyleColor, StyleBackground, ...), written for this project. Styles are kept as set; nothing lays out.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum WhiteSpace { Normal, NoWrap }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }

    // A default (never set) StyleEnum/StyleLength reads as StyleKeyword.Null, as Unity's unset inline style does.
    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        private StyleKeyword _keyword;
        private bool _set;
        public T value { get; }
        public StyleKeyword keyword => _set ? _keyword : StyleKeyword.Null;
        public StyleEnum(T v) { value = v; _keyword = StyleKeyword.Undefined; _set = true; }
        public StyleEnum(StyleKeyword k) { value = default; _keyword = k; _set = true; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && EqualityComparer<T>.Default.Equals(value, o.value);
        public override bool Equals(object o) => o is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
    }

    public struct Length
    {
        public float value { get; }
        public LengthUnit unit { get; }
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float v) => new Length(v);
    }

    public struct StyleLength
    {
        private StyleKeyword _keyword;
        private bool _set;
        public Length value { get; }
        public StyleKeyword keyword => _set ? _keyword : StyleKeyword.Null;
        public StyleLength(Length v) { value = v; _keyword = StyleKeyword.Undefined; _set = true; }
        public StyleLength(StyleKeyword k) { value = default; _keyword = k; _set = true; }
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    /// <summary>
    /// Unlike Unity's StyleFloat, this one has no keyword and no conversion from StyleKeyword. A
    /// value that was never set reads as 0 and cannot be told apart from one set to 0.
    /// </summary>
    public struct StyleFloat
    {
        public float value { get; }
        public StyleFloat(float v) { value = v; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    /// <summary>
    /// Unity's StyleColor also carries a keyword and converts from StyleKeyword. Here only the
    /// colour is kept, and an unset colour reads as the default Color value.
    /// </summary>
    public struct StyleColor
    {
        public Color value { get; }
        public StyleColor(Color v) { value = v; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public struct Background
    {
        public Texture2D texture { get; set; }
    }

    /// <summary>
    /// Only a Texture2D can be given here. Unity's StyleBackground also has a keyword, a conversion
    /// from Background, and constructors for a Sprite or a VectorImage.
    /// </summary>
    public struct StyleBackground
    {
        public Background value { get; }
        public StyleBackground(Texture2D v) { value = new Background { texture = v }; }
    }

    public struct Angle
    {
        public float value { get; }
        public AngleUnit unit { get; }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }
    }

    public struct Rotate
    {
        public Angle angle { get; }
        public Rotate(Angle angle) { this.angle = angle; }
    }

    /// <summary>
    /// Unity's StyleRotate converts implicitly from Rotate and has a keyword. This one needs the
    /// constructor and holds only the value; StyleTranslate likewise has no keyword.
    /// </summary>
    public struct StyleRotate
    {
        public Rotate value { get; }
        public StyleRotate(Rotate v) { value = v; }
    }

    public struct Translate
    {
        public Length x { get; }
        public Length y { get; }
        public float z { get; }
        public Translate(Length x, Length y) : this(x, y, 0) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct StyleTranslate
    {
        public Translate value { get; }
        public StyleTranslate(Translate v) { value = v; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat opacity { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleRotate rotate { get; set; }
        StyleTranslate translate { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength minWidth { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleRotate rotate { get; set; }
        public StyleTranslate translate { get; set; }
    }
}
