/*
 * Holds back the AIBrain on the same GameObject until this action runs: Awake clears its canStart
 * flag and Run sets it again.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class AIBrainEnableAction : ObjectsEnableAction
    {
        private AIBrain _brain;
        private void Awake()
        {
            _brain = GetComponent<AIBrain>();
            if(_brain)
                _brain.canStart = false;
        }

        public override void Run()
        {
            if(_brain)
                _brain.canStart = true;
        }
    }
}
