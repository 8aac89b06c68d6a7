/*
 * Relays events from a BreakableObject into the node graph. After _Init, each hit on the target
 * fires the Hit output, and its destruction fires Destroyed.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Breakable object", "Actors", "1 0.62 0.226")]
    public class BreakableObjectNode : Node
    {
        // OUTPUTS
        [OutputCommandPort("Hit")]
        CommandPort hit;

        [OutputCommandPort("Destroyed")]
        CommandPort destroyed;

        // VARIABLES

        public BreakableObject target;

        protected override void _Init()
        {
            if (target != null)
            {
                // Each handler is removed before it is added, so if _Init runs more than once the
                // node stays subscribed only once and fires each output once per event.
                target.OnObjectHitHandler -= OnObjectHit;
                target.OnObjectHitHandler += OnObjectHit;

                target.OnObjectDestroyedHandler -= OnObjectDestroyed;
                target.OnObjectDestroyedHandler += OnObjectDestroyed;
            }
        }

        void OnObjectHit()
        {
            hit.Activate();
        }

        void OnObjectDestroyed()
        {
            destroyed.Activate();
        }
    }
}
