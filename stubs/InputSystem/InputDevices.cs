// Stand-in for the Input System's devices (UnityEngine.InputSystem: InputSystem, InputDevice, Pointer, Mouse,
// Touchscreen, Gamepad, Keyboard), written for this project. The Player adds the devices it feeds with
// InputSystem.AddDevice, which makes each the current one of its kind.
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        public static TDevice AddDevice<TDevice>() where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            device.MakeCurrent();
            return device;
        }
    }

    public abstract class InputDevice : InputControl
    {
        public virtual void MakeCurrent()
        {
        }
    }

    public class Pointer : InputDevice
    {
        public static Pointer current { get; private set; }

        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl press { get; } = new ButtonControl();

        public override void MakeCurrent()
        {
            current = this;
        }
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; private set; }

        public Vector2Control scroll { get; } = new Vector2Control();

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }
    }

    public class Touchscreen : Pointer
    {
        public static new Touchscreen current { get; private set; }

        // Unity's touchscreen tracks up to ten fingers.
        public ReadOnlyArray<TouchControl> touches { get; } =
            new ReadOnlyArray<TouchControl>(Enumerable.Range(0, 10).Select(_ => new TouchControl()).ToArray());

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }

        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public StickControl rightStick { get; } = new StickControl();

        public override void MakeCurrent()
        {
            current = this;
        }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; private set; }

        // Where the IME's candidate window would open; there is no IME here.
        public void SetIMECursorPosition(Vector2 position)
        {
        }

        public override void MakeCurrent()
        {
            current = this;
        }
    }
}
