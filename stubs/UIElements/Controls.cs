// Stand-in for Unity's UI Toolkit controls (UnityEngine.UIElements: TextElement, Label, Button, BaseField,
// TextField, DropdownField, Slider, ProgressBar, ScrollView), written for this project.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        // The user's click (UIHost checks that the button is displayed and enabled).
        internal void Click()
        {
            try
            {
                clicked?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        public string label { get; set; }

        // As Unity's: a change raises ChangeEvent once the field is on a panel.
        public virtual TValueType value
        {
            get => _value;
            set
            {
                var previous = _value;
                SetValueWithoutNotify(value);
                if (!EqualityComparer<TValueType>.Default.Equals(previous, _value) && panel != null)
                {
                    SendEvent(new ChangeEvent<TValueType> { newValue = _value });
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            _value = newValue;
        }
    }

    public class TextField : BaseField<string>
    {
        public TextField() { SetValueWithoutNotify(""); }
    }

    public class DropdownField : BaseField<string>
    {
        public List<string> choices { get; set; } = new List<string>();

        public int index
        {
            get => choices.IndexOf(value);
            set => this.value = value >= 0 && value < choices.Count ? choices[value] : null;
        }
    }

    public class Slider : BaseField<float>
    {
        public float lowValue { get; set; }
        public float highValue { get; set; } = 10f;

        public override void SetValueWithoutNotify(float newValue)
        {
            base.SetValueWithoutNotify(Mathf.Clamp(newValue, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue)));
        }
    }

    public class ProgressBar : VisualElement
    {
        public string title { get; set; }
        public float value { get; set; }
    }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content = new VisualElement { name = "unity-content-container" };

        public ScrollView() { HierarchyAdd(_content); }

        public override VisualElement contentContainer => _content;

        // Scrolling needs the layout, which the stand-in does not compute: nothing moves.
        public void ScrollTo(VisualElement child)
        {
        }
    }
}
