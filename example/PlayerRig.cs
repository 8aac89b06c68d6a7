// The player character as a scene holds it: a root object with the controller's object below it (the
// controller destroys its parent when a player already exists), the parts BlackController's code looks up,
// and the trigger that checkpoints and death triggers test for the "PlayerTrigger" tag. It wakes once built.
using System.Reflection;
using BlackTheFall;
using UnityEngine;

public static class PlayerRig
{
	public static GameObject Build(Vector3 position, Transform parent = null)
	{
		GameObject root = new GameObject("Player");
		root.SetActive(false);
		root.transform.SetParent(parent, false);
		root.transform.position = position;

		GameObject black = new GameObject("Black");
		black.transform.SetParent(root.transform, false);
		black.layer = LayerMask.NameToLayer("Player");
		Animator animator = black.AddComponent<Animator>();
		CapsuleCollider capsule = black.AddComponent<CapsuleCollider>();
		capsule.height = 1.8f;
		capsule.radius = 0.3f;
		capsule.center = new Vector3(0f, 0.9f, 0f);
		Rigidbody body = black.AddComponent<Rigidbody>();
		body.isKinematic = true;

		GameObject trigger = new GameObject("PlayerTrigger");
		trigger.transform.SetParent(black.transform, false);
		trigger.tag = GameManager.c_player_trigger_tag;
		trigger.layer = LayerMask.NameToLayer("CharColTrigger");
		BoxCollider box = trigger.AddComponent<BoxCollider>();
		box.isTrigger = true;
		box.center = new Vector3(0f, 0.9f, 0f);
		box.size = new Vector3(0.6f, 1.8f, 0.6f);
		PlayerTrigger playerTrigger = trigger.AddComponent<PlayerTrigger>();

		BlackController controller = black.AddComponent<BlackController>();
		controller.animator = animator;
		controller.charCapsule = capsule;
		controller.rigidBody = body;
		controller.playerTrigger = playerTrigger;
		playerTrigger.controller = controller;
		black.AddComponent<ItemInventory>().controller = controller;
		GameObject sounds = new GameObject("Sounds");
		sounds.transform.SetParent(black.transform, false);
		CharacterSounds charSounds = sounds.AddComponent<CharacterSounds>();
		foreach (FieldInfo f in typeof(CharacterSounds).GetFields())
			if (f.FieldType == typeof(AudioSource))
				f.SetValue(charSounds, sounds.AddComponent<AudioSource>());
		Body(black, controller);
		Scenes.Deserialized(root);
		root.SetActive(true);
		return root;
	}

