/*
 * Runs one interact action on the brain's "Interaction" marker, leaves the state when the action
 * signals Done or Error, and clears the marker on exit.
 */
using UnityEngine;

namespace BlackTheFall
{
    //  This action brings the animal to the interactable object to use it
    public class AIStateInteract : AIState
    {
        public AIAction    interactAction;              //  Main interact action for this state

        public override void OnRemoveMarker(AIMarker marker, AISensor sensor)
        {
            AIMarker interactMarker = brain.GetMarker("Interaction");
            // Only a removal of the current interaction marker that comes from no sensor (null)
            // cancels the interaction.
            if (marker == interactMarker && sensor == null)
            {
                brain.SetMarker(null, "Interaction");
                brain.EndAction(interactAction);
            }
        }

        public override void OnSignal(string name)
        {
            if (name == "Done" || name == "Error")
            {
                brain.State = null;
            }
        }

        public override void OnEnter()
        {
            AIMarker marker = brain.GetMarker("Interaction");

            // Without an Interaction marker no action starts.
            if (marker)
            {
                brain.StartAction(interactAction);
            }
        }

        public override void OnExit()
        {
            brain.SetMarker(null, "Interaction");
        }
    }
}
