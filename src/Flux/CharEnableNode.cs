/*
 * Flux graph node that switches parts of a character on or off: the whole GameObject, the
 * CommonCharController component and its mesh renderers, each chosen by a flag. Enable and Disable
 * store the wanted state in _currentState and then apply it through _SetState. When enabling with
 * resetAnimator, the character is respawned if its GameObject was toggled; otherwise only its
 * animator is reset.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Char enable",
					 "Characters",
					 "0.7 0.7 1",
					 null,
					 null)]
	[AddComponentMenu("")]
	public class CharEnableNode : Node
	{
		[InputDataPort("Character", "OnChar")]
		GameObjectPort character;
		[InputCommandPort("Enable", "OnEnableNode")]
		CommandPort on;
		[InputCommandPort("Disable", "OnDisableNode")]
		CommandPort off;
		public bool affectGameObject = false;
		public bool affectController = true;
		public bool affectMesh = false;
		public bool resetAnimator = true;
		CommonCharController _controller;
		bool _currentState = true;
		
		#region implemented abstract members of Node
		
		protected override void _Reset ()
		{
			_controller = null;
			_currentState = true;
		}
		
		#endregion
		
		private void OnChar()
		{
			if(character.Value)
			{
				_controller = character.Value.GetComponent<CommonCharController>();
			}
		}
		
		private void _SetState()
		{
			if(_controller == null)
			{
				OnChar();
			}
			if(_controller)
			{
				// The GameObject is reached through the Character port, so this step relies on
				// that port's value even when the controller was cached earlier.
				if(affectGameObject)
				{
					character.Value.SetActive(_currentState);
				}
				
				if(affectController)
				{
					_controller.enabled = _currentState;
				}
				
				// The reset runs after the GameObject and controller are switched back on.
				// Disabling never resets.
				if(resetAnimator && _currentState)
				{
					if(affectGameObject)
					{
						_controller.Spawn();
					}
					else
					{
						_controller.ResetAnimator();
					}
				}
				
				
				// Skinned and plain mesh renderers below the controller are both toggled. A
				// player's fezObject renderer is toggled as well, wherever it sits in the
				// hierarchy.
				if(affectMesh)
				{
					SkinnedMeshRenderer[] renderers = _controller.GetComponentsInChildren<SkinnedMeshRenderer>();
					foreach(SkinnedMeshRenderer rend in renderers)
					{
						rend.enabled = _currentState;
					}

					MeshRenderer[] meshes = _controller.GetComponentsInChildren<MeshRenderer>();
					foreach(MeshRenderer mesh in meshes)
					{
						mesh.enabled = _currentState;
					}

					BlackController player = _controller as BlackController;
					if(player && player.fezObject)
					{
						MeshRenderer fezMesh = player.fezObject.GetComponent<MeshRenderer>();
						if(fezMesh)
						{
							fezMesh.enabled = _currentState;
						}
					}
				}
			}
		}
		
		private void OnEnableNode()
		{
			_currentState = true;
			_SetState();
		}
		
		private void OnDisableNode()
		{
			_currentState = false;
			_SetState();
		}
	}
}
