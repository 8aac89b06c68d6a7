// The pets' and NPCs' rigs as the game's prefabs hold them: characters carry what their controllers look up
// (animator with its controller graph, agent, body, bones, sounds, marker), brains carry their states and
// actions; fields the scene leaves unset read as the engine's loading leaves them (Scenes.Deserialized).
using System;
using System.Reflection;
using BlackTheFall;
using UnityEngine;
using UnityEngine.AI;

public static class NpcRig
{
	// What a character's animator graph declares and does on its own: the parameters its code
	// drives, Reset leading to Idle, walking (a footstep each half second), and a custom event's
	// state played while the Event parameters ask for it, its clip reporting the end as the
	// game's clips do.
	public static RuntimeAnimatorController Graph(string name, params int[] events)
	{
		return Graph(name, new AnimationClip[0], events);
	}

	public static RuntimeAnimatorController Graph(string name, AnimationClip[] extra, params int[] events)
	{
		var clips = new AnimationClip[events.Length + 2 + extra.Length];
		clips[events.Length] = new AnimationClip("Reset", 0.1f);
		clips[events.Length + 1] = new AnimationClip("Walk", 0.5f);
		clips[events.Length + 1].AddEvent(new AnimationEvent { functionName = "OnFoot1Audio", time = 0.25f });
		extra.CopyTo(clips, events.Length + 2);
		var c = new RuntimeAnimatorController(name, clips, typeof(CharAnimBehaviour)).Transition("Reset", "Idle", null)
			.Transition("Idle", "Walk", a => a.GetInteger("Movement") > 0).Transition("Walk", "Idle", a => a.GetInteger("Movement") <= 0);
		foreach (string p in "Crouch Falling GotoInteraction HardFall Interact InteractCancel InteractTurnExit Jump Landing Sliding StartFall StartLand StartSlide Turn AvoidJump Bark Denied InteractLoop InteractStart Zapped".Split(' '))
			c.Parameter(p, AnimatorControllerParameterType.Bool);
		foreach (string p in "AbsMovementSpeed AnimEventsBlend ApplyIdleEvent CurrIdleEvent DeathAnim FallFromJump ForwardFoot LedgeGrabberType LedgeJumpDistance LookAtAnim Master MovementSpeed PrepareLedgeGrab ShuffleSpeed SmallBoxHeight StrafeOrientation TargetFacing TurnAnim TurnDirection TurnReverseAnim Waypoint Folded LookAt Reselect StopFromWalk".Split(' '))
			c.Parameter(p, AnimatorControllerParameterType.Float);
		foreach (string p in "JumpState Death Event EventLowPrio HorizontalInput LedgeClimb Movement SignedHorizInput VerticalInput StopWall".Split(' '))
			c.Parameter(p, AnimatorControllerParameterType.Int);
		for (int i = 0; i < events.Length; i++)
		{
			int e = events[i];
			clips[i] = new AnimationClip("Event" + e, 1f);
			clips[i].AddEvent(new AnimationEvent { functionName = "OnEndCustomEventAnim", time = 0.9f, intParameter = e });
			c.Transition("Idle", "Event" + e, a => a.GetInteger("Event") == e || a.GetInteger("EventLowPrio") == e).Transition("Event" + e, "Idle", null);
		}
		return c;
	}

