/*
 * Pushes a target object with a physics impulse once a character interaction completes. With
 * holdKey set, InteractionRunning times how long Space is held. Release, or reaching holdTime,
 * completes the interaction, applies an impulse that grows with the hold duration, and from then
 * on keeps clearing InteractLoop. _ApplyImpulse adds a convex MeshCollider and a Rigidbody to the
 * target if they are missing.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
[AddComponentMenu("")]
[NodeDescription("Interact rigidbody", "Interact", "0.85 0.85 0.2")]
public class InteractRigidbodyNode : BaseInteractNode
{	
	[InputCommandPort("Start", "OnStart")]
	CommandPort start;
	[InputDataPort("Enabled", "")]
	DataPort<bool> enabled;
	
	[OutputCommandPort("End")]
	CommandPort end;
	
	public GameObject target;
	
	public Mesh collisionMesh;
	/// <summary>
	/// These are applied only to a collider that this node creates. An existing MeshCollider keeps
	/// its own mesh and material.
	/// </summary>
	public PhysicMaterial collisionMaterial;
	
	public bool holdKey;
	public float mass = 1f;
	public float friction;
	public float impulse = 1f;
	public float multiplier = 1f;
	public float holdTime = 3f;
	protected bool _interacting;
	protected float _startTime;
	protected bool _completed;
	
	protected override void _Reset()
	{
		_interacting = false;
		_completed = false;
		_startTime = 0f;
		enabled.Value = true;
	}
	
	protected override void SetupInteractionSequence()
	{
		base.SetupInteractionSequence();
		
		_playerController.animator.GetBehaviour<CharAnimBehaviour>().AnimEnterEventHandler += new CharAnimBehaviour.AnimEnterEvent(ManipulateStateStart);
		_playerController.animator.GetBehaviour<CharAnimBehaviour>().AnimExitEventHandler += new CharAnimBehaviour.AnimExitEvent(ManipulateStateEnd);

		_interacting = true;
		
		// With holdKey set, _interacting stays false until Space is first pressed, and that press
		// records _startTime.
		if(holdKey)
		{
			_interacting = false;
		}
	}
	
	protected override void InteractionRunning()
	{
		// Once complete, InteractLoop is cleared every frame so the character's loop is released.
		if(_completed)
		{
			_playerController.InteractLoop = false;
			return;
		}
		if(holdKey)
		{
			if(Input.GetKey(KeyCode.Space))
			{
				if(!_interacting)
				{
					_startTime = Time.time;
					_interacting = true;
				}
				else
				{
					float _holdT = Time.time - _startTime;
					if(_holdT>=holdTime)
					{
						_completed = true;
					}
				}
				
			}
			else
			{
				if(_interacting)
				{
					_completed = true;
				}
			}
			
			if(_completed)
			{
				// This local shadows the holdTime field and measures the actual hold. Example:
				// impulse 1, multiplier 1, held 3 s gives 1 × (1 + 3) = 4.
				float holdTime = Time.time-_startTime;
				_ApplyImpulse(holdTime);
				_interacting = false;	
			}
		}
	}
	
	protected override void InteractionEnd()
	{
		_playerController.animator.GetBehaviour<CharAnimBehaviour>().AnimEnterEventHandler -= new CharAnimBehaviour.AnimEnterEvent(ManipulateStateStart);
		_playerController.animator.GetBehaviour<CharAnimBehaviour>().AnimExitEventHandler -= new CharAnimBehaviour.AnimExitEvent(ManipulateStateEnd);
	}
	
	void ManipulateStateStart(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
	}
	void ManipulateStateEnd(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
	}
	/// <summary>
	/// A new Rigidbody gets mass and drag from the fields, with rotation frozen on X and Z so it
	/// can only turn around Y. The impulse is pushed along the character's forward direction.
	/// </summary>
	void _ApplyImpulse(float time)
	{
		MeshCollider _collider = target.GetComponent<MeshCollider>();
		if(_collider==null)
		{
			_collider = target.AddComponent<MeshCollider>();
			_collider.sharedMesh = collisionMesh;
			_collider.sharedMaterial = collisionMaterial;
			// Unity needs a convex mesh collider on a non-kinematic Rigidbody.
			_collider.convex = true;
		}
		Rigidbody _rb = target.GetComponent<Rigidbody>(); 
		if(_rb==null)
		{
			_rb = target.AddComponent<Rigidbody>();
			_rb.mass = mass;
			_rb.drag = friction;
			_rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
		}
		float appliedImpulse =impulse * (1f + time*multiplier);
		Debug.Log("Applying impulse:"+appliedImpulse);
		_rb.AddForce(_playerController.transform.forward * appliedImpulse, ForceMode.Impulse);
	}
}
}
