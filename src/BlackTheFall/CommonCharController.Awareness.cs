/*
 * Keeps the character's body, gaze, fatigue, mood layers and death state in step with the
 * animator. Trigger callbacks fill two lists: interest points near the character and solid
 * colliders it touches. Each frame Update_Awareness asks CanLookAround, and only when allowed
 * re-scores the interest points in _PickInterestPoint to choose a look-at target. Update_Tired and
 * Update_EmotionalState turn running totals into animator layer weights, and collider-size changes
 * propagate to the player trigger and head target. The _InitState/_InitCharState and
 * _ResetCharState fragments must run before these updates, since they create the lists and look up
 * the layer indices used here.
 */
using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{
public abstract partial class CommonCharController : MonoBehaviour {

	//#########################
	// Start - Private class members
	protected void _CheckAbordNonInterruptable()
	{
		// Nothing is released while the non-interruptable state is zero; otherwise each of the
		// five flags still set releases its own hold once and is cleared, so a second call
		// releases nothing more.
		if(_noninterruptableState != 0)
		{
			if(_jumpNoninterruptable)
			{
				SetStateAsNoninterruptable(false, "_CheckAbordNonInterruptable jump"); _jumpNoninterruptable = false;
			}
			if(_ledgesNoninterruptable)
			{
				SetStateAsNoninterruptable(false, "_CheckAbordNonInterruptable ledges"); _ledgesNoninterruptable = false;
			}
			if(_fallNoninterruptable)
			{
				SetStateAsNoninterruptable(false, "_CheckAbordNonInterruptable fall"); _fallNoninterruptable = false;
			}
			if(_eventNoninterruptable)
			{
				SetStateAsNoninterruptable(false, "_CheckAbordNonInterruptable event"); _eventNoninterruptable = false;
			}
			if(_stopWallNoninterruptable)
			{
				SetStateAsNoninterruptable(false, "_CheckAbordNonInterruptable wall"); _stopWallNoninterruptable = false;
			}
		}
	}
	// End - Private class members
	//#########################
	
	//#########################
	// Start - ExternalAnimationEvent implementation
	public event ExternalAnimationEvent ExternalAnimationEventHandler;
	/// <summary>
	/// The null check keeps an event with no subscribers from throwing when the animation event
	/// fires.
	/// </summary>
	private void ExternalAnimationEventProxy(string param) { if(ExternalAnimationEventHandler != null) ExternalAnimationEventHandler (param); }
	// End - ExternalAnimationEvent implementation
	//#########################
	
	//#########################
	// Start - PlayerTrigger event pipeline management

	// @param TRIGGER_TYPE triggerType The trigger event type
	// @param Collider other The collider that triggered the event
	protected void PlayerTriggerEvent(TRIGGER_TYPE triggerType, Collider other)
	{
		// Colliders carrying the ignore tag never reach any handler.
		if(other.CompareTag(c_ignore_player_trigger_event)) return;
		
		bool ret = this._PlayerTriggerEvent_Ledges(triggerType, other); if(ret) return;
	}
	// End - PlayerTrigger event pipeline management
	//#########################

	//#####################
	// Start - Animation interruption [[ Interruptable animations ]]
	protected virtual bool _ResetInterruptedAnimation()
	{
		// Resetters are asked in the order jump, fall, ledges; the first that reports a reset ends
		// the chain, and false means none applied.
		bool ret = this._ResetInterruptedAnimation_Jump(); if(ret) return true;
		ret = this._ResetInterruptedAnimation_Fall(); if(ret) return true;
		ret = this._ResetInterruptedAnimation_Ledges(); if(ret) return true;
		return false;
	}
	// End - Animation interruption [[ Interruptable animations ]]
	//#####################

	//#########################
	// Start - Events
	public event OnEndTurn OnEndTurnHandler;
	public event OnBeginTurn OnBeginTurnHandler;
	public event OnCharacterDeath OnCharacterDeathHandler;
	
	/// <summary>
	/// The character passes itself so one listener can serve several characters.
	/// </summary>
	protected virtual void _AtOnCharacterDeathHandler() { if(OnCharacterDeathHandler != null) OnCharacterDeathHandler (this); }
	
	protected virtual void _OnBeginTurn()
	{
		if(OnBeginTurnHandler != null) OnBeginTurnHandler ();
	}
	/// <summary>
	/// Empty hook for subclasses; the begin and end variants raise their events.
	/// </summary>
	protected virtual void _OnTurn() { }
	protected virtual void _OnEndTurn()
	{
		if(OnEndTurnHandler != null) OnEndTurnHandler ();
	}
	
	protected virtual void _OnInterruptNormalAnims()
	{
		// Drops the jump animator flag and releases any ledge hold, as a fall would.
		global::Utils.AnimStateManager.ChangeState(this.animator, ref _jump, false);
		this._ResetLedgeBecauseOfFall();
	}
	// End - Events
	//#########################
	
	//#####################
	// Start - Useful Functions
	// @param height The new height to assume. If not set or MaxValue, the default height will be used
	// @param bias The bias for the collider center
	// @param bakedAnim TRUE if we've just reverted from a baked animation, FALSE if we are going to play a baked animation
	protected virtual void _UpdateCharControllerSize(float height = float.MaxValue, float bias = 0f, bool bakedAnim = false)
	{
		// Without a body collider nothing is resized, and the trigger and head target are left as
		// they are.
		if(this.charCapsule == null) return;
		
		// Feet height read before any change; the baked-animation branch subtracts the value read
		// again below.
		float float_y = _charPos.y;
		
		// The body collider may be either kind; the cast to the other kind gives null, so at most
		// one branch below acts on it.
		CapsuleCollider capsule = this.charCapsule as CapsuleCollider;
		BoxCollider box = this.charCapsule as BoxCollider;
		
		// float.MaxValue is the default and means "derive the height from the head nub": head at y
		// 1.8, feet at 0.1 and bias 0.05 give a height of 1.75.
		if(height == float.MaxValue)
		{
			float head_height = this.headNub.transform.position.y;
			
			if(capsule) capsule.height = head_height - float_y + bias;
			else if(box) box.size = new Vector3(box.size.x, head_height - float_y + bias, box.size.z);
		}
		else
		{
			if(capsule) capsule.height = height;
			else if(box) box.size = new Vector3(box.size.x, height, box.size.z);
		}
		
		// The center offset scales with the height ratio: a normal height of 2 and a new height of
		// 1 give a coefficient of 0.5, so the center becomes half of _normalCapsuleHeightBias. The
		// coefficient stays 1 if the collider is neither kind.
		float normal_height_coef = 1f;
		if(capsule) normal_height_coef = capsule.height / _normalCapsuleHeight;
		else if(box) normal_height_coef = box.size.y / _normalCapsuleHeight;
		
		// Tricky code to always keep the bottom point of a baked animation at the same place
		float final_bias = normal_height_coef * _normalCapsuleHeightBias;

		if(bakedAnim)
		{
			// The change in feet height between entry and here is added to the center so the
			// collider's bottom stays where the baked animation put it.
			float bakedDif2 = float_y - _charPos.y;
			final_bias += bakedDif2;
		}
		
		// Only the center's y changes; x and z keep whatever they were.
		if(capsule) capsule.center = new Vector3(capsule.center.x, final_bias, capsule.center.z);
		else if(box) box.center = new Vector3(box.center.x, final_bias, box.center.z);
		
		// The trigger volume and head target follow the new size.
		this._OnUpdateCharControllerTrigger();
	}
	
	protected void _UpdateHeadTargetPos()
	{
		// Unity's object test treats a missing or destroyed component as false.
		if(this.headTarget && this.charCapsule)
		{
			CapsuleCollider capsule = this.charCapsule as CapsuleCollider;
			if(capsule)
			{
				// The head target sits at the top of the body in local space, one collider height
				// above the origin.
				this.headTarget.localPosition = new Vector3(0f, capsule.height, 0f);
			}
			else
			{
				BoxCollider box = this.charCapsule as BoxCollider;
				if(box)
				{
					this.headTarget.localPosition = new Vector3(0f, box.size.y, 0f);
				}
			}
		}
	}
	
	protected void _RestoreHeight()
	{
		if(this.charCapsule)
		{
			// No work unless the current height differs from the normal one.
			float height = this.GetCharHeight();
			
			if(height != _normalCapsuleHeight)
			{
				CapsuleCollider capsule = this.charCapsule as CapsuleCollider;
				BoxCollider box = this.charCapsule as BoxCollider;
				
				if(capsule)
				{
					// Height and center both return to their normal values, matching a coefficient
					// of 1 in _UpdateCharControllerSize.
					capsule.height = _normalCapsuleHeight;
					capsule.center = new Vector3(capsule.center.x, _normalCapsuleHeightBias, capsule.center.z);
				}
				else if(box)
				{
					box.size = new Vector3(box.size.x, _normalCapsuleHeight, box.size.z);
					box.center = new Vector3(box.center.x, _normalCapsuleHeightBias, box.center.z);
				}
				
				this._OnUpdateCharControllerTrigger();
			}
		}
	}
	
	protected void _OnUpdateCharControllerTrigger()
	{
		// Due to character height change, certain triggers volumes need to be updated, like the trigger volume for the player trigger system
		if(this.playerTrigger)
		{
			// Only a capsule body is mirrored; a box body leaves the trigger volume unchanged.
			CapsuleCollider charCapsule = this.charCapsule as CapsuleCollider;
			if(charCapsule)
			{
				// The trigger needs its own CapsuleCollider, otherwise it is left alone.
				CapsuleCollider playerTriggerCapsule = this.playerTrigger.GetComponent<CapsuleCollider>();
				if(playerTriggerCapsule != null)
				{
					playerTriggerCapsule.height = charCapsule.height;
					// Only the center's y is copied, so the trigger keeps its own x and z offsets.
					playerTriggerCapsule.center = new Vector3(playerTriggerCapsule.center.x, charCapsule.center.y, playerTriggerCapsule.center.z);
				}
			}
		}
		
		// The head target is updated even when there is no player trigger.
		this._UpdateHeadTargetPos();
	}
	
	protected void _EnableBoneRigidbody(Transform parent, bool enable)
	{
		// GetComponentInChildren returns the object's own Transform first, so iterating it walks
		// the direct children of parent.
		if(parent.GetComponentInChildren<Transform>())
		{
			foreach( Transform current in parent.GetComponentInChildren<Transform>())
			{
				Rigidbody rigidbody = current.GetComponent<Rigidbody>();
				if(rigidbody)
				{
					// A bone's rigidbody is simulated only while the ragdoll is on; off, it goes
					// back to kinematic so the animator drives it.
					rigidbody.isKinematic = !enable;
					// Only bones with RagdollSounds also switch layer: to CharNoCol while
					// ragdolled, back to the character's layer when not.
					RagdollSounds sounds = current.GetComponent<RagdollSounds>();
					if(sounds)
					{
						sounds.enabled = enable;
						if(enable) current.gameObject.layer = LayerMask.NameToLayer("CharNoCol");
						else  current.gameObject.layer = this.gameObject.layer;
					}
				}
				// Recursion runs on every child, with or without a rigidbody, so the whole
				// skeleton under the root is reached.
				this._EnableBoneRigidbody(current, enable);
			}
		}
	}
	
	public void EnableRagdoll(bool enable)
	{
		// The bones' rigidbodies take the body over from the animator, and give it back; asking for the
		// state the body is already in does nothing (a new character counts as ragdoll until reset).
		if(_isRagdoll == enable) return;
		// The state is stored before walking bones so a repeat request returns at the check above.
		_isRagdoll = enable;
		// Bones are walked from bip01; with no root assigned only the animator is toggled.
		if(this.bip01) this._EnableBoneRigidbody(this.bip01, enable);
		// The animator is disabled while ragdolled so it stops writing poses over the simulated
		// bones.
		if(this.animator) this.animator.enabled = !enable;
	}
	
	public void ApplyRagdollForce(Transform bone, Vector3 force, float decreaseRate)
	{
		Rigidbody rigidbody = bone.GetComponent<Rigidbody>();
		if(rigidbody)
		{
			// VelocityChange ignores mass, so every bone gets the same speed change for the same
			// force.
			rigidbody.AddForce(force, ForceMode.VelocityChange);
			
			// The force decays only after a bone that has a rigidbody: 10 with a rate of 0.5 gives
			// 5 to its children and 2.5 to the next level if they too have rigidbodies. Vector3 is
			// a value, so siblings all receive the same amount.
			force *= decreaseRate;
		}
		
		// Same child walk as _EnableBoneRigidbody: the returned Transform is the bone itself.
		if(bone.GetComponentInChildren<Transform>())
		{
			foreach( Transform current in bone.GetComponentInChildren<Transform>())
			{
				this.ApplyRagdollForce(current, force, decreaseRate);
			}
		}
	}
	
	// End - Useful Functions
	//#####################
	
	/*
 	*	
 	*	_____             _       _   _    _              _          _ _   _     
 	*	|_   _|           (_)     | | | |  / _|            | |        (_) | (_)    
 	*	  | |_ __ __ _  ___ _ _ __ | |_| | | |_ __ ___  ___| |__   __ _ _| |_ _ ___ 
 	*	  | | '__/ _` |/ __| | '_ \| __| | |  _/ __/ _ \/ __| '_ \ / _` | | __| / __|
 	*	  | | | | (_| | (__| | | | | |_| | | || | |  __/\__ \ | | | (_| | | |_| \__ \
 	*	  \_/_|  \__,_|\___|_|_| |_|\__| | |_| |_|\___||___/_| |_|\__,_|_|\__|_|___/
 	*                                                                   
	*	
 	*	
 	*/
	
	//#########################
	// Start - Interest Points system; managed inside PlayerLargeProximityTrigger class
	
	// Initializes the char state fragment
	// Part of the chain of functions _InitState__InitState_Awareness,
	// _ResetCharState_, _ResetCharState__ResetCharState_Awareness
	private void _InitCharState_Awareness()
	{
		// A fresh list on init drops every point tracked before.
		this._interestPoints = new List<CommonCharController.DetectedInterestPoint> ();

		// Existing awareness factors are kept; defaults are created only when none are set.
		if (this._awarenessFactors == null)
			this._awarenessFactors = new CharInterestPointsAwarenessFactors ();
		
		// The touched-collider list is also rebuilt from empty.
		this._colliders = new List<Utils.MovingCollider>();
	}
	
	// Resets the char state fragment
	// Part of the chain of functions _InitState_, _InitState__InitState_Awareness,
	// _ResetCharState__ResetCharState_Awareness
	private void _ResetCharState_Awareness(bool onlyAnimator)
	{
		// A zero block duration lets CanLookAround evaluate its conditions on the next call.
		this._lookAroundCheckTime = 0;
		this._lookAroundCheckBlockDuration = 0;
		// Counted as moving until _UpdateMovingColliders recomputes the flag.
		this._hasMovingColliders = true;
	}
	
	
	// Manages interest points for this character
	protected void PlayerLargeProximityEventHandler(TRIGGER_TYPE trigger, PLAYER_LARGE_PROXIMITY_COLLIDER colliderType, Transform collider)
	{
		// Other proximity collider kinds are ignored by this handler.
		if(colliderType == PLAYER_LARGE_PROXIMITY_COLLIDER.INTEREST_POINT)
		{
			// Designator targets get a per-target clone of defaultInterestPoint, pointed at the
			// collider's transform.
			if(collider.gameObject.layer == Utils.c_layer_DesignatorTargets)
			{
					// Only enter events apply here; such points leave the list in
					// _PickInterestPoint once their target transform is gone.
					if(trigger == TRIGGER_TYPE.TRIGGER_ENTER)
					{
						// Check if already controlling this interest point
						for(int i = 0; i < this._interestPoints.Count; ++i)
						{
							// Duplicates are detected by the target transform the clone points at.
							if( this._interestPoints[i].interestPoint.customInterestPointTransform == collider ) return;
						}

						// With no template nothing can be cloned, so the target is not tracked.
						if (this.defaultInterestPoint == null) return;

						DetectedInterestPoint interestPoint = new  DetectedInterestPoint ();
						interestPoint.interestPoint = Instantiate(this.defaultInterestPoint);
						
						{
							// Set the proper GameObject in the Interest Point object. The only
							// reason we can't do this in advance is we have to instantiate at runtime
							interestPoint.interestPoint.type = InterestPoint.INTEREST_POINT_TYPE.DESIGNATOR_TARGET;
							interestPoint.interestPoint.name = collider.name + " Interest Point";
							interestPoint.interestPoint.customInterestPointTransform = collider;
						}
						// float.MinValue makes Time.time minus it huge, so a new point passes the
						// in-between wait check at once.
						interestPoint.lastLookAtTime = float.MinValue;

						this._interestPoints.Add(interestPoint);
					}
			}
			else
			{
				// First get interest points for regular game objects
				InterestPoint interestPoint = collider.GetComponent<InterestPoint>();
				
				// Colliders without an InterestPoint component are not interest points and are
				// ignored.
				if(interestPoint)
				{
					if(trigger == TRIGGER_TYPE.TRIGGER_ENTER)
					{
						// Check if already controlling this interest point
						for(int i = 0; i < this._interestPoints.Count; ++i)
						{
							// Duplicates here are detected by the component itself.
							if(this._interestPoints[i].interestPoint == interestPoint) return;
						}
						
						DetectedInterestPoint ip = new DetectedInterestPoint();
						ip.interestPoint = interestPoint;
						// The type is written on the scene component itself, not on a copy.
						ip.interestPoint.type = InterestPoint.INTEREST_POINT_TYPE.USER_DEFINED;
						ip.lastLookAtTime = float.MinValue;
						this._interestPoints.Add(ip);
					}
					else if(trigger == TRIGGER_TYPE.TRIGGER_EXIT)
					{
						// Remove from the list when the exit event is delivered
						for(int i = 0; i < this._interestPoints.Count; ++i)
						{
							if(this._interestPoints[i].interestPoint == interestPoint)
							{
								// Only the first match is removed; user-defined points are not
								// destroyed, just forgotten.
								this._interestPoints.RemoveAt(i);
							
								return;
							}
						}
						
					}
				}
			}
		}
	}
	
	protected void _UpdateMovingColliders()
	{
		// The flag is rebuilt each call and ends true if any live collider moved more than 0.0001
		// on any axis from its stored prevPos.
		this._hasMovingColliders = false;
		for(int i = 0, j = this._colliders.Count; i < j; ++i)
		{
			// Entries whose collider was destroyed are skipped but stay in the list.
			if(this._colliders[i].collider)
			{
				Vector3 pos = this._colliders[i].collider.transform.position;
				Vector3 dif = pos - this._colliders[i].prevPos;
				if(Mathf.Abs(dif.x) > 0.0001f || Mathf.Abs(dif.y) > 0.0001f || Mathf.Abs(dif.z) > 0.0001f)
				{
					// MovingCollider is a reference type, so setting a field through the indexer
					// updates the stored entry.
					this._colliders[i].moving = true;
					this._hasMovingColliders = true;
				}
				else this._colliders[i].moving = false;
			}
		}
	}
	
	protected void PlayerCollisionEventHandler(TRIGGER_TYPE trigger, Collider collider)
	{
		// Trigger volumes never count as ground contacts.
		if(collider.isTrigger)
		{
			return;
		}

		// Enter adds a contact; every other trigger type removes one.
		if(trigger == TRIGGER_TYPE.TRIGGER_ENTER)
		{
			// Check if ground is not using collider of player or player own hierarchy
			if(this._ValidateGround(collider))
			{
				Transform parent = collider.transform.parent;
				
				// Colliders parented to the root, or to a child or grandchild of the root, belong
				// to the character and are skipped; deeper ones are not excluded.
				if(parent != base.transform)
				{
					if(parent != null && (parent.parent == base.transform || (parent.parent != null && parent.parent.parent == base.transform)))
					{
						// Collider belongs to the character's own hierarchy
					}
					else
					{
						// A collider already tracked is logged and not added twice.
						for(int i = 0, j = this._colliders.Count; i < j; ++i)
						{
							if(this._colliders[i].collider == collider)
							{
								Debug.Log("Collider already present: " + collider.name);
								return;
							}
						}
						
						Utils.MovingCollider movingCollider = new Utils.MovingCollider();
						movingCollider.collider = collider;
						// prevPos starts at the current position and the entry starts as moving.
						movingCollider.prevPos = collider.transform.position;
						movingCollider.moving = true;
						this._hasMovingColliders = true;
						this._colliders.Add(movingCollider);
					}
				}
			}
		}
		else 
		{
			// Only the first matching entry is removed.
			for(int i = 0, j = this._colliders.Count; i < j; ++i)
			{
				if(this._colliders[i].collider == collider)
				{
					this._colliders.RemoveAt(i);
					break;
				}
			}
		}

	}
	
	protected void _PickInterestPoint()
	{
		// fast check
		if (_interestPoints.Count == 0) {
			// With nothing tracked there is nothing to look at, so the current point is dropped.
			this._currInterestPoint = null;
			return;
		}

		// After this search idx is the current point's index, Count when the current point was
		// lost, or int.MaxValue when there was none; it is used at the end to stamp
		// lastLookAtTime.
		bool lostIP = false;
		int idx = int.MaxValue;
		if(this._currInterestPoint)
		{
			lostIP = true;
			idx = 0;
			for (; idx < this._interestPoints.Count; ++idx) {
				if ( this._interestPoints [idx].interestPoint == this._currInterestPoint ) {
					lostIP = false;
					break;
				}
			}
		}

		// alwasy pick an IP if our current IP has been removed

		bool pick = false;
		// Scoring runs at most every 0.5 seconds, except when the current point has vanished,
		// which forces a new pick.
		pick = Time.time - this._pickInterestPointLastStepTime > 0.5f;
		if ( pick || lostIP ) {

			this._pickInterestPointLastStepTime = Time.time;

			BoxCollider box = this.largeProximityTrigger.GetComponent<BoxCollider>();
			// center plus half the size is the box's far corner: center (0,1,0) and size (10,2,20)
			// give (5,2,10) before rotation.
			Vector3 detectionBounds = this._transform.rotation * (box.center + box.size / 2);	// **ATTENTION values must be multiplied by the absolute transform scale factor
			
			// Initialize the max look at weight to the minimum value, it will allow to use negative max look at weights :D
			float maxLookAtWeight = float.MinValue;
			InterestPoint maxLookAtWeightInterestPoint = null;
			
			// Raycast layer mask
			int rayCastLayerMask = Physics.DefaultRaycastLayers;
			rayCastLayerMask &=  ~Utils.GetCharNonCollidableLayersMask();
			rayCastLayerMask &=  ~(1 << Utils.c_layer_Player);
			rayCastLayerMask &=  ~(1 << Utils.c_layer_NPC);
			rayCastLayerMask &=  ~(1 << Utils.c_layer_Pet);
			
			// Another list, in case of emergency
			List<InterestPoint> emergencyInterestPointList = new List<InterestPoint>();
			float timeSincePrevLookAtIP = 0;
			
			// i is advanced by hand so a removal does not skip the entry that slides into its
			// slot.
			for(int i = 0; i < this._interestPoints.Count;)
			{
				DetectedInterestPoint ip = this._interestPoints[i];
				
				// If one of the two main references is missing go away!
				if(ip.interestPoint == null || (ip.interestPoint.type == InterestPoint.INTEREST_POINT_TYPE.DESIGNATOR_TARGET && ip.interestPoint.customInterestPointTransform == null))
				{
					// Only designator clones can be destroyed here: a user-defined point enters
					// this branch only when its reference is already null.
					if(ip.interestPoint)
					{
						if(ip.interestPoint == this._currInterestPoint)
						{
							this._currInterestPoint = null;
						}
						
						GameObject.DestroyImmediate(ip.interestPoint.gameObject);
					}

					this._interestPoints.RemoveAt(i);
					// No increment: RemoveAt moved the next entry into slot i.
					continue;
				}
				else ++i;
				
				// Compute the behind weight
				Transform intPointTransform = ip.interestPoint.customInterestPointTransform != null ? ip.interestPoint.customInterestPointTransform : ip.interestPoint.transform;
				// 1 means in front within lookAtClampMin; lower values mean further behind.
				float behindFactor = _ComputeInterestPointBehindFactor(intPointTransform);
				
				// Points with a factor of 0 are skipped.
				if(behindFactor > 0)
				{	// Only applies if the IP is not behind us

					float curLookAtWeight = 0;
					
					// Currently looking at weight
					if(ip.interestPoint == this._currInterestPoint)
					{	// this component will decrease as we keep looking at it for a while
						// The bonus for the current point fades from full to none between the min
						// and max look times: with products 2 and 6 seconds and 4 seconds spent,
						// (4-2)/(6-2) gives 0.5, so half the bonus; under 2 seconds the full
						// bonus, past 6 none.
						timeSincePrevLookAtIP = Time.time - this._currInterestPointPickTime;
						float alreadyLookAtFactor = 1 - 
							Mathf.Clamp01( 
								(timeSincePrevLookAtIP - this._awarenessFactors.minLookAtTime * ip.interestPoint.minLookAtTime)
								/ (ip.interestPoint.maxLookAtTime * this._awarenessFactors.maxLookAtTime - ip.interestPoint.minLookAtTime * this._awarenessFactors.minLookAtTime));
						curLookAtWeight += this._awarenessFactors.alreadyLookAtWeight * ip.interestPoint.alreadyLookAtWeight * alreadyLookAtFactor;
					}
					else
					{	// Don't pick the same IP unless a couple of seconds have passed
						timeSincePrevLookAtIP = Time.time - ip.lastLookAtTime;
						// A recently viewed point is skipped entirely: with a product of 3 seconds
						// and a look 1 second ago it is not scored.
						if(timeSincePrevLookAtIP < this._awarenessFactors.inbetweenMinTime * ip.interestPoint.inbetweenMinTime) continue;
					}

					// Importance weight
					curLookAtWeight += this._awarenessFactors.importance * ip.interestPoint.importance;

					// Distance weight
					Vector3 distanceVec = intPointTransform.position - this._charPos;
					// Each axis offset is divided by the half-extent and the worst axis is taken:
					// bounds (5,2,10) and offset (2.5,0,-5) give (0.5,0,0.5), so 0.5. Abs removes
					// the sign left by rotation.
					distanceVec.x = Mathf.Abs(distanceVec.x / detectionBounds.x);
					distanceVec.y = Mathf.Abs(distanceVec.y / detectionBounds.y);
					distanceVec.z = Mathf.Abs(distanceVec.z / detectionBounds.z);
					float maxAxisRelativeDist = Mathf.Max(distanceVec.x, Mathf.Max(distanceVec.y, distanceVec.z));
					curLookAtWeight -= maxAxisRelativeDist * ip.interestPoint.distanceWeight * this._awarenessFactors.distanceWeight;

					// Occlusion weight
					float weight = this._awarenessFactors.occludedWeight * ip.interestPoint.occludedWeight;
					// The raycast is spent only when occlusion actually carries weight.
					if(weight != 0)
					{
						distanceVec = intPointTransform.position - this.headNub.transform.position;
						Ray eyesToIP = new Ray(this.headNub.transform.position, distanceVec.normalized);
						const bool collideWithTriggers = false;
						RaycastHit iRes = Utils.GetIntersectionPointRay(eyesToIP, rayCastLayerMask, collideWithTriggers, float.PositiveInfinity, false, 0xFF0000);
						// A hit nearer than the point means something stands between the eyes and
						// it, and the full occlusion weight is subtracted.
						if(iRes.distance >= 0 && iRes.distance < distanceVec.magnitude) curLookAtWeight -= weight;
					}
					
					// Behind weight
					curLookAtWeight -= this._awarenessFactors.behindWeight * ip.interestPoint.behindWeight * (1 - behindFactor);

					// Choose IP
					if(curLookAtWeight >= 1 && curLookAtWeight > maxLookAtWeight)
					{
						maxLookAtWeight = curLookAtWeight;
						maxLookAtWeightInterestPoint = ip.interestPoint;
					}
					else if(maxLookAtWeightInterestPoint == null && curLookAtWeight > 0)
					{	
						float probability = UnityEngine.Random.Range(0, 1f);
						if(probability < curLookAtWeight)
						{
							emergencyInterestPointList.Add(ip.interestPoint);
						}
					}
				}
			}
			
			// The fallback list is used only when no strong candidate turned up.
			if(!maxLookAtWeightInterestPoint && emergencyInterestPointList.Count > 0)
			{	// If there's no good IP left pick one randomly from the ones in the throw dice list
				int random = UnityEngine.Random.Range(0, emergencyInterestPointList.Count);
				maxLookAtWeightInterestPoint = emergencyInterestPointList[random];
			}

			if(maxLookAtWeightInterestPoint)
			{
				// The pick time resets only on a change, so the bonus decay for a kept point keeps
				// running.
				if(this._currInterestPoint != maxLookAtWeightInterestPoint)
				{
					this._currInterestPoint = maxLookAtWeightInterestPoint;
					this._currInterestPointPickTime = Time.time;
				}
			}
			else
			{
				// Losing the point also stamps the time.
				if(this._currInterestPoint)
				{
					this._currInterestPoint = null;
					this._currInterestPointPickTime = Time.time;
				}
			}

			// Update last look at time
			if ( idx < this._interestPoints.Count ) {
				this._interestPoints [idx].lastLookAtTime = Time.time;
			}
		}
	}
	
	public virtual bool CanLookAround()
	{
		// A block lasts for its duration after being set: blocked at t=10 for 2 seconds, calls
		// until 12 return false; later the block is cleared and the conditions are checked again.
		if (this._lookAroundCheckBlockDuration != 0) {
			if ( Time.time - this._lookAroundCheckTime <= this._lookAroundCheckBlockDuration ) {
				return false;
			} else {
				this._lookAroundCheckBlockDuration = 0;
			}
		}
		
		// These conditions also start a 2-second block, so the character keeps looking ahead for a
		// while after they end.
		if( this._movement.value == (int) EMovementLocomotion.LOCOMOTION_MIRROR // to fast to look around, except for searching anims
		    || this.IsUsingAnItem()
		    || this._startFall.value || this._falling.value // can't rotate when falling
		   )
		{
			this._lookAroundCheckBlockDuration = 2f;
			this._lookAroundCheckTime = Time.time;
			return false;
		}
		
		// These conditions refuse only while they last, with no lingering block.
		if( this._jumpState.value != 0
		    || this._stopWall.value != 0
		    || this._turn.value
		    || this.IsPlayingIdleEventAnim()
		  )
		{
			return false;
		}
		
		return true;
	}

	protected void Update_Awareness()
	{
		if(this.CanLookAround() == false)
		{
			// Clears the look-at target while looking around is not allowed.
			this.SetLookAtTarget(null, 5f, 30f, 0, false, false, 0f, false, false);
		}
		else
		{
			// Picking runs only when looking around is allowed, so the 0.5-second timer does not
			// advance otherwise.
			this._PickInterestPoint();

			if(this._currInterestPoint)
			{
				// Designator points send the target object, user-defined ones their own object.
				if(this._currInterestPoint.customInterestPointTransform)
				{
					SetLookAtTarget(this._currInterestPoint.customInterestPointTransform.gameObject, 1.5f, 30f, 0, false, false, 0f, false, false);
				}
				else
				{
					SetLookAtTarget(this._currInterestPoint.gameObject, 1.5f, 30f, 0, false, false, 0f, false, false);
				}
			}
			else
			{
				SetLookAtTarget(null, 1.5f, 30f, 0, false, false, 0f, false, false);
			}
		}
	}
	
	protected float _ComputeInterestPointBehindFactor(Transform ip)
	{
		Vector3 dirVec = ip.position - this._charPos;
		// Vector3.Angle returns degrees in 0..180 between the direction to the point and forward.
		float dirVecAngle = Vector3.Angle(dirVec.normalized, this._transform.forward);

		if(dirVecAngle > this.lookAtClampMin)
		{
			// Linear falloff from min to max angle: min 60, max 120 and angle 90 give (120-90)/60
			// = 0.5; at or past 120 it is 0.
			return Mathf.Clamp01((this.lookAtClampMax - dirVecAngle) / (this.lookAtClampMax - this.lookAtClampMin));
		}
		else return 1.0f;
	}
	// End - Interest Points system; managed inside PlayerLargeProximityTrigger class
	//#########################
	
	/*
 	*	
 	*	_____      _   _      _   
 	*	/  ___|    | | | |    | |  
 	*	\ `--.  ___| |_| |_ __| |  
 	*	 `--. \/ _ \ __| __/ _` |  
 	*	/\__/ /  __/ |_| || (_| |  
 	*	\____/ \___|\__|\__\__,_|                                                                                
 	*
 	*	
 	*/
	
	//#########################
	// Start - Tired Management

	// Initializes the char state fragment
	// Part of the chain of functions _InitState__InitState_Tired, _ResetCharState_,
	// _ResetCharState__ResetCharState_Tired
	private void _InitState_Tired()
	{
		// GetLayerIndex gives -1 when the layer is missing; Update_Tired checks for that before
		// setting the weight.
		this._tiredLayerIdx = this.animator.GetLayerIndex("Tired Layer");
	}
	
	// Resets the char state fragment
	// Part of the chain of functions _InitState_, _InitState__InitState_Tired,
	// _ResetCharState__ResetCharState_Tired
	private void _ResetCharState_Tired()
	{
		this._tired = 0.0f;
		this._tiredState = TIRED_STATE.RESTING;
	}
	
	public TIRED_STATE TiredState { get{return this._tiredState;} }
	public float TiredStateFactor { get{return this._tiredStateFactor;} }
	
	protected void _Update_TiredState()
	{
		// The bands assume ascending thresholds. The factor is 1 inside a steady band and ramps
		// across a transition band: thresholds 10 and 20 with _tired 15 give 0.5 and
		// RESTING_TIRED.
		if(this._tired <= this.tiredTransitionThreshold)
		{
			this._tiredStateFactor = 1.0f;
			this._tiredState = TIRED_STATE.RESTING;
		}
		else if(this._tired <= this.tiredThreshold)
		{
			this._tiredStateFactor = (this._tired - this.tiredTransitionThreshold) / (this.tiredThreshold - this.tiredTransitionThreshold);
			this._tiredState = TIRED_STATE.RESTING_TIRED;
		}
		else if(this._tired <= this.veryTiredTransitionThreashold)
		{
			this._tiredStateFactor = 1.0f;
			this._tiredState = TIRED_STATE.TIRED;
		}
		else if(this._tired <= this.veryTiredThreashold)
		{
			this._tiredStateFactor = (this._tired - this.veryTiredTransitionThreashold) / (this.veryTiredThreashold - this.veryTiredTransitionThreashold);
			this._tiredState = TIRED_STATE.TIRED_VERY_TIRED;
		}
		else
		{
			this._tiredStateFactor = 1.0f;
			this._tiredState = TIRED_STATE.VERY_TIRED;
		}
	}

	/// <summary>
	/// Very tiring means fast movement (1.05 or more), climbing outside the two end states, or any
	/// jump state; using an item never counts.
	/// </summary>
	protected virtual bool _IsInVeryTiringAction()
	{
		if(this.IsUsingAnItem()) return false;

		return this._movementSpeed.value >= 1.05f
				|| (this._ledgeClimb.value != 0 && this._ledgeClimb.value != (int)E_LEDGE_CLIMB_STATE.END_CLIMB
				 && this._ledgeClimb.value != (int)E_LEDGE_CLIMB_STATE.GRAB_HORIZONTAL_END) || this._jumpState.value != 0;
	}
	
	/// <summary>
	/// Moderate effort is movement speed strictly between 0.2 and 1.05, not while stopped at a wall
	/// or using an item.
	/// </summary>
	protected virtual bool _IsInTiringAction()
	{
		if(this.IsUsingAnItem()) return false;
		if(this._stopWall.value != 0) return false;
		return this._movementSpeed.value > 0.2f && this._movementSpeed.value < 1.05f;
	}
	
	protected virtual void Update_Tired()
	{
		// While falling, tiredness and the tired layer weight are frozen.
		if(this._falling.value) return;
		
		float origTiredLayerWeight = this._tiredLayerWeight;
		
		bool tiring = this._IsInVeryTiringAction();
		if(tiring)
		{	
			// The rate depends on the band; the very-tired transition band uses its own speed, and
			// the total is capped at maxTiredThreashold.
			if(this._tired < this.veryTiredTransitionThreashold)
			{
				this._tired += this.increaseVeryTiredSpeed * Time.deltaTime;
			}
			else if(this._tired < this.veryTiredThreashold)
			{
				this._tired += this.increaseVeryTiredTransitionSpeed * Time.deltaTime;
			}
			else
			{
				this._tired += this.increaseVeryTiredSpeed * Time.deltaTime;
			}
			
			if(this._tired > this.maxTiredThreashold) this._tired = this.maxTiredThreashold;
		}
		else
		{
			tiring = this._IsInTiringAction();
			// Moderate effort can raise tiredness only up to veryTiredTransitionThreashold; at or
			// above that value it falls through to the recovery branch below.
			if(tiring &&  this._tired < this.veryTiredTransitionThreashold)
			{
				float prevTired = this._tired;
				if(this._tired < this.tiredTransitionThreshold)
				{
					this._tired += this.increaseTiredSpeed * Time.deltaTime;
				}
				else
				{
					this._tired += this.increaseTiredTransitionSpeed * Time.deltaTime;
				}
				
				// Caps the climb: a threshold of 50 with 49.9 pushed to 50.3 is set back to 50.
				if(prevTired < this.veryTiredTransitionThreashold && this._tired > this.veryTiredTransitionThreashold) this._tired = this.veryTiredTransitionThreashold;
			}
			else
			{
				// Recovery speed depends on the current band, and the total never drops below 0.
				if(this._tired < this.tiredTransitionThreshold)
				{
					this._tired -= this.decreaseTiredSpeed * Time.deltaTime;
				}
				else if(this._tired < this.tiredThreshold)
				{
					this._tired -= this.decreaseTiredTransitionSpeed * Time.deltaTime;
				}
				else if(this._tired < this.veryTiredTransitionThreashold)
				{
					this._tired -= this.decreaseVeryTiredSpeed * Time.deltaTime;
				}
				else if(this._tired < this.veryTiredThreashold)
				{
					this._tired -= this.decreaseVeryTiredTransitionSpeed * Time.deltaTime;
				}
				else
				{
					this._tired -= this.decreaseVeryTiredSpeed * Time.deltaTime;
				}
				
				if(this._tired < 0) this._tired = 0.0f;
			}
		}
		
		// The state and factor are refreshed from the new total before the layer weight is
		// derived.
		this._Update_TiredState();
		
		// Using an item fades the tired layer out at 1 per second instead of following tiredness.
		if(this.IsUsingAnItem())
		{	// Decrease if we're tired and the item wants to take over
			if(this._tiredLayerWeight != 0)
			{
				this._tiredLayerWeight -= 1 * Time.deltaTime;
				if(this._tiredLayerWeight < 0) this._tiredLayerWeight = 0;
			}
		}
		else
		{
			// The weight is the position inside the very-tired transition band, clamped to 0..1:
			// band 50 to 70 with tiredness 60 gives 0.5.
			this._tiredLayerWeight = (this._tired - this.veryTiredTransitionThreashold) / (this.veryTiredThreashold - this.veryTiredTransitionThreashold);
			if(this._tiredLayerWeight > 1) this._tiredLayerWeight = 1;
			else if(this._tiredLayerWeight < 0) this._tiredLayerWeight = 0;
		}
		
		// The animator is updated only on a change and only if the tired layer exists.
		if(origTiredLayerWeight != this._tiredLayerWeight && this._tiredLayerIdx != -1) this.animator.SetLayerWeight(this._tiredLayerIdx, this._tiredLayerWeight);
	}

	// End - Tired Management
	//#########################


	/*
 	*	
 	*	_____                _   _                   _    _____          _       
 	*	|  ___|              | | (_)                 | |  /  ___|        | |      
 	*	| |__ _ __ ___   ___ | |_ _  ___  _ __   __ _| |  \ `--.  ___ __ _| | ___  
 	*	|  __| '_ ` _ \ / _ \| __| |/ _ \| | _ \ / _` | |   `--. \/ __/ _` | |/ _ \ 
 	*	| |__| | | | | | (_) | |_| | (_) | | | | (_| | |  /\__/ / (_| (_| | |  __/ 
 	*	\____/_| |_| |_|\___/ \__|_|\___/|_| |_|\__,_|_|  \____/ \___\__,_|_|\___| 
 	*	
 	*                                                                   
 	*	
 	*	
 	*/
	public void SetEmotionalState(CommonCharController.E_EMOTIONAL_STATE state, bool value, float changeSpeed = 0)
	{
		// NO clears every state flag and layer weight instead of setting a single state.
		if(state == E_EMOTIONAL_STATE.NO) _ResetCharState_EmotionalState();
		else
		{
			// Without a nonzero speed the previous change speed for that state is kept.
			_emotionalStates[(int)state] = value;
				if(changeSpeed != 0)
				{
					_emotionalStateLayerWeightChangeSpeed[(int)state] = changeSpeed;
				}
		}
	}

	// Initializes the char state fragment
	// Part of the chain of functions _InitState__InitState_EmotionalState,
	// _ResetCharState_, _ResetCharState__ResetCharState_EmotionalState
	private void _InitState_EmotionalState()
	{
		// Each state maps to its animator layer; missing layers give -1 and are skipped when
		// setting weights.
		this._emotionalStateLayerIdx[(int)E_EMOTIONAL_STATE.WOUNDED] = this.animator.GetLayerIndex("Wounded Layer");
		this._emotionalStateLayerIdx[(int)E_EMOTIONAL_STATE.STARVING] = this.animator.GetLayerIndex("Reserved  2 Layer");
		this._emotionalStateLayerIdx[(int)E_EMOTIONAL_STATE.ANNOYED] = this.animator.GetLayerIndex("Annoyed Layer");
		this._emotionalStateLayerIdx[(int)E_EMOTIONAL_STATE.SLEEP] = this.animator.GetLayerIndex("Sleep Layer");
		this._emotionalStateLayerIdx[(int)E_EMOTIONAL_STATE.SWIM] = this.animator.GetLayerIndex("Swimming Layer");
		this._emotionalStateLayerIdx[(int)E_EMOTIONAL_STATE.MALFUNCTION] = this.animator.GetLayerIndex("Malfunction Layer");
		this._emotionalStateLayerIdx[(int)E_EMOTIONAL_STATE.CARRYING_REVOLUTIONARY] = this.animator.GetLayerIndex("Revolutionary Layer");
		this._emotionalStateLayerIdx[(int)E_EMOTIONAL_STATE.RESERVED4] = this.animator.GetLayerIndex("Reserved 3 Layer");
	}
	
	// Resets the char state fragment
	// Part of the chain of functions _InitState_, _InitState__InitState_EmotionalState,
	// _ResetCharState__ResetCharState_EmotionalState
	private void _ResetCharState_EmotionalState()
	{
		// Weights are zeroed and pushed to the animator immediately; change speeds are kept.
		for(uint i = 0; i < (uint)E_EMOTIONAL_STATE.NUM_STATES; ++i)
		{
			this._emotionalStates[i] = false;
			this._emotionalStateLayerWeight[i] = 0;
			if(this._emotionalStateLayerIdx[i] >= 0) this.animator.SetLayerWeight(this._emotionalStateLayerIdx[i], this._emotionalStateLayerWeight[i]);
		}
	}
	
	protected void Update_EmotionalState()
	{
		for(uint i = 0; i < (uint)E_EMOTIONAL_STATE.NUM_STATES; ++i)
		{
			// Affected by items case
			bool value = this._emotionalStates[i];
			// While an item is used every layer fades out, but the state flags are kept so they
			// return afterwards.
			if(this.IsUsingAnItem()) value = false;
			
			if(value)
			{
				// Weights move toward 1 or 0 at the state's own speed per second: a speed of 2
				// goes from 0 to 1 in 0.5 seconds, and a speed of 0 leaves the weight unchanged.
				if(this._emotionalStateLayerWeight[i] < 1)
				{
					this._emotionalStateLayerWeight[i] += this._emotionalStateLayerWeightChangeSpeed[i] * Time.deltaTime;
					if(this._emotionalStateLayerWeight[i] > 1) this._emotionalStateLayerWeight[i] = 1;
					if(this._emotionalStateLayerIdx[i] >= 0) this.animator.SetLayerWeight(this._emotionalStateLayerIdx[i], this._emotionalStateLayerWeight[i]);
				}
			}
			else if(this._emotionalStateLayerWeight[i] > 0)
			{
				this._emotionalStateLayerWeight[i] -= this._emotionalStateLayerWeightChangeSpeed[i] * Time.deltaTime;
				if(this._emotionalStateLayerWeight[i] < 0) this._emotionalStateLayerWeight[i] = 0;
				if(this._emotionalStateLayerIdx[i] >= 0) this.animator.SetLayerWeight(this._emotionalStateLayerIdx[i], this._emotionalStateLayerWeight[i]);
			}
		}
	}


	public virtual bool IsDead()
	{
		// Any death state other than ALIVE counts as dead.
		return this._death.value != (int)EDeathState.ALIVE;
	}

	/*
 	*	_____                _   _      _____          _       
 	*	|  _  |              | | | |    /  ___|        | |      
 	*	| | | |_   _ _ __ ___| |_| |    \ `--.  ___ __ _| | ___  
 	*	| | | | | | | '__/ __| __| |     `--. \/ __/ _` | |/ _ \ 
 	*	\ \_/ / |_| | | | (__| |_| |     /\__/ / (_| (_| | |  __/ 
 	*	 \___/ \__,_|_|  \___|\__|_|     \____/ \___\__,_|_|\___| 
 	*                                                            
 	*                                                            
				
 	*/
	
	//#########################
	// Start - Death

	private void _InitStateNames_Death()
	{
        // Each AnimState is created with its animator parameter name and its alive value.
        this._death = new global::Utils.AnimState<int>("Death", (int)EDeathState.ALIVE);
        this._deathAnim = new global::Utils.AnimState<float>("DeathAnim", (float)EDeathAnim.DEATH_NONE);
	}

	private void _ResetCharState_Death(bool onlyAnimator)
	{
        // Reset writes the alive values to the animator even when onlyAnimator is true.
        global::Utils.AnimStateManager.ChangeState<int>(this.animator, ref this._death, (int)EDeathState.ALIVE);
        global::Utils.AnimStateManager.ChangeState<float>(this.animator, ref this._deathAnim, (float)EDeathAnim.DEATH_NONE);
		// The ragdoll-disable coroutine is stopped only on a full reset.
		if(!onlyAnimator)
		{
			if(DisableRagdollIter != null) base.StopCoroutine(DisableRagdollIter);
			DisableRagdollIter = null;
		}

		// A death trigger is kept only if it has a PlayerDeathTrigger that does not kill the
		// player; otherwise it and its type return to Generic.
		if(this._currDeathTrigger)
		{
			PlayerDeathTrigger trigger = this._currDeathTrigger.GetComponent<PlayerDeathTrigger>();
			if(!trigger || trigger.killPlayer)
			{
				this._currDeathTriggerType = PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Generic;
				this._currDeathTrigger = null;
			}
		}
		
		// Foot effects stop following a height surface after reset.
		for(uint i = 0; i < (uint)E_CHAR_LIMB.NUM_LIMBS; ++i)
		{
			if(this._charSounds._footFX[i])
			{
				FollowTransforms fxTransform = this._charSounds._footFX[i].GetComponent<FollowTransforms>();
				if(fxTransform) fxTransform.followHeightSurface = null;
			}
		}
	}

	private void GenerateStatesHashCodes_Death()
	{
		// The crushed-state name is hashed once so animator state checks compare ints.
		c_state_death_crushed_id = Animator.StringToHash(CommonCharController.c_state_death_crushed);
	}

	/// <summary>
	/// Returns true on the same test as IsDead, and false only while alive.
	/// </summary>
	protected virtual bool Update_Death()
	{
		// If we're still playing the death animation, cancel.
		if(this._death.value != (int)EDeathState.ALIVE) return true;
		
		return false;
	}
	// End - Death
	//#########################
}
}