	// The pet's graph besides: jumps (take-off and landing events, landing once the arc is
	// done), ledges (grab event, hang, climb up or drop with its sound), the fold states and barking.
	public static RuntimeAnimatorController PetGraph()
	{
		AnimationClip takeOff = new AnimationClip("JumpStart", 0.2f), land = new AnimationClip("JumpEnd", 0.2f);
		AnimationClip grab = new AnimationClip("Ledge_GoDownToGrab", 0.3f), climb = new AnimationClip("Ledge_JumpToGrab", 0.3f);
		takeOff.AddEvent(new AnimationEvent { functionName = "OnJumpLeaveGround", time = 0.1f });
		land.AddEvent(new AnimationEvent { functionName = "OnJumpTouchGround", time = 0.05f });
		grab.AddEvent(new AnimationEvent { functionName = "OnLedgeGrab", time = 0.2f });
		climb.AddEvent(new AnimationEvent { functionName = "OnLedgeGrab", time = 0.2f });
		AnimationClip drop = new AnimationClip("Ledge_HangingGoDown", 0.3f);
		drop.AddEvent(new AnimationEvent { functionName = "OnLedgeClimbDownSound", time = 0.1f });
		RuntimeAnimatorController c = Graph("PetGraph", new[] { takeOff, land, grab, climb, drop, new AnimationClip("Ledge_HangingGoUp", 0.3f),
			new AnimationClip("Fold", 0.3f), new AnimationClip("Unfold", 0.3f) });
		foreach (string from in new[] { "Idle", "Walk" })
			c.Transition(from, "JumpStart", a => a.GetBool("Jump")).Transition(from, "Ledge_GoDownToGrab", a => a.GetInteger("LedgeClimb") == 5)
				.Transition(from, "Ledge_JumpToGrab", a => a.GetInteger("LedgeClimb") == 1);
		return c.Transition("JumpStart", "JumpLoop", null)
			.Transition("JumpLoop", "JumpEnd", a => a.GetInteger("JumpState") == 5).Transition("JumpEnd", "Idle", null)
			.Transition("Ledge_GoDownToGrab", "Ledge_Hanging", a => a.GetInteger("LedgeClimb") == 6).Transition("Ledge_JumpToGrab", "Ledge_Hanging", a => a.GetInteger("LedgeClimb") == 6)
			.Transition("Ledge_Hanging", "Ledge_HangingGoUp", a => a.GetInteger("LedgeClimb") == 7).Transition("Ledge_HangingGoUp", "Idle", null)
			.Transition("Ledge_Hanging", "Ledge_HangingGoDown", a => a.GetInteger("LedgeClimb") == 8).Transition("Ledge_HangingGoDown", "Idle", null)
			.Transition("Fold", "Folded", null).Transition("Unfold", "Idle", null)
			.Transition("Idle", "Bark", a => a.GetBool("Bark")).Transition("Bark", "Idle", a => !a.GetBool("Bark"));
	}

	// The pet: its fold site, colliders and designator target, and the trigger death triggers
	// know it by; its brain follows the master and walks (or jumps) to the waypoints it is given.
	public static PetController Pet(Vector3 pos, Action<AIBrain> setup = null, Transform parent = null)
	{
		PetController pet = Character<PetController>("Pet", pos, "Pet", PetGraph(), parent);
		pet.foldingTrigger = Child(pet.gameObject, "FoldSite").AddComponent<InteractionTrigger>();
		pet.colliderUnfolded = Child(pet.gameObject, "Unfolded").AddComponent<BoxCollider>();
		pet.colliderFolded = Child(pet.gameObject, "Folded").AddComponent<BoxCollider>();
		pet.designatorTarget = SelectVolume(pet);
		pet.selectVolume = pet.designatorTarget.gameObject;
		GameObject trigger = Child(pet.gameObject, "PetTrigger");
		trigger.tag = GameManager.c_pet_trigger_tag;
		trigger.AddComponent<BoxCollider>().isTrigger = true;
		trigger.AddComponent<PlayerTrigger>().controller = pet;
		AIBrain brain = Brain(pet);
		AIState idle = Add<AIState>(brain);
		AIActionMovePet walk = Add<AIActionMovePet>(brain);
		AIStateFollowMaster follow = Add<AIStateFollowMaster>(brain);
		follow.moveAction = walk;
		follow.priority = STATE_PRIORITY.LOW;
		AIStateMovePet move = Add<AIStateMovePet>(brain);
		move.moveAction = walk;
		move.priority = STATE_PRIORITY.NORMAL;
		brain.baseState = idle;
		brain.defaultState = follow;
		Wake(brain, setup);
		return pet;
	}

