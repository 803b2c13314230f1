// Stand-in for UnityEngine.InputSystem (Unity Input System): action assets/maps/actions whose values the host sets; keyboard and mouse.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        private object _value;
        private int _performedFrame = -10;

        public InputAction(string name = null)
        {
            this.name = name;
        }

        public string name { get; }
        public bool enabled { get; private set; }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        /// <summary>
        /// A value of another type gives default here, while Unity throws when the requested type
        /// does not match the control's value type. Whether the action is enabled is not checked
        /// either.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct => _value is TValue v ? v : default;

        public bool IsPressed() => Actuated(_value);

        /// <summary>
        /// True only on the frame after SetValue, since the frame count is compared with
        /// _performedFrame + 1, while Unity reports it in the frame the action is performed.
        /// </summary>
        public bool WasPerformedThisFrame() => Time.frameCount == _performedFrame + 1;

        // Host API (not Unity's): sets the control value; raises started/performed when actuated, canceled when released.
        public void SetValue(object value)
        {
            bool was = Actuated(_value);
            _value = value;
            var context = new CallbackContext(this);
            // Callbacks fire even when the action is disabled, where Unity raises none for a
            // disabled action.
            if (Actuated(value))
            {
                if (!was)
                {
                    started?.Invoke(context);
                }
                _performedFrame = Time.frameCount;
                performed?.Invoke(context);
            }
            else if (was)
            {
                canceled?.Invoke(context);
            }
        }

        /// <summary>
        /// Any value other than its type's default counts as actuated, so 0.1f is pressed here,
        /// while Unity compares the magnitude with a press point, which is 0.5 by default.
        /// </summary>
        private static bool Actuated(object v) => v != null && !v.Equals(Activator.CreateInstance(v.GetType()));

        public struct CallbackContext
        {
            public CallbackContext(InputAction action)
            {
                this.action = action;
            }

            public InputAction action { get; }

            public TValue ReadValue<TValue>() where TValue : struct => action.ReadValue<TValue>();
        }
    }

    public class InputActionMap
    {
        private readonly List<InputAction> _actions = new List<InputAction>();

        public InputActionMap(string name = null)
        {
            this.name = name;
        }

        public string name { get; }
        public bool enabled { get; private set; }
        public IReadOnlyList<InputAction> actions => _actions;

        public InputAction AddAction(string actionName)
        {
            var action = new InputAction(actionName);
            _actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionName, bool throwIfNotFound = false)
        {
            var action = _actions.Find(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase));
            if (action == null && throwIfNotFound)
            {
                throw new ArgumentException($"No action '{actionName}' in map '{name}'");
            }
            return action;
        }

        public void Enable()
        {
            enabled = true;
            _actions.ForEach(a => a.Enable());
        }

        public void Disable()
        {
            enabled = false;
            _actions.ForEach(a => a.Disable());
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> _actionMaps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => _actionMaps;
        public bool enabled => _actionMaps.Count > 0 && _actionMaps.TrueForAll(m => m.enabled);

        public InputAction this[string actionNameOrPath]
        {
            get
            {
                var parts = actionNameOrPath.Split('/');
                var action = parts.Length > 1 ? FindActionMap(parts[0])?.FindAction(parts[1]) : FindAction(actionNameOrPath);
                return action ?? throw new KeyNotFoundException($"Cannot find action '{actionNameOrPath}'");
            }
        }

        public InputAction FindAction(string actionName) => _actionMaps.ConvertAll(m => m.FindAction(actionName)).Find(a => a != null);

        public InputActionMap AddActionMap(string mapName)
        {
            var map = new InputActionMap(mapName);
            _actionMaps.Add(map);
            return map;
        }

        public InputActionMap FindActionMap(string mapName, bool throwIfNotFound = false)
        {
            var map = _actionMaps.Find(m => string.Equals(m.name, mapName, StringComparison.OrdinalIgnoreCase));
            if (map == null && throwIfNotFound)
            {
                throw new ArgumentException($"No action map '{mapName}' in asset");
            }
            return map;
        }

        public void Enable() => _actionMaps.ForEach(m => m.Enable());
        public void Disable() => _actionMaps.ForEach(m => m.Disable());
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; set; }
    }

    public abstract class InputControl
    {
    }

    public class ButtonControl : InputControl
    {
        private int _changeFrame = -10;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => isPressed && Time.frameCount == _changeFrame + 1;
        public bool wasReleasedThisFrame => !isPressed && Time.frameCount == _changeFrame + 1;

        // Host API (not Unity's): presses or releases the button; the next frame sees the change.
        public void SetPressed(bool pressed)
        {
            if (pressed != isPressed)
            {
                isPressed = pressed;
                _changeFrame = Time.frameCount;
            }
        }
    }

    public class KeyControl : ButtonControl
    {
    }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public abstract class InputDevice : InputControl
    {
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        static Keyboard()
        {
            EngineHost.OnReset += () => current = new Keyboard();
        }

        public static Keyboard current { get; set; } = new Keyboard();

        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new KeyControl();

        public KeyControl ctrlKey => this[Key.LeftCtrl].isPressed ? this[Key.LeftCtrl] : this[Key.RightCtrl];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl quoteKey => this[Key.Quote];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl bKey => this[Key.B];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl hKey => this[Key.H];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl pKey => this[Key.P];
        public KeyControl rKey => this[Key.R];
        public KeyControl tKey => this[Key.T];
        public KeyControl vKey => this[Key.V];
        public KeyControl yKey => this[Key.Y];
    }

    public abstract class Pointer : InputDevice
    {
    }

    public class Mouse : Pointer
    {
        static Mouse()
        {
            EngineHost.OnReset += () => current = new Mouse();
        }

        public static Mouse current { get; set; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
    }
}