	// The body: the tag the camera cubes look for, the bones (black_Bip01 holds the ragdoll's parts; the eyes
	// find the head and chest by their path, or through the BipedIK), the proximity trigger ledges are
	// reported to, the animator controller, and the death effect (ragdoll for every death; back to alive on a
	// spawn). A dead player's body stays for the camera to follow.
	static void Body(GameObject black, BlackController c)
	{
		black.tag = "Player";
		c.disableOnDeath = false;
		Transform t = black.transform;
		c.bip01 = Bone("black_Bip01", t, new Vector3(0f, 1f, 0f));
		c.spine = Bone("black_Bip01 Spine", Bone("black_Bip01 Pelvis", c.bip01, Vector3.zero), new Vector3(0f, 0.3f, 0f));
		c.spine.gameObject.AddComponent<Rigidbody>().isKinematic = true;
		c.spine.gameObject.AddComponent<RagdollSounds>();
		Transform chest = Bone("black_Bip01 Spine1", c.spine, new Vector3(0f, 0.2f, 0f));
		Transform head = Bone("black_Bip01 Head", Bone("black_Bip01 Neck", chest, new Vector3(0f, 0.15f, 0f)), new Vector3(0f, 0.05f, 0f));
		c.headNub = Bone("black_Bip01 HeadNub", head, new Vector3(0f, 0.1f, 0f));
		RootMotion.FinalIK.BipedIK ik = black.AddComponent<RootMotion.FinalIK.BipedIK>();
		ik.references.head = head;
		ik.references.spine = new[] { c.spine, chest };
		c.headTarget = Bone("headTarget", t, new Vector3(0f, 1.8f, 0f));
		c.leftToe = Bone("leftToe", t, new Vector3(-0.1f, 0f, 0.1f));
		c.rightToe = Bone("rightToe", t, new Vector3(0.1f, 0f, 0.1f));
		c.rightHand = Bone("black_Bip01 R Hand", chest, new Vector3(0.3f, 0f, 0f));
		c.leftHand = Bone("black_Bip01 L Hand", chest, new Vector3(-0.3f, 0f, 0f));
		GameObject near = Bone("Proximity", t, Vector3.zero).gameObject;
		near.layer = LayerMask.NameToLayer("CharColTrigger");
		BoxCollider nearBox = near.AddComponent<BoxCollider>();
		nearBox.isTrigger = true;
		nearBox.size = new Vector3(3f, 4f, 3f);
		c.proximityTrigger = near.AddComponent<PlayerProximityTrigger>();
		c.animator.runtimeAnimatorController = AnimatorController();
		c.deathEffect = black.AddComponent<DeathEffect>();
		c.deathEffect.character = c;
		c.deathEffect.charMeshes = new System.Collections.Generic.List<Transform> { Bone("mesh", t, Vector3.zero) };
		c.deathEffect.deaths = new[]
		{
			new DeathTypeEffect { type = CommonCharController.ANIM_DEATH.ALIVE },
			new DeathTypeEffect { type = CommonCharController.ANIM_DEATH.DEATH_ALL, activateRagdoll = true, hideCharDelay = 100f },
		};
		// the item slots, driving the AimIK: the cursor aim slot in the right hand (the designator's, with its
		// cursors; it wakes first, so aim items go there), the angular one in the left (the torch's), and the
		// storage where the other items wait
		black.AddComponent<RootMotion.FinalIK.AimIK>();
		ItemInventory inventory = black.GetComponent<ItemInventory>();
		AimSlot[] slots = { c.rightHand.gameObject.AddComponent<CursorAimSlot>(), c.leftHand.gameObject.AddComponent<AngularAimSlot>() };
		foreach (AimSlot slot in slots)
		{
			slot.controller = c;
			slot.inventory = inventory;
			slot.aimTarget = Bone("AimTarget", slot.transform, Vector3.forward);
		}
		GameObject[] cursors = new GameObject[4];
		for (int i = 0; i < cursors.Length; i++)
		{
			cursors[i] = Bone("Cursor" + i, t, Vector3.zero).gameObject;
			cursors[i].AddComponent<Animator>();
			cursors[i].AddComponent<AnimatedCursor>();
		}
		CursorAimSlot cursor = (CursorAimSlot)slots[0];
		cursor.invalidCursor = cursors[0];
		cursor.validCursor = cursors[1];
		cursor.selectedCursor = cursors[2];
		cursor.warningCursor = cursors[3];
		inventory.storageSlots = new System.Collections.Generic.List<GameObject> { Bone("Storage", c.spine, Vector3.back * 0.2f).gameObject };
	}

	// The designator as the items list holds it, with its beam, effects and sounds.
	public static GameObject Designator()
	{
		GameObject go = new GameObject("Designator");
		go.SetActive(false);
		Designator d = go.AddComponent<Designator>();
		d.beam = Beam(NpcRig.Child(go, "Beam"));
		d.length = 15;
		go.AddComponent<AudioSource>();
		d.audioController = go.AddComponent<DesignatorAudioController>();
		GameObject target = new GameObject("TargetFx");
		target.AddComponent<Light>();
		target.AddComponent<LensFlare>();
		d.targetPrefab = target;
		d.targetFX = Fx<ParticleSystem>("HitFx").gameObject;
		d.selectFX = Fx<ParticleSystem>("SelectFx").gameObject;
		d.invalidFX = Fx<ParticleSystem>("InvalidFx").gameObject;
		d.bouncePrefab = Fx<Light>("Bounce").gameObject;
		d.beamObject = new GameObject("BounceBeam");
		d.beamObject.SetActive(false);
		Beam(d.beamObject);
		d.beamObject.SetActive(true);
		NpcRig.Wake(d);
		return go;
	}

