// Stand-in for Unity's Input System package (UnityEngine.InputSystem): actions, maps, bindings and devices that code or tests trigger.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public Guid id { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputAction
    {
        public struct CallbackContext
        {
            internal CallbackContext(InputAction action, InputActionPhase phase) { this.action = action; this.phase = phase; }
            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
        }

        string m_Name;
        string m_Id;
        readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        readonly ButtonControl m_Control;
        int pressedFrame = -1;

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            m_Name = name; this.type = type; m_Control = new ButtonControl(name);
            if (binding != null) AddBinding(new InputBinding { path = binding });
        }
        public string name => m_Name;
        public InputActionType type { get; }
        public Guid id { get { if (string.IsNullOrEmpty(m_Id)) m_Id = Guid.NewGuid().ToString(); return new Guid(m_Id); } }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public IReadOnlyList<InputBinding> bindings => m_Bindings;
        /// <summary>
        /// The stub always reports one ButtonControl named after the action, whatever its bindings
        /// say; the Input System resolves controls from the bindings' paths on real devices.
        /// </summary>
        public IReadOnlyList<InputControl> controls => new InputControl[] { m_Control };
        public event Action<CallbackContext> started, performed, canceled;

        public void Enable() { enabled = true; if (phase == InputActionPhase.Disabled) phase = InputActionPhase.Waiting; }
        public void Disable() { enabled = false; phase = InputActionPhase.Disabled; }
        public void AddBinding(InputBinding binding)
        {
            if (binding.id == Guid.Empty) binding.id = Guid.NewGuid();
            binding.action = m_Name; m_Bindings.Add(binding);
        }
        public void ApplyBindingOverride(int bindingIndex, string path) { var binding = m_Bindings[bindingIndex]; binding.overridePath = path; m_Bindings[bindingIndex] = binding; }
        /// <summary>
        /// The stub takes the text after the last slash of the effective path and upper-cases its
        /// first letter, so "&lt;Keyboard&gt;/space" gives "Space" and an empty path gives ""; the
        /// Input System builds the string from the bound control's display name instead.
        /// </summary>
        public string GetBindingDisplayString(int bindingIndex)
        {
            string path = m_Bindings[bindingIndex].effectivePath ?? "";
            string control = path.Substring(path.LastIndexOf('/') + 1);
            return control.Length == 0 ? "" : char.ToUpperInvariant(control[0]) + control.Substring(1);
        }
        public bool WasPressedThisFrame() => enabled && pressedFrame == Time.frameCount;

        /// <summary>
        /// Press and Release exist only in this stub, to drive the action by hand: Press raises
        /// started and then performed in the same call, and Release raises canceled, whereas the
        /// Input System moves through phases as it processes device input in its update. A disabled
        /// action only moves its control.
        /// </summary>
        public void Press()
        {
            m_Control.Press(); if (!enabled) return;
            pressedFrame = Time.frameCount;
            phase = InputActionPhase.Started; started?.Invoke(new CallbackContext(this, phase));
            phase = InputActionPhase.Performed; performed?.Invoke(new CallbackContext(this, phase));
        }
        public void Release()
        {
            m_Control.Release(); if (!enabled) return;
            phase = InputActionPhase.Canceled; canceled?.Invoke(new CallbackContext(this, phase));
            phase = InputActionPhase.Waiting;
        }
        public override string ToString() => actionMap != null ? actionMap.name + "/" + m_Name : m_Name;
    }

    public sealed class InputActionMap
    {
        readonly List<InputAction> m_Actions = new List<InputAction>();
        public InputActionMap(string name = null) { this.name = name; }
        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public IReadOnlyList<InputAction> actions => m_Actions;
        public bool enabled { get; private set; }
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);
        public void Enable() { enabled = true; foreach (var action in m_Actions) action.Enable(); }
        public void Disable() { enabled = false; foreach (var action in m_Actions) action.Disable(); }
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var found = m_Actions.Find(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase) || a.id.ToString() == actionNameOrId);
            if (found == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in map '" + name + "'");
            return found;
        }
        public InputAction AddAction(string name, InputActionType type = default, string binding = null)
        {
            var action = new InputAction(name, type, binding) { actionMap = this };
            m_Actions.Add(action); if (enabled) action.Enable(); return action;
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> m_ActionMaps = new List<InputActionMap>();
        public IReadOnlyList<InputActionMap> actionMaps => m_ActionMaps;
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);
        public void Enable() { foreach (var map in m_ActionMaps) map.Enable(); }
        public void Disable() { foreach (var map in m_ActionMaps) map.Disable(); }
        public InputActionMap AddActionMap(string name) { var map = new InputActionMap(name) { asset = this }; m_ActionMaps.Add(map); return map; }
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var found = m_ActionMaps.Find(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException("No action map '" + nameOrId + "' in asset '" + name + "'");
            return found;
        }
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            InputAction found = null;
            if (slash >= 0) found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else foreach (var map in m_ActionMaps) if ((found = map.FindAction(actionNameOrId)) != null) break;
            if (found == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in asset '" + name + "'");
            return found;
        }
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }
        public void Set(InputAction action) { this.action = action; name = action?.ToString(); }
        public static InputActionReference Create(InputAction action) { var reference = CreateInstance<InputActionReference>(); reference.Set(action); return reference; }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }

    public abstract class InputControl
    {
        protected InputControl(string name) { this.name = name; }
        public string name { get; }
    }

    public abstract class InputDevice : InputControl
    {
        protected InputDevice(string name) : base(name) { }
    }

    public class Keyboard : InputDevice
    {
        public Keyboard() : base("Keyboard") { }
        /// <summary>
        /// A Keyboard always exists here; in the Input System current is null until a keyboard
        /// device has been added.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl escapeKey { get; } = new KeyControl("escape");
        public KeyControl leftShiftKey { get; } = new KeyControl("leftShift");
        public KeyControl rightShiftKey { get; } = new KeyControl("rightShift");
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        int pressedFrame = -1;
        public ButtonControl(string name) : base(name) { }
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public void Press() { if (!isPressed) pressedFrame = Time.frameCount; isPressed = true; }
        public void Release() => isPressed = false;
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(string name) : base(name) { }
    }
}

namespace UnityEngine.InputSystem.Samples.RebindUI
{
    public class RebindActionUI : MonoBehaviour
    {
        public InputActionReference actionReference { get; set; }
        public string bindingId { get; set; }
        public TMP_Text actionLabel { get; set; }
        public TMP_Text bindingText { get; set; }
        public void UpdateBindingDisplay()
        {
            var action = actionReference ? actionReference.action : null;
            if (action == null || !bindingText) return;
            for (int i = 0; i < action.bindings.Count; i++)
                if (action.bindings[i].id.ToString() == bindingId) { bindingText.text = action.GetBindingDisplayString(i); return; }
        }
    }
}
