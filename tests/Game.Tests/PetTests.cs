/*
 * Drives the pet in small worlds built by TestRig and NpcRig, and for the designator in the real
 * start room reached through Play. Each fact builds its world and steps Host. It acts on the pet
 * by sending trigger messages, adding markers to its AIBrain, setting brain variables or playing
 * animator states. It then checks position, brain state, events and Host.Exceptions. Finish ends
 * an action the way its graph would, and Clips makes empty audio of a set length.
 */
using System;
using System.Collections.Generic;
using BlackTheFall;
using StandIn;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Game.Tests
{
    // The pet (PetController and its brain, NpcRig.Pet; the start's room z1s2): following, the designator, jumping
    // (also across links), ledges, folding, enemies, the NPC that handles it, avoiding the player, and death.
    public class PetTests
    {
        [Fact]
        public void APetDiesInADeathTriggerAndLeavesItsMaster()
        {
            TestRig.World();
            PetController pet = NpcRig.Pet(Vector3.zero);
            WorkerController master = NpcRig.Character<WorkerController>("Master", new Vector3(2, 0, 0));
            NpcRig.Wake(master);
            // Ten steps let the pet and the worker settle before the pet is handed over.
            Host.Step(10);
            // Setting the master on the pet should also set the master's SelectionChild to the
            // pet.
            pet.SelectionMaster = master;
            Assert.Same(pet, master.SelectionChild);

            PlayerDeathTrigger steam = new GameObject("Steam").AddComponent<PlayerDeathTrigger>();
            steam.deathType = PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Steam;
            steam.killPlayer = false;
            // The pet reaches the trigger through its PetTrigger child collider.
            Host.Send(steam.gameObject, "OnTriggerEnter", pet.transform.Find("PetTrigger").GetComponent<Collider>());
            Host.Step(2);
            Assert.True(pet.IsDead());
            // Death is expected to break the master link on both sides and to switch off
            // navigation, the folding interaction and the marker.
            Assert.Null(pet.SelectionMaster);
            Assert.Null(master.SelectionChild);
            Assert.False(pet.navigationAgent.enabled);
            Assert.False(pet.foldingTrigger.activeInteraction);
            Assert.False(pet.marker.gameObject.activeSelf);
            Assert.Empty(Host.Exceptions);

            // A new spawn brings it back.
            pet.Spawn();
            Host.Step(2);
            Assert.False(pet.IsDead());
            Assert.True(pet.foldingTrigger.activeInteraction);
        }

        [Fact]
        public void APetDrownsOnlyInWaterDeeperThanItsDrownDepth()
        {
            TestRig.World();
            PetController pet = NpcRig.Pet(Vector3.zero);
            Host.Step(10);
            PlayerDeathTrigger water = new GameObject("Water").AddComponent<PlayerDeathTrigger>();
            water.deathType = PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Drowned;
            BoxCollider box = water.gameObject.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // Only 0.3 deep, so entering must not drown the pet.
            box.size = new Vector3(10, 0.3f, 10);
            Collider petTrigger = pet.transform.Find("PetTrigger").GetComponent<Collider>();

            Host.Send(water.gameObject, "OnTriggerEnter", petTrigger);
            Host.Step(5);
            Assert.False(pet.IsDead());

            // Deepening the box to 2 while the pet stays inside is enough. No new trigger message
            // is sent.
            box.size = new Vector3(10, 2, 10);
            Host.Step(5);
            Assert.True(pet.IsDead());
            // The recorded death type is expected to be Generic, not Drowned.
            Assert.Equal(PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Generic, pet.CurrDeathTriggerType);
            Assert.Empty(Host.Exceptions);
        }

        static AudioClip[] Clips(string name, float seconds)
        {
            // Four mono clips at 44100 Hz. The sample count is seconds × 44100, so 3 s gives
            // 132300 samples.
            var clips = new AudioClip[4];
            for (int i = 0; i < 4; i++)
                clips[i] = AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
            return clips;
        }

        /// <summary>
        /// The brain sits on the same object as the controller.
        /// </summary>
        static AIBrain BrainOf(CommonCharController c) { return c.GetComponent<AIBrain>(); }

        // The start's room z1s2: the pet its first checkpoint spawns follows the player as he walks off, and the
        // designator the checkpoint hands him (Activate, the cursor axes, Select) sends it to the floor where his cursor points.
        [Fact]
        public void ThePetFollowsThePlayerAndHisDesignatorSendsItWhereTheCursorPoints()
        {
            TestWorld.Reset();
            Play.ToAIRoom();
            PetController pet = GameManager.Instance.PetController;
            Assert.Same(Play.Player, pet.SelectionMaster);
            Assert.Equal(0.5f, pet.transform.position.x, 1);

            Play.Do("axis Horizontal 1");
            // Walk right until past x 7.4, release, then let 200 frames pass so the pet catches
            // up.
            Play.Until(() => Play.Player.transform.position.x > 7.4f);
            Play.Do("axis Horizontal 0", "frames 200");
            // up to its follow marker, put 2 to 4 from him at one of his last steps
            Assert.InRange(Vector3.Distance(pet.transform.position, Play.Player.transform.position), 0f, 5f);
            Assert.Same(Play.Player.transform, pet.FacingTarget);

            // The cursor moved onto the floor at x 4, the aim settles there, and a click sends the pet.
            Play.Do("button Activate", "frames 30");
            Designator designator = (Designator)Play.Player.ActiveItemSlot.CurrentItem;
            Assert.True(designator._isActive);
            Vector3 screen;
            BTFCamera.WorldToScreenPoint(new Vector3(4, 0, 0), out screen);
            // The screen offset from the current cursor to the point where (4, 0, 0) projects. It
            // is fed as cursor axis input for one frame and then zeroed.
            Vector3 move = screen - InputController.Instance.CursorPos;
            Play.Do(FormattableString.Invariant($"axis Cursor Horizontal {move.x}"), FormattableString.Invariant($"axis Cursor Vertical {move.y}"), "frames 1",
                "axis Cursor Horizontal 0", "axis Cursor Vertical 0", "frames 400");
            Vector3 hit;
            Assert.True(designator.GetHitTarget(out hit));
            Assert.InRange(Vector3.Distance(hit, new Vector3(4, 0, 0)), 0f, 0.5f);
            // Select sends the pet to the aimed hit, and the player stays its master.
            Play.Do("button Select", "frames 200");
            Assert.InRange(Vector3.Distance(pet.transform.position, hit), 0f, 0.4f);
            Assert.Same(Play.Player, pet.SelectionMaster);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void APetToldToJumpLeapsOntoItsWaypointAndLands()
        {
            TestRig.World();
            // A unit cube centred 0.5 up, so its top is at y 1, where the marker is placed.
            TestRig.Box("FloorBox", new Vector3(4, 0.5f, 0), Vector3.one);
            PetController pet = NpcRig.Pet(Vector3.zero);
            Host.Step(10);
            AIBrain brain = BrainOf(pet);
            var jumps = new List<PetController.JUMP_EVENT>();
            pet.JumpEventHandler += (id, anchor) => jumps.Add(id);

            // Jump is set before the marker is added. After landing, the brain is expected to have
            // reset it to false.
            brain.SetVariable("Jump", true);
            Assert.True(brain.AddMarker(TestRig.Marker("Top", new Vector3(4, 1, 0))));
            Host.Step(120);
            // Exactly one begin and one end, in that order.
            Assert.Equal(new[] { PetController.JUMP_EVENT.BEGIN_JUMP, PetController.JUMP_EVENT.END_JUMP }, jumps);
            Assert.InRange(Vector3.Distance(pet.transform.position, new Vector3(4, 1, 0)), 0f, 0.3f);
            bool jump = true;
            Assert.True(brain.GetVariable("Jump", ref jump));
            Assert.False(jump);
            Assert.Same(brain.defaultState, brain.State);
            Assert.True(pet.foldingTrigger.activeInteraction);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void APetSentPastALinkWalksToItJumpsAcrossAndGoesOn()
        {
            TestRig.World();
            // Centred at x 7 and 4 wide, the shelf spans x 5 to 9, with its top at y 1.
            TestRig.Box("Shelf", new Vector3(7, 0.5f, 0), new Vector3(4, 1, 4));
            PetController pet = NpcRig.Pet(Vector3.zero);
            // A scene's link from the floor up onto the shelf; StaticNavLink brings its OffMeshLink.
            StaticNavLink link = new GameObject("Link").AddComponent<StaticNavLink>();
            OffMeshLink offMesh = link.GetComponent<OffMeshLink>();
            offMesh.startTransform = NpcRig.Child(link.gameObject, "Low").transform;
            offMesh.startTransform.position = new Vector3(3, 0, 0);
            offMesh.endTransform = NpcRig.Child(link.gameObject, "High").transform;
            // The link runs from the floor at x 3 to the shelf at x 6. The jump events are
            // expected within 0.3 of those ends.
            offMesh.endTransform.position = new Vector3(6, 1, 0);
            Host.Step(10);
            var jumps = new List<PetController.JUMP_EVENT>();
            var xs = new List<float>();
            pet.JumpEventHandler += (id, anchor) => { jumps.Add(id); xs.Add(pet.transform.position.x); };

            // The target lies on the shelf, past the link's high end.
            Assert.True(BrainOf(pet).AddMarker(TestRig.Marker("OnShelf", new Vector3(8, 1, 0))));
            Host.Step(200);
            Assert.Equal(new[] { PetController.JUMP_EVENT.BEGIN_JUMP, PetController.JUMP_EVENT.END_JUMP }, jumps);
            Assert.InRange(xs[0], 2.8f, 3.2f);
            Assert.InRange(xs[1], 5.7f, 6.3f);
            Assert.InRange(Vector3.Distance(pet.transform.position, new Vector3(8, 1, 0)), 0f, 0.3f);
            Assert.Same(BrainOf(pet).defaultState, BrainOf(pet).State);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void APetSentToALedgeWalksToItsAnchorGrabsItHangsAndDropsOff()
        {
            TestRig.World();
            PetController pet = NpcRig.Pet(Vector3.zero);
            Host.Step(10);
            GameObject edge = new GameObject("Edge");
            edge.tag = "LedgeGrab";
            // The ledge is at x 5, one below the floor. Its anchor at (4, 0, 0) is where the pet
            // should hang.
            edge.transform.position = new Vector3(5, -1, 0);
            LedgeGrab ledge = edge.AddComponent<LedgeGrab>();
            Transform anchor = NpcRig.Child(edge, "Anchor").transform;
            anchor.position = new Vector3(4, 0, 0);
            ledge.anchors = new[] { anchor };
            AIMarker target = TestRig.Marker("EdgeMarker", edge.transform.position);
            // The marker's owner is the object tagged LedgeGrab.
            target.owner = edge;
            // One step so the ledge wakes before the pet is sent.
            Host.Step(1);
            var events = new List<CommonCharController.LEDGE_EVENT>();
            pet.LedgeGrabEventHandler += (id, grabber) => events.Add(id);

            Assert.True(BrainOf(pet).AddMarker(target));
            Host.Step(150);
            // Only BEGIN_HANGING is expected: the pet keeps hanging while its brain returns to the
            // default state.
            Assert.Equal(new[] { CommonCharController.LEDGE_EVENT.BEGIN_HANGING }, events);
            Assert.True(pet.IsInLedgeGrab());
            Assert.InRange(pet.transform.position.x, 3.7f, 4.3f);
            Assert.False(pet.foldingTrigger.activeInteraction);
            Assert.Same(BrainOf(pet).defaultState, BrainOf(pet).State);

            // The next order starts by dropping off at an anchor below, with the climb-down sound
            // (long here, the climb-up one short).
            CharacterSounds sounds = pet.CharSounds;
            sounds.charLedgeClimbDownSounds = Clips("Down", 3f);
            sounds.charLedgeClimbUpSounds = Clips("Up", 0.5f);
            // The anchor is moved one lower, so the exit goes down.
            anchor.position = new Vector3(4, -1, 0);
            Assert.True(pet.ExitLedgeGrab(anchor));
            Host.Step(60);
            Assert.Equal(CommonCharController.LEDGE_EVENT.EXIT_DOWN, events[events.Count - 1]);
            Assert.False(pet.IsInLedgeGrab());
            // The down clip lasts 3 s and the up clip 0.5 s. A source still playing after 60 steps
            // is taken to show that the down sound was chosen.
            Assert.True(sounds.charAudioSource.isPlaying);
            Assert.True(pet.foldingTrigger.activeInteraction);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void APetGetsAnnoyedAtAnEnemyItKeepsSeeingAndCalmsDownWhenItDies()
        {
            TestRig.World();
            AISensor eyes = null;
            AIState annoyed = null;
            AIStateDetectEnemy detect = null;
            PetController pet = NpcRig.Pet(Vector3.zero, br =>
            {
                // A 360-degree sensor, so the enemy is seen from any side.
                eyes = TestRig.Eyes(br, 360);
                annoyed = NpcRig.Add<AIState>(br);
                annoyed.priority = STATE_PRIORITY.HIGH;
                detect = NpcRig.Add<AIStateDetectEnemy>(br);
                detect.background = true;
                detect.detectSensor = eyes;
                detect.annoyedState = annoyed;
                // With detectTimer 1, five steps of sight set the enemy without annoying the pet.
                // Sixty more switch the state.
                detect.detectTimer = 1;
            });
            AIBrain enemy = TestRig.Worker(new Vector3(0, 0, 5));
            AIBrain brain = BrainOf(pet);
            // What the annoyed state's graph does: the pet barks while annoyed.
            annoyed.OnEnterStateEvent += () => pet.Bark(true);
            annoyed.OnExitStateEvent += f => pet.Bark(false);
            var signals = new List<string>();
            detect.OnSignalEvent += x => signals.Add(x);

            // The enemy enters the eyes through its marker's sphere collider.
            Host.Send(eyes.gameObject, "OnTriggerEnter", enemy.controller.marker.SphereCollider);
            Host.Step(5);
            Assert.Same(enemy.controller.marker.transform, pet.enemy);
            Assert.Same(brain.defaultState, brain.State);
            Host.Step(60);
            Assert.Same(annoyed, brain.State);
            Assert.True(pet.animator.GetCurrentAnimatorStateInfo(0).IsName("Bark"));

            // The death should raise EnemyLost, clear the pet's enemy and the brain's Enemy
            // marker, and end the annoyed state, so the bark stops and Idle plays.
            enemy.controller.Die(CommonCharController.ANIM_DEATH.DEATH_SHOT);
            Host.Step(5);
            Assert.Equal(new[] { "EnemySet", "EnemyLost" }, signals);
            Assert.Null(pet.enemy);
            Assert.Null(brain.GetMarker("Enemy"));
            Assert.Same(brain.defaultState, brain.State);
            Assert.True(pet.animator.GetCurrentAnimatorStateInfo(0).IsName("Idle"));
            Assert.Empty(Host.Exceptions);
        }

        // Steps until the action runs, then reports its end as the action's graph does.
        static void Finish(AIAction action, string signal)
        {
            // At most 300 steps. The assert fails if the action never started.
            for (int i = 0; i < 300 && !action.IsRunning; i++)
                Host.Step(1);
            Assert.True(action.IsRunning);
            action.EndSignal(signal);
        }

        [Fact]
        public void AnNpcTakesThePetWaitsForItAndSendsItToATarget()
        {
            TestRig.World();
            // 4.5 away from the NPC at the origin.
            PetController pet = NpcRig.Pet(new Vector3(4.5f, 0, 0));
            AIStateManipulatePet manipulate = null;
            AIAction designate = null;
            AIMarker target = TestRig.Marker("Button", new Vector3(2, 0, 6));
            AIBrain npc = TestRig.Worker(Vector3.zero, br =>
            {
                designate = NpcRig.Add<AIAction>(br);
                manipulate = NpcRig.Add<AIStateManipulatePet>(br);
                manipulate.designateAction = designate;
                manipulate.targetMarker = target;
                manipulate.priority = STATE_PRIORITY.HIGH;
            });
            var signals = new List<string>();
            manipulate.OnSignalEvent += x => signals.Add(x);

            // The scene's graph puts the NPC to the task.
            npc.State = manipulate;
            Assert.Same(pet.marker, npc.GetMarker("Target"));
            // The first designation ending makes the NPC the pet's master.
            Finish(designate, "Done");
            Host.Step(2);
            Assert.Same(npc.controller, pet.SelectionMaster);
            // The pet, 4.5 away, comes up to its new master while the handler's designation plays.
            Host.Step(60);
            Assert.InRange(Vector3.Distance(pet.transform.position, npc.controller.transform.position), 0f, 3f);
            // The second ending sends the pet to the button. Up to 300 steps are allowed for
            // TargetSet.
            Finish(designate, "Done");
            for (int i = 0; i < 300 && !signals.Contains("TargetSet"); i++)
                Host.Step(1);
            Assert.InRange(Vector3.Distance(pet.transform.position, target.transform.position), 0f, 1f);
            Host.Step(20);
            // Once the pet has arrived, the NPC returns to its base state and drops the Target
            // marker.
            Assert.Same(npc.baseState, npc.State);
            Assert.Null(npc.GetMarker("Target"));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void APetStandingTooCloseToThePlayerStepsAsideThenGoesBackToFollowing()
        {
            BlackController player = PlayerTests.Stage();
            AIStateAvoidPlayer avoid = null;
            PetController pet = NpcRig.Pet(new Vector3(2.3f, 0, 0.6f), br =>
            {
                // closeProximityDist 1.2 and avoidDistance 1.5 are expected to produce one visit
                // to the avoid state, ending with the pet between z 1.25 and 1.55.
                avoid = NpcRig.Add<AIStateAvoidPlayer>(br);
                avoid.moveAction = br.GetComponent<AIActionMovePet>();
                avoid.closeProximityDist = 1.2f;
                avoid.avoidDistance = 1.5f;
            });
            Host.Step(5);
            pet.SelectionMaster = player;
            int avoided = 0;
            avoid.OnEnterStateEvent += () => avoided++;
            Host.Step(120);
            AIBrain brain = BrainOf(pet);
            // After the avoid visit, the brain is back in its default state with Distance set to
            // 0.
            Assert.Equal(1, avoided);
            Assert.InRange(pet.transform.position.z, 1.25f, 1.55f);
            Assert.Same(brain.defaultState, brain.State);
            float distance = -1;
            Assert.True(brain.GetVariable("Distance", ref distance));
            Assert.Equal(0f, distance);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void AFoldedPetStaysPutAndRefusesOrdersUntilItUnfolds()
        {
            PlayerTests.Stage();
            PetController pet = NpcRig.Pet(new Vector3(6, 0, 0));
            Host.Step(10);
            // What the player's fold interaction plays on the pet.
            pet.animator.Play("Fold");
            // Thirty steps for Fold to reach Folded.
            Host.Step(30);
            Assert.True(pet.IsFolded());
            Assert.True(pet.animator.GetCurrentAnimatorStateInfo(0).IsName("Folded"));
            Assert.False(pet.navigationAgent.enabled);

            AIBrain brain = BrainOf(pet);
            // An order given while folded. The pet should stay at x 6, and its brain in the
            // default state.
            brain.AddMarker(TestRig.Marker("There", new Vector3(10, 0, 0)));
            Host.Step(60);
            Assert.Equal(6f, pet.transform.position.x, 1);
            Assert.Same(brain.defaultState, brain.State);

            // Unfolding is expected to switch navigation back on.
            pet.animator.Play("Unfold");
            Host.Step(30);
            Assert.False(pet.IsFolded());
            Assert.True(pet.navigationAgent.enabled);
            Assert.Empty(Host.Exceptions);
        }
    }
}
