// Stand-in for the Input System's controls (UnityEngine.InputSystem InputControl, and UnityEngine.InputSystem.Controls
// ButtonControl, Vector2Control, StickControl, TouchControl, TouchPressControl), written for this project.
// A control holds the value its device was last fed; the Player feeds it through SetValue.
namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        TValue value;

        public TValue ReadValue()
        {
            return value;
        }

        public void SetValue(TValue value)
        {
            this.value = value;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    // 0 released, 1 fully pressed; pressed from Unity's default press point 0.5.
    public class ButtonControl : InputControl<float>
    {
        public bool isPressed => ReadValue() >= 0.5f;

        public bool IsPressed()
        {
            return isPressed;
        }
    }

    public class TouchPressControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
    }

    public class StickControl : Vector2Control
    {
    }

    // One finger of a touchscreen.
    public class TouchControl : InputControl
    {
        public TouchPressControl press { get; } = new TouchPressControl();
        public Vector2Control position { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    using System.Collections;
    using System.Collections.Generic;

    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;

        public ReadOnlyArray(TValue[] array)
        {
            this.array = array;
        }

        public int Count => array.Length;
        public TValue this[int index] => array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)array).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
