/*
 * Makes a spline-controlled character face a target object. If the target lies behind the
 * character, Turn issues a move in the opposite facing direction and waits for the controller's
 * end-of-turn event, then stops the move and fires End. If the target is already ahead, End fires
 * at once. The Character port must have filled _charController through OnChar before Turn is used.
 */
using BlackTheFall;
using UnityEngine;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Turn to", "AI/Old", "0.7 0.7 0.8")]
    public class TurnToNode : Node
    {
        // INPUTS
        // Turns the character towards given direction vector
        [InputCommandPort("Turn", "OnTurn")]
        CommandPort run;

        // OUTPUTS
        // Invokes when the character completes the rotation
        [OutputCommandPort("End")]
        CommandPort end;

        [InputDataPort("Character", "OnChar")]
        GameObjectPort charObject;

        [InputDataPort("Target", "")]
        GameObjectPort target;

        private SplineCharController _charController;

        protected override void _Reset()
        {
            // The handler is detached so a turn still pending at reset does not fire End later.
            if (_charController != null)
                _charController.OnEndTurnHandler -= new CommonCharController.OnEndTurn(OnCharTurn);
            _charController = null;
        }

        void OnChar()
        {
            if (charObject.Value)
            {
                _charController = charObject.Value.GetComponent<SplineCharController>();
            }
        }

        void OnTurn()
        {
            // With no target, Turn returns without firing End.
            if (target.Value == null) return;

            Vector3 targetDirection = (target.Value.transform.position - charObject.Value.transform.position).normalized;
            // The dot product is negative when the target is more than 90 degrees from forward; a
            // target directly behind gives -1, and one to the side gives 0, which counts as ahead.
            float ret = Vector3.Dot(charObject.Value.transform.forward, targetDirection);
            //Turn
            if (ret < 0)
            {
                // A move toward the negated FacingDirection is issued, and End is deferred to
                // OnCharTurn when the controller raises OnEndTurn.
                _charController.Move(-_charController.FacingDirection, 0, false);
                _charController.OnEndTurnHandler +=
                    new CommonCharController.OnEndTurn(OnCharTurn);
            }
            else
            {
                end.Activate();
            }
        }

        void OnCharTurn()
        {
            // A zero move halts the movement started in OnTurn. The handler then unsubscribes so
            // one turn produces one End.
            _charController.Move(0, 0, false);
            end.Activate();
            _charController.OnEndTurnHandler -=
                new CommonCharController.OnEndTurn(OnCharTurn);
        }
    }
}
