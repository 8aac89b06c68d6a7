// Stand-in for the Rewired input plug-in: players read the engine stand-in's host input, so an action
// named "Jump" is Input.GetButton("Jump") and an axis "Horizontal" is Input.GetAxis("Horizontal").
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public enum ControllerType { Keyboard = 0, Joystick = 2 }

    public class Player
    {
        public readonly int id;

        internal Player(int id) { this.id = id; }

        public bool GetButton(string actionName) { return Input.GetButton(actionName); }
        public bool GetButtonDown(string actionName) { return Input.GetButtonDown(actionName); }
        public float GetAxis(string actionName) { return Input.GetAxis(actionName); }

        /// <summary>
        /// The action name is ignored here; Rewired answers whether that action's latest input came
        /// from a controller of the given type.
        /// </summary>
        public bool IsCurrentInputSource(string actionName, ControllerType controllerType)
        {
            return controllerType == ReInput.controllers.GetLastActiveControllerType();
        }
    }

    public class InputBehavior
    {
        public string name;
        public float joystickAxisSensitivity = 1f;
    }

    public static class ReInput
    {
        public static readonly PlayerHelper players = new PlayerHelper();
        public static readonly ControllerHelper controllers = new ControllerHelper();
        public static readonly MappingHelper mapping = new MappingHelper();

        public sealed class PlayerHelper
        {
            readonly Player[] _players = { new Player(0) };

            public IList<Player> Players { get { return _players; } }
            public int allPlayerCount { get { return _players.Length; } }

            public Player GetPlayer(int playerId)
            {
                return playerId >= 0 && playerId < _players.Length ? _players[playerId] : null;
            }
        }

        public sealed class ControllerHelper
        {
            // A joystick while one of its buttons is held, the keyboard otherwise.
            public ControllerType GetLastActiveControllerType()
            {
                // Only held joystick buttons 0 to 9 count, not sticks, and the answer falls back
                // to the keyboard on release, unlike Rewired, which keeps the last controller
                // used.
                for (KeyCode k = KeyCode.JoystickButton0; k <= KeyCode.JoystickButton9; k++)
                    if (Input.GetKey(k))
                        return ControllerType.Joystick;
                return ControllerType.Keyboard;
            }
        }

        // The input behaviours of the menus, one set per player, as set up in the plug-in's editor.
        public sealed class MappingHelper
        {
            static readonly string[] s_names = { "Default", "Axis Key Menu Horizontal", "Axis Key Menu Vertical" };
            readonly Dictionary<string, InputBehavior>[] _behaviors;

            internal MappingHelper()
            {
                _behaviors = new Dictionary<string, InputBehavior>[1];
                for (int p = 0; p < _behaviors.Length; p++)
                {
                    _behaviors[p] = new Dictionary<string, InputBehavior>();
                    foreach (string n in s_names)
                        _behaviors[p][n] = new InputBehavior { name = n };
                }
            }

            public InputBehavior GetInputBehavior(int playerId, string name)
            {
                InputBehavior b = null;
                if (playerId >= 0 && playerId < _behaviors.Length && name != null)
                    _behaviors[playerId].TryGetValue(name, out b);
                return b;
            }
        }
    }
}
