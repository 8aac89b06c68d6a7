/*
 * Stores one on/off flag per checkpoint sequence number and, when the graph's reset context fires,
 * triggers On or Off from the flag saved for the checkpoint being reset to. Init borrows the
 * master checkpoint's reset context when the graph has none yet, then subscribes to it.
 */
using UnityEngine;
using System.Collections.Generic;
using BlackTheFall;

namespace Flux
{
    [NodeDescription("Checkpoint","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class CheckpointNode : Node
    {
        public bool state;

        [OutputCommandPort("On")]
        private CommandPort	on;
		[OutputCommandPort("Off")]
        private CommandPort	off;

		[SerializeField]
		private List<bool>	_states;

		public PlayerCheckpoint	masterCheckpoint;

		public bool GetState(int sequence)
		{
			if(_states == null || sequence >= _states.Count)
				return false;
			return _states[sequence];
		}

		public void SetState(int sequence, bool value)
		{
			if(_states == null)
				_states = new List<bool>();
			// Pads with false so the index exists, e.g. sequence 3 on an empty list adds four
			// entries, then sets index 3.
			while(_states.Count <= sequence)
				_states.Add(false);
			_states[sequence] = value;
		}

		public void InsertState(int sequence, bool value)
		{
			// Only inserts inside the current range, shifting later entries up by one; an index at
			// or past the end leaves the list unchanged.
			if(_states != null && sequence < _states.Count)
				_states.Insert(sequence, value);
		}

		protected override void _Init()
		{
			if(parentGraph.ResetContext == null && masterCheckpoint != null)
			{
				parentGraph.ResetContext = masterCheckpoint.ResetContext;
			}
			if(parentGraph.ResetContext != null)
			{
				// Removing before adding keeps a single subscription when init runs more than
				// once.
				parentGraph.ResetContext.OnResetEvent -= OnResetEvent;
				parentGraph.ResetContext.OnResetEvent += OnResetEvent;
			}
		}

		public void OnResetEvent(ResetContext context, System.Object data)
		{
			PlayerCheckpoint	checkpoint = data as PlayerCheckpoint;

			// Defaults to off when the sequence has no stored entry.
			state = false;
			if(checkpoint.checkpointSequence < _states.Count)
				state = _states[checkpoint.checkpointSequence];
			Run();
		}

		public void Run()
		{
			if(state)
				on.Activate();
			else
				off.Activate();
		}
	}
}