	// An inactive character: the caller adds what it needs, then activates it (a prefab's under an inactive parent).
	public static T Character<T>(string name, Vector3 pos, string tag = "NPC", RuntimeAnimatorController graph = null, Transform parent = null) where T : CommonCharController
	{
		GameObject root = new GameObject(name + "Root");
		root.transform.SetParent(parent, false);
		GameObject go = new GameObject(tag == "NPC" ? "NPC" : name);
		go.SetActive(false);
		go.tag = tag;
		go.layer = LayerMask.NameToLayer(tag == "Pet" ? "Pet" : "NPC");
		go.transform.SetParent(root.transform);
		go.transform.position = pos;
		T c = go.AddComponent<T>();
		c.animator = go.AddComponent<Animator>();
		c.animator.runtimeAnimatorController = graph ?? Graph(name + "Graph");
		c.rigidBody = go.AddComponent<Rigidbody>();
		GameObject body = Child(go, "Body");
		body.layer = LayerMask.NameToLayer("CharNoCol");
		c.charCapsule = body.AddComponent<CapsuleCollider>();
		NavCharController nav = c as NavCharController;
		if (nav != null)
		{
			nav.navigationAgent = go.AddComponent<NavMeshAgent>();
			nav.navigationAgent.stoppingDistance = 0.2f;
		}
		foreach (FieldInfo f in typeof(CommonCharController).GetFields())
			if (f.FieldType == typeof(Transform) && f.GetValue(c) == null)
				f.SetValue(c, Child(go, f.Name).transform);
		c.headTarget.localPosition = new Vector3(0, 1.6f, 0);
		CharacterSounds sounds = Child(go, "Sounds").AddComponent<CharacterSounds>();
		foreach (FieldInfo f in typeof(CharacterSounds).GetFields())
			if (f.FieldType == typeof(AudioSource))
				f.SetValue(sounds, sounds.gameObject.AddComponent<AudioSource>());
		sounds.fxRoot = Child(sounds.gameObject, "FX").transform;
		c.marker = Child(go, "Marker").AddComponent<AIMarker>();
		c.marker.owner = go;
		c.marker.transform.localPosition = new Vector3(0, 1, 0);
		return c;
	}

	// The caller's own states and actions go in, then the character wakes as its loaded scene does.
	public static void Wake(AIBrain brain, Action<AIBrain> setup)
	{
		setup?.Invoke(brain);
		Wake(brain);
	}

	// An inactive object wakes as its loaded scene does.
	public static void Wake(Component c)
	{
		Scenes.Deserialized(c.gameObject);
		c.gameObject.SetActive(true);
	}

	// A brain on the (still inactive) character; its states and actions are added with Add.
	public static AIBrain Brain(CommonCharController c)
	{
		AIBrain brain = c.gameObject.AddComponent<AIBrain>();
		brain.controller = c;
		return brain;
	}

	public static T Add<T>(AIBrain brain) where T : Component
	{
		T t = brain.gameObject.AddComponent<T>();
		FieldInfo f = typeof(T).GetField("brain");
		if (f != null)
			f.SetValue(t, brain);
		return t;
	}

	// A character's select volume: the designator target the beams find it by.
	public static DesignatorTarget SelectVolume(CommonCharController c)
	{
		GameObject go = Child(c.gameObject, "Select");
		go.tag = "DesignatorTarget";
		go.transform.localPosition = new Vector3(0, 1, 0);
		go.AddComponent<BoxCollider>();
		DesignatorTarget target = go.AddComponent<DesignatorTarget>();
		target.character = c;
		Scenes.Deserialized(go);
		return target;
	}

	public static GameObject Child(GameObject parent, string name)
	{
		GameObject go = new GameObject(name);
		go.transform.SetParent(parent.transform, false);
		return go;
	}
}
