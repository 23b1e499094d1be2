// Stand-in for Unity's Input System package (UnityEngine.InputSystem): an action asset of named
// maps and actions whose performed event fires when the world calls Perform. No devices.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions;
    }

    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        internal readonly List<InputActionMap> Maps = new List<InputActionMap>();

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap { name = name };
            Maps.Add(map);
            return map;
        }

        public IEnumerator<InputAction> GetEnumerator() => Maps.SelectMany(m => m.Actions).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InputActionMap
    {
        internal readonly List<InputAction> Actions = new List<InputAction>();
        public string name { get; internal set; }

        public InputAction AddAction(string name)
        {
            var action = new InputAction { name = name, actionMap = this };
            Actions.Add(action);
            return action;
        }
    }

    public class InputControl
    {
        public InputControl(string path) => this.path = path;
        public string path { get; }
    }

    public class InputAction
    {
        public string name { get; internal set; }
        public InputActionMap actionMap { get; internal set; }
        /// <summary>
        /// Every Perform call fires this event here, but in the Input System package performed
        /// fires only while the action is enabled, and this stub has no Enable or enabled state.
        /// </summary>
        public event Action<CallbackContext> performed;

        /// <summary>What a device does when its control is actuated.</summary>
        public void Perform(InputControl control) =>
            performed?.Invoke(new CallbackContext { action = this, control = control });

        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
            public InputControl control { get; internal set; }
        }
    }
}
