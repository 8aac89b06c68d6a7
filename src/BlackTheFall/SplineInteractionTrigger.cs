/*
 * Allows the player to interact only when their current spline passes close to this trigger; any
 * other character is always allowed.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class SplineInteractionTrigger : InteractionTrigger
    {
        public float useDistance = 0.5f;

        protected override bool _ValidateInteraction(CommonCharController character) {
            // Check if this is the player
            if (character == GameManager.Instance.PlayerController) {
                // Get spline position closest to this transform
                SplineCharController player = GameManager.Instance.PlayerController;

                float splineParam = player.CurrentSpline.GetClosestPointParam(transform.position, 5, 0f, 1f, 0.01f);
                Vector3 position = player.CurrentSpline.GetPositionOnSpline(splineParam);
                // Height is copied from the trigger, so only horizontal distance counts. For
                // example, a point 0.3 along and 2 below gives 0.3, which is under the 0.5
                // default.
                position.y = transform.position.y;

                if (Vector3.Distance(transform.position, position) < useDistance) {
                    return true;
                }

                return false;
            }

            // Valid for anyone else
            return true;
        }
    }
}