	static T Fx<T>(string name) where T : Component { return new GameObject(name).AddComponent<T>(); }

	static LineRenderer Beam(GameObject go)
	{
		LineRenderer line = go.AddComponent<LineRenderer>();
		line.sharedMaterial = new Material(Shader.Find("Beam"));
		go.AddComponent<Animator>();
		go.AddComponent<LaserBeam>();
		return line;
	}

	// a jump's rise and fall: up until 0.45 of the clip, down until 0.9
	static Vector3 Leap(Animator m)
	{
		float t = m.GetCurrentAnimatorStateInfo(0).normalizedTime % 1f;
		return Vector3.up * (t < 0.45f ? 3f : t < 0.9f ? -3f : 0f);
	}

	static bool End(Animator m)
	{
		return m.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f;
	}

	static Transform Bone(string name, Transform parent, Vector3 local)
	{
		Transform b = new GameObject(name).transform;
		b.SetParent(parent, false);
		b.localPosition = local;
		return b;
	}

	// The player's animator controller: the parameters its code drives, the transitions between the states it
	// waits for, their root motion, and the clip events it listens for (sounds, jump phases, grabs, match targets).
	public static RuntimeAnimatorController AnimatorController()
	{
		AnimationClip jumpStart = new AnimationClip("JumpIdleStart", 0.2f), jump = new AnimationClip("JumpIdle", 1f);
		AnimationClip runStart = new AnimationClip("JumpRunStart", 0.2f), run = new AnimationClip("JumpRun", 1f);
		AnimationClip soft = new AnimationClip("SoftLand", 0.3f), hard = new AnimationClip("HardLand", 0.6f), interact = new AnimationClip("InteractStart", 1f);
		AnimationClip grab = new AnimationClip("Ledge_JumpToGrab", 1f), goUp = new AnimationClip("Ledge_HangingGoUp", 1f);
		// a walk's two footsteps (a pet follows the steps of its master)
		AnimationClip walk = new AnimationClip("Walk", 1f);
		walk.AddEvent(new AnimationEvent { functionName = "OnFoot1Audio", time = 0.25f });
		walk.AddEvent(new AnimationEvent { functionName = "OnFoot2Audio", time = 0.75f });
		// the turns last what BlackController's constants say
		var turns = new[] { ("TurnOnSpot", 0.4f), ("TurnInWalk", 0.4f), ("TurnInWalkReverse", 0.4f), ("TurnInRun", 0.533f), ("TurnInRunReverse", 0.533f),
			("TurnInCrouchIdle", 1.133f), ("TurnInCrouchWalk", 1.333f) };
		foreach (var e in new[] { ("OnLedgeJumpSound", 0.05f, 0f), ("OnLedgeMatchTarget", 0.15f, 0.7f), ("OnLedgeGrab", 0.75f, 0f), ("OnBecomeInterruptable_LedgesHanging", 0.9f, 0f) })
			grab.AddEvent(new AnimationEvent { functionName = e.Item1, time = e.Item2, floatParameter = e.Item3 });
		goUp.AddEvent(new AnimationEvent { functionName = "OnLedgeClimbUpSound", time = 0.1f });
		goUp.AddEvent(new AnimationEvent { functionName = "OnBecomeInterruptable_LedgesGoUp", time = 0.95f });
		interact.AddEvent(new AnimationEvent { functionName = "OnInteractMatchTarget", time = 0.15f, floatParameter = 0.9f });
		foreach (AnimationClip c in new[] { jumpStart, runStart })
			c.AddEvent(new AnimationEvent { functionName = "OnJumpSound", time = 0.05f });
		foreach (var e in new[] { ("OnJumpLeaveGround", 0.1f), ("OnJumpMiddle", 0.45f), ("OnJumpPrepareLand", 0.95f), ("OnBecomeInterruptable_Jump", 0.97f) })
			foreach (AnimationClip c in new[] { jump, run })
				c.AddEvent(new AnimationEvent { functionName = e.Item1, time = e.Item2 });
		var clips = new System.Collections.Generic.List<AnimationClip> { jumpStart, jump, runStart, run, soft, hard, interact, grab, goUp, walk };
		foreach (var t in turns)
			clips.Add(new AnimationClip(t.Item1, t.Item2));
		RuntimeAnimatorController a = new RuntimeAnimatorController("Black", clips.ToArray(), typeof(CharAnimBehaviour));
		foreach (string p in new[] { "Crouch", "Falling", "GotoInteraction", "HardFall", "Interact", "InteractCancel", "InteractTurnExit", "Jump",
			"Landing", "Sliding", "StartFall", "StartLand", "StartSlide", "Turn", "Denied", "InteractLoop", "InteractStart", "Zapped" })
			a.Parameter(p, AnimatorControllerParameterType.Bool);
		foreach (string p in new[] { "AbsMovementSpeed", "AnimEventsBlend", "ApplyIdleEvent", "CurrIdleEvent", "DeathAnim", "FallFromJump", "ForwardFoot",
			"LedgeGrabberType", "LedgeJumpDistance", "LookAtAnim", "MovementSpeed", "PrepareLedgeGrab", "ShuffleSpeed", "SmallBoxHeight", "TurnAnim",
			"TurnDirection", "TurnReverseAnim", "LookAt", "StopFromWalk" })
			a.Parameter(p, AnimatorControllerParameterType.Float);
		foreach (string p in new[] { "Death", "Event", "EventLowPrio", "HorizontalInput", "JumpState", "LedgeClimb", "Movement", "SignedHorizInput",
			"VerticalInput", "StopWall" })
			a.Parameter(p, AnimatorControllerParameterType.Int);
		a.Transition(null, "FallLoop", m => m.GetBool("StartFall"), 0.1f);
		a.Transition(null, "HardLand", m => m.GetBool("StartLand") && m.GetBool("HardFall"));
		a.Transition(null, "SoftLand", m => m.GetBool("StartLand") && !m.GetBool("HardFall"));
		a.Transition("SoftLand", "Idle", null, 0.1f);
		a.Transition("HardLand", "Idle", null, 0.1f);
		a.Transition("Reset", "Idle", m => true);
		// Turn starts a turn from where the player stands or walks (Movement picks walk or run); TurnDirection, the
		// new facing, picks the clip: the reverse one to face along the spline, so a turn back during a turn takes
		// the other; a turn ends when the code ends it or with its clip
		foreach (string from in new[] { "Idle", "Walk", "StopFromWalk" })
			foreach (string to in new[] { "TurnOnSpot", "TurnInWalk", "TurnInWalkReverse", "TurnInRun", "TurnInRunReverse" })
				a.Transition(from, to, m => Turning(m) == to, 0.1f);
		foreach (string to in new[] { "TurnInWalk", "TurnInRun" })
		{
			a.Transition(to, to + "Reverse", m => Turning(m) == to + "Reverse", 0.1f);
			a.Transition(to + "Reverse", to, m => Turning(m) == to, 0.1f);
		}
		a.Transition("CrouchIdle", "TurnInCrouchIdle", m => m.GetBool("Turn"), 0.1f);
		a.Transition("CrouchWalk", "TurnInCrouchWalk", m => m.GetBool("Turn"), 0.1f);
		foreach (var t in turns)
		{
			string to = t.Item1 == "TurnOnSpot" ? "Idle" : t.Item1.StartsWith("TurnInCrouch") ? t.Item1.Substring(6) : "Walk";
			a.Transition(t.Item1, to, m => !m.GetBool("Turn") || End(m));
		}
		a.Transition("Idle", "Walk", m => m.GetInteger("Movement") > 0, 0.1f);
		a.Transition("Walk", "Idle", m => m.GetInteger("Movement") == 0, 0.1f);
		a.Transition("Walk", "StopFromWalk", m => m.GetInteger("Movement") < 0, 0.1f);
		a.Transition("StopFromWalk", "Idle", null, 0.1f);
		a.Transition("Idle", "CrouchIdle", m => m.GetBool("Crouch"), 0.1f);
		a.Transition("Walk", "CrouchWalk", m => m.GetBool("Crouch"), 0.1f);
		a.Transition("CrouchIdle", "Idle", m => !m.GetBool("Crouch"), 0.1f);
		a.Transition("CrouchWalk", "Walk", m => !m.GetBool("Crouch"), 0.1f);
		a.Transition("CrouchIdle", "CrouchWalk", m => m.GetInteger("Movement") > 0, 0.1f);
		a.Transition("CrouchWalk", "CrouchIdle", m => m.GetInteger("Movement") <= 0, 0.1f);
		a.Transition("Idle", "JumpIdleStart", m => m.GetBool("Jump"));
		a.Transition("JumpIdleStart", "JumpIdle", null);
		a.Transition("JumpIdle", "Idle", m => m.GetInteger("JumpState") == 0, 0.1f);
		a.Transition("Walk", "JumpRunStart", m => m.GetBool("Jump") && m.GetInteger("Movement") == 2);
		a.Transition("JumpRunStart", "JumpRun", null);
		a.Transition("JumpRun", "Walk", m => m.GetInteger("JumpState") == 0, 0.1f);
		a.Transition(null, "InteractStart", m => m.GetBool("InteractStart"), 0.1f);
		a.Transition("InteractStart", "InteractLoop", m => m.GetBool("Interact") && End(m));
		a.Transition("InteractStart", "Idle", m => !m.GetBool("Interact") && End(m), 0.1f);
		// a stop or a released key sends the player back from the site (GotoInteraction off: the code's RETURN_TO_START)
		a.Transition("InteractLoop", "InteractExit", m => !m.GetBool("Interact") || !m.GetBool("GotoInteraction"));
		a.Transition("InteractExit", "Idle", null, 0.1f);
		a.Transition(null, "Ledge_JumpToGrab", m => m.GetInteger("LedgeClimb") == 1, 0.1f);
		a.Transition("Ledge_JumpToGrab", "Ledge_Hanging", null, 0.1f);
		a.Transition("Ledge_Hanging", "Ledge_HangingGoUp", m => m.GetInteger("LedgeClimb") == 7, 0.1f);
		a.Transition("Ledge_HangingGoUp", "Idle", null, 0.1f);
		a.RootMotion("Ledge_HangingGoUp", m => Vector3.forward * 0.6f);
		a.RootMotion("Walk", m => Vector3.forward * (1.5f * m.GetFloat("AbsMovementSpeed")));
		a.RootMotion("CrouchWalk", m => Vector3.forward * (0.8f * m.GetFloat("AbsMovementSpeed")));
		a.RootMotion("JumpIdle", Leap);
		a.RootMotion("JumpRun", m => Leap(m) + Vector3.forward * 3f);
		// standing, walking and running turns swing the body round through facing -z, half a turn a clip, until the
		// code takes over late in the clip; crouched turns are the code's alone
		foreach (var t in turns)
			if (!t.Item1.StartsWith("TurnInCrouch"))
				a.RootMotion(t.Item1, null, m => -Mathf.Clamp(m.GetFloat("TurnDirection"), -1f, 1f) * 180f / t.Item2);
		return a;
	}

	// the turn state that Turn, Movement and TurnDirection call for
	static string Turning(Animator m)
	{
		if (!m.GetBool("Turn"))
			return null;
		string reverse = m.GetFloat("TurnDirection") > 0f ? "Reverse" : "";
		int move = m.GetInteger("Movement");
		return move == 2 ? "TurnInRun" + reverse : move == 1 ? "TurnInWalk" + reverse : "TurnOnSpot";
	}
}
