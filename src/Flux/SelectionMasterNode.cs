/*
 * Writes or reads the SelectionMaster of the character on the Character port. Set assigns the
 * CommonCharController of the Master input, or clears it when that input is empty, and fires Out.
 * Get puts the master's GameObject on its output and fires Out, or fires None when there is no
 * master. Without a CommonCharController on the Character object, neither command fires anything.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Selection Master", "Characters", "0.7 0.7 1")]
	public class SelectionMasterNode : Node
	{
		public SelectionMasterNode() : base() {}
		
		[InputCommandPort("Set", "OnSet")]
		private CommandPort  set;
		
		[InputCommandPort("Get", "OnGet")]
		private CommandPort  get;
		
		[OutputCommandPort("Out")]
		private CommandPort output;

		[OutputCommandPort("None")]
		private CommandPort none;
		
		[InputDataPort("Character", "")]
		private GameObjectPort character;				

		[InputDataPort("Master", "")]
		private GameObjectPort inputMaster;			
	
		[OutputDataPort("Master", "")]
		private GameObjectPort outputMaster;				
		
		private CommonCharController _controller;
		
		protected override void _Reset()
		{
			_controller = null;
		}
		
		private void OnSet()
		{						
			if (character.Value)
			{
				_controller = character.Value.GetComponent<CommonCharController>();
				if (_controller)
				{
					if (inputMaster.Value)
					{
						// A master object without a CommonCharController also leaves the master
						// null, yet Out still fires.
						_controller.SelectionMaster = inputMaster.Value.GetComponent<CommonCharController>();
					}
					else
					{
						_controller.SelectionMaster = null;
					}
						
					output.Activate();
				}
			}			
		}
		
		private void OnGet()
		{						
			if (character.Value)
			{
				_controller = character.Value.GetComponent<CommonCharController>();
				if (_controller)
				{
					outputMaster.Value = _controller.SelectionMaster ? _controller.SelectionMaster.gameObject : null;
					if (outputMaster.Value!=null)
					{						
						output.Activate();
					}
					else
					{
						none.Activate();
					}
				}
			}			
		}
	}
}
