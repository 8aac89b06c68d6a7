/*
 * Fires Out on each frame a key goes down while the node is active. It watches either any key or
 * one specific KeyCode. The On and Off commands arm and disarm it, and a reset re-arms it.
 */
using UnityEngine;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [NodeDescription("KeyDown", "Events", 1.0f, 0.84f, 0.62f)]
    public class KeyDownNode : Node {
        [OutputCommandPort("Out")]
        private CommandPort output;

        [InputCommandPort("On", "OnActivate")]
        private CommandPort on;
        [InputCommandPort("Off", "OnDeactivate")]
        private CommandPort off;

        /// <summary>
        /// When true, any key press fires Out; keyCode is still checked on frames where no key went
        /// down.
        /// </summary>
        public bool anyKey = false;
        public KeyCode keyCode;

        /// <summary>
        /// Starts armed, so the node reacts to keys before any On command arrives.
        /// </summary>
        private bool _active = true;

        protected override void _Reset() {
            _active = true;
        }

        private void OnActivate() {
            _active = true;
        }

        private void OnDeactivate() {
            _active = false;
        }

        /// <summary>
        /// GetKeyDown is only true on the frame the key was pressed, so holding a key fires Out
        /// once, not every frame.
        /// </summary>
        private void Update() {
            if (_active) {
                if (anyKey && Input.anyKeyDown) {
                    output.Activate();
                }
                else {
                    if (Input.GetKeyDown(keyCode)) {
                        output.Activate();
                    }
                }
            }
        }
    }
} // namespace
