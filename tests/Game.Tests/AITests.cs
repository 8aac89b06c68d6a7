/*
 * Runs NPC behaviour end to end. Each test first rebuilds the world, then builds one or more NPCs
 * through TestRig.Worker and lets the host run frames with Host.Step. It then checks the brain's
 * current state, its marker slots, the NPC's position or the signals its states raised. The
 * optional callback given to Worker adds and wires extra states, actions and sensors on the new
 * brain, and hands them back through captured locals. Sensors are fed by sending OnTriggerEnter to
 * them directly. Most tests end by asserting Host.Exceptions is empty, so an exception thrown in
 * any stepped frame fails them too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlackTheFall;
using StandIn;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // NPC brains (example: NpcRig): states and actions, signals, markers, variables and sensors, the
    // states the scenes use, spawners (through the start's room z1s2) and the workstation dispatcher.
    public class AITests
    {
        /// <summary>
        /// States and actions read through this helper must sit on the same GameObject as the
        /// brain, since it is a plain GetComponent on the brain.
        /// </summary>
        static T Get<T>(AIBrain brain) where T : Component { return brain.GetComponent<T>(); }

        [Fact]
        public void BrainWalksTheNpcToAWaypointThenFallsBackToItsBaseState()
        {
            TestRig.World();
            AIBrain brain = TestRig.Worker(Vector3.zero);
            AIMarker wp = TestRig.Marker("Waypoint", new Vector3(5, 0, 0));
            var reached = new List<AIBrain>();
            wp.OnMarkerReached += b => reached.Add(b);

            // AddMarker switches the brain to its move state within the call itself, before any
            // frame has run; the walk is then given 120 frames to cover the 5 units.
            Assert.True(brain.AddMarker(wp));
            Assert.Same(Get<AIStateMove>(brain), brain.State);
            Host.Step(120);

            Assert.Equal(new[] { brain }, reached);
            // The NPC may stop as much as 0.3 short of the marker at x 5, but may not pass it by
            // more than 0.01.
            Assert.InRange(brain.controller.transform.position.x, 4.7f, 5.01f);
            Assert.Same(brain.baseState, brain.State);
            // Arrival empties the Waypoint slot, so the brain holds nothing to walk to once it is
            // back in its base state.
            Assert.Null(brain.GetMarker("Waypoint"));
            Assert.False(Get<AIActionMove>(brain).IsRunning);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void PatrolWalksItsWaypointsRoundInALoop()
        {
            TestRig.World();
            AIMarker a = TestRig.Marker("A", new Vector3(3, 0, 0)), b = TestRig.Marker("B", new Vector3(3, 0, 3));
            var order = new List<string>();
            a.OnMarkerReached += x => order.Add("A");
            b.OnMarkerReached += x => order.Add("B");
            AIBrain brain = TestRig.Worker(Vector3.zero, br =>
            {
                AIStatePatrol patrol = NpcRig.Add<AIStatePatrol>(br);
                patrol.moveAction = Get<AIActionMove>(br);
                patrol.waypoints = new List<AIMarker> { a, b };
                patrol.loop = true;
                br.defaultState = br.baseState = patrol;
            });
            Host.Step(220);
            // A at (3,0,0) and B at (3,0,3) are 3 apart. Only the first three arrivals are
            // compared, so the patrol may go on past its second visit to A within the 220 frames.
            // The third entry is what shows the loop returning to A after B.
            Assert.Equal(new[] { "A", "B", "A" }, order.Take(3));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void SignalsArriveAFrameLateCurrentStateFirstAndAStateChangeLocksTheBrain()
        {
            TestRig.World();
            AIState background = null, other = null;
            AIBrain brain = TestRig.Worker(Vector3.zero, br =>
            {
                background = NpcRig.Add<AIState>(br);
                background.background = true;
                other = NpcRig.Add<AIState>(br);
            });
            AIStateMove move = Get<AIStateMove>(brain);
            brain.AddMarker(TestRig.Marker("Far", new Vector3(15, 0, 0)));
            var log = new List<string>();
            // This handler changes the brain's state from inside signal delivery, the case the
            // state lock is checked against below.
            move.OnSignalEvent += s => { log.Add("move " + s); brain.State = other; };
            background.OnSignalEvent += s => log.Add("background " + s);

            // Signal only queues the name: nothing reaches a handler until the next frame, which
            // is why the log is still empty here.
            brain.Signal("Stop");
            Assert.Empty(log);
            Host.Step(1);

            // The subscriber's change holds: the move state's own "Stop" handling (back to the
            // base state) is locked out, and the lock is released afterwards.
            Assert.Equal(new[] { "move Stop", "background Stop" }, log);
            Assert.Same(other, brain.State);
            Assert.False(brain.StateLock);
            // The move state is left before reaching the marker at x 15, and its walk stops with
            // it.
            Assert.False(Get<AIActionMove>(brain).IsRunning);
        }

        [Fact]
        public void AMarkerDroppedWithoutASensorLeavesEverySlotAndTheTable()
        {
            TestRig.World();
            AIBrain brain = TestRig.Worker(Vector3.zero);
            AIMarker m = TestRig.Marker("Target", new Vector3(2, 0, 0));
            brain.SetMarker(m, "Target");
            brain.SetMarker(m, "Watch");
            // The same marker held in two slots is listed once by GetMarkers(null).
            Assert.Equal(new[] { m }, brain.GetMarkers(null));

            // The marker was set through SetMarker, not reported by a sensor, and a null sensor
            // still empties both slots and the table.
            brain.RemoveMarker(m, null);

            Assert.Null(brain.GetMarker("Target"));
            Assert.Null(brain.GetMarker("Watch"));
            Assert.Empty(brain.GetMarkers(null));
        }

        [Fact]
        public void ATimedMarkerDiesAfterItsDurationUnlessASlotHoldsItAndARepeatingOneComesBack()
        {
            TestRig.World();
            AIBrain brain = TestRig.Worker(Vector3.zero);
            // False as the third argument leaves each marker inactive, so its duration is set
            // before it is switched on.
            AIMarker loose = TestRig.Marker("Loose", Vector3.one, false), held = TestRig.Marker("Held", Vector3.one, false), beacon = TestRig.Marker("Beacon", Vector3.one, false);
            beacon.deactivate = beacon.repeat = true;
            foreach (AIMarker m in new[] { loose, held, beacon })
            {
                m.duration = 0.5f;
                m.gameObject.SetActive(true);
            }
            int beaconGone = 0;
            beacon.OnMarkerDestroyed += x => beaconGone++;
            // Only held sits in a slot; loose, the waypoint from CreateWaypoint and beacon sit in
            // none.
            brain.SetMarker(held, "Keep");
            AIMarker waypoint = AIMarker.CreateWaypoint(Vector3.one, 0.5f);
            Host.Step(100);

            // Destroyed UnityEngine objects compare equal to null, so these checks see the 0.5
            // second lifetimes end for loose and the waypoint, while held, kept by its slot,
            // survives.
            Assert.True(loose == null && waypoint == null);
            Assert.True(held != null);
            // The beacon's destroyed event fires more than once, yet the object is still alive and
            // active at the end, so with deactivate and repeat set an expiry does not destroy it.
            Assert.InRange(beaconGone, 2, 4);
            Assert.True(beacon != null && beacon.gameObject.activeSelf);

            // Clearing the slot is enough: held, long past its duration, is gone within one frame.
            brain.SetMarker(null, "Keep");
            Host.Step(1);
            Assert.True(held == null);
        }

        [Fact]
        public void ADistanceVariableStopsTheWalkShortOnlyWhenItIsAFloat()
        {
            TestRig.World();
            AIBrain brain = TestRig.Worker(Vector3.zero);
            // An int 3 is ignored, so the first walk still ends at the marker at x 6.
            brain.SetVariable("Distance", 3);
            brain.AddMarker(TestRig.Marker("Int", new Vector3(6, 0, 0)));
            Host.Step(150);
            Assert.InRange(brain.controller.transform.position.x, 5.7f, 6.01f);

            // A float 3 stops the walk 3 short: the marker is at x 12, so the NPC, starting from
            // about 6, ends near 12 - 3 = 9.
            brain.SetVariable("Distance", 3f);
            brain.AddMarker(TestRig.Marker("Float", new Vector3(12, 0, 0)));
            Host.Step(150);
            Assert.InRange(brain.controller.transform.position.x, 8.9f, 9.1f);
        }

        /// <summary>
        /// The bearings of 44 and 46 degrees used in the sensor test lie either side of half of
        /// this 90.
        /// </summary>
        static AISensor Eyes(AIBrain brain) { return TestRig.Eyes(brain, 90); }

        /// <summary>
        /// Places a marker on a bearing turned about the vertical from the sensor's forward axis
        /// and hands its collider straight to OnTriggerEnter. For 44 degrees at 5 the offset is (5
        /// sin 44, 0, 5 cos 44), about (3.47, 0, 3.60).
        /// </summary>
        static AIMarker Seen(AISensor sensor, string name, float degrees, float distance)
        {
            AIMarker m = TestRig.Marker(name, sensor.transform.position + Quaternion.AngleAxis(degrees, Vector3.up) * Vector3.forward * distance);
            Host.Send(sensor.gameObject, "OnTriggerEnter", m.SphereCollider);
            return m;
        }

        [Fact]
        public void ASensorReportsMarkersInsideItsConeAndInSightOnly()
        {
            TestRig.World();
            AISensor sensor = null;
            AIBrain brain = TestRig.Worker(Vector3.zero, br => sensor = Eyes(br));
            GameObject wall = new GameObject("Wall");
            wall.layer = LayerMask.NameToLayer("Occluders");
            wall.transform.position = new Vector3(-3, 1.5f, 3);
            wall.AddComponent<BoxCollider>();

            // In plan, the line at -44 degrees toward hidden crosses x -3 at z about 3.1, through
            // the wall box centred at (-3, 1.5, 3).
            AIMarker inside = Seen(sensor, "Inside", 44, 5), outside = Seen(sensor, "Outside", 46, 5), hidden = Seen(sensor, "Hidden", -45 + 1, 6);
            Host.Step(2);
            // Only inside counts: outside is 46 degrees off, beyond the cone, and hidden is behind
            // the wall.
            Assert.Equal(new[] { inside }, brain.GetMarkers(sensor));

            // Sight is checked again only when the bearing moves: the wall's going alone changes nothing.
            outside.transform.position = sensor.transform.position + Quaternion.AngleAxis(40, Vector3.up) * Vector3.forward * 5;
            wall.SetActive(false);
            Host.Step(2);
            Assert.Equal(new[] { inside, outside }, brain.GetMarkers(sensor).OrderBy(x => x.name));
            // Half a unit to the right changes hidden's bearing, so its sight line is tested
            // again, this time with the wall switched off.
            hidden.transform.position += Vector3.right * 0.5f;
            Host.Step(2);
            Assert.Contains(hidden, brain.GetMarkers(sensor));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void AReactionStateIsSurprisedByASeenMarkerLooksAtItThenShrugsAndReturns()
        {
            TestRig.World();
            AISensor sensor = null;
            AIStateMarkerReaction react = null;
            var graph = NpcRig.Graph("Reacting", (int)CommonCharController.ANIM_EVENTS.SURPRISE, (int)CommonCharController.ANIM_EVENTS.SHRUG);
            AIBrain brain = TestRig.Worker(Vector3.zero, br =>
            {
                sensor = Eyes(br);
                react = NpcRig.Add<AIStateMarkerReaction>(br);
                react.sensor = sensor;
                react.shrug = true;
                react.lookTime = 0.5f;
                react.priority = STATE_PRIORITY.HIGH;
            }, graph);
            var log = new List<string>();
            react.OnSignalEvent += s => log.Add(s);

            // Ten degrees off at 4 units is well within the cone with nothing in the way, so
            // within three frames the reaction has taken over the brain.
            Seen(sensor, "Noise", 10, 4);
            Host.Step(3);
            Assert.Same(react, brain.State);
            Host.Step(200);
            // Within 200 frames the three signals arrive in this order and the brain is back in
            // its base state.
            Assert.Equal(new[] { "Surprised", "Look", "Shrug" }, log);
            Assert.Same(brain.baseState, brain.State);
            Assert.Empty(Host.Exceptions);
        }

        // A site NPCs use: an interaction trigger and the marker that leads to it.
        static AIMarker Site(string name, Vector3 pos)
        {
            GameObject site = new GameObject(name);
            site.transform.position = pos;
            site.AddComponent<InteractionTrigger>();
            Scenes.Deserialized(site);
            AIMarker m = TestRig.Marker(name + "Marker", pos);
            // Owner ties the marker to the site; the dispatcher test reaches the
            // InteractionTrigger through it.
            m.owner = site;
            return m;
        }

        [Fact]
        public void ArrivingAtAnInteractionSiteHandsItsMarkerToTheInteractState()
        {
            TestRig.World();
            AIStateInteract interact = null;
            AIAction use = null;
            AIBrain brain = TestRig.Worker(Vector3.zero, br =>
            {
                use = NpcRig.Add<AIAction>(br);
                interact = NpcRig.Add<AIStateInteract>(br);
                interact.interactAction = use;
                // Setting interactState on the move state is what turns arrival at a site into the
                // interact state.
                Get<AIStateMove>(br).interactState = interact;
            });
            AIMarker site = Site("Lever", new Vector3(4, 0, 0));

            brain.AddMarker(site);
            Host.Step(100);
            Assert.Same(interact, brain.State);
            // On arrival the site marker has moved from the Waypoint slot to the Interaction slot.
            Assert.Same(site, brain.GetMarker("Interaction"));
            Assert.Null(brain.GetMarker("Waypoint"));
            Assert.True(use.IsRunning);

            // The action's graph reports the end of its work.
            use.EndSignal("Done");
            Host.Step(2);
            // Two frames after the end signal the brain is back in its base state and has dropped
            // the site marker.
            Assert.Same(brain.baseState, brain.State);
            Assert.Null(brain.GetMarker("Interaction"));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void TheDispatcherSendsEachWorkerToTheNearestFreeWorkstation()
        {
            TestRig.World();
            AIBrain a = TestRig.Worker(Vector3.zero), b = TestRig.Worker(new Vector3(10, 0, 0));
            AIMarker near = Site("Near", new Vector3(2, 0, 0)), far = Site("Far", new Vector3(8, 0, 0));
            WorkstationDispatcher hub = new GameObject("Hub").AddComponent<WorkstationDispatcher>();
            hub.workstationMarkers = new[] { near, far };
            Host.Step(1);

            hub.RegisterBrain(a);
            hub.RegisterBrain(b);
            Host.Step(1);
            // Each worker gets the nearer station: a at x 0 is 2 from near (x 2) and 8 from far (x
            // 8), and b at x 10 is 8 from near and 2 from far.
            Assert.Same(near, a.GetMarker("Waypoint"));
            Assert.Same(far, b.GetMarker("Waypoint"));

            // A station switched off sends its worker on to the next free one; with none free the
            // worker waits for one.
            near.owner.GetComponent<InteractionTrigger>().activeInteraction = false;
            Host.Step(1);
            // With near switched off, a is sent on to far within one frame.
            Assert.Same(far, a.GetMarker("Waypoint"));
            far.owner.GetComponent<InteractionTrigger>().activeInteraction = false;
            Host.Step(3);
            near.owner.GetComponent<InteractionTrigger>().activeInteraction = true;
            Host.Step(1);
            Assert.Same(near, a.GetMarker("Waypoint"));
            // With only near back on, both workers are given it.
            Assert.Same(near, b.GetMarker("Waypoint"));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void AWorkerSpotterWandersOnItsFloorUntilItSeesAWorkerThenClosesInOnIt()
        {
            // a walkway: the floor ends 2 either side of the spotter
            TestRig.World().GetComponent<BoxCollider>().size = new Vector3(4, 1, 40);
            // A fixed draw, whose wander point is far enough for the guard to be walking when the worker shows.
            UnityEngine.Random.InitState(1);
            AISensor sensor = null;
            AIState_DetectWorker detect = null;
            AIBrain guard = TestRig.Worker(Vector3.zero, br =>
            {
                sensor = Eyes(br);
                // A 360 spread lets the guard see all round, so the worker placed 9 ahead is
                // reported whichever way the guard faces.
                sensor.horizontalSpread = 360;
                detect = NpcRig.Add<AIState_DetectWorker>(br);
                detect.moveAction = Get<AIActionMove>(br);
                detect.agent = ((NavCharController)br.controller).navigationAgent;
                br.defaultState = detect;
            });
            // By the time Worker returns, the detect state already holds a wander point in the
            // Waypoint slot, lying within 10 of the origin, and its move action is running.
            AIMarker wander = guard.GetMarker("Waypoint");
            Assert.NotNull(wander);
            Assert.True(detect.moveAction.IsRunning);
            Assert.InRange(Vector3.Distance(wander.transform.position, Vector3.zero), 0f, 10.01f);

            AIBrain worker = TestRig.Worker(guard.controller.transform.position + new Vector3(0, 0, 9));
            var reached = new List<AIBrain>();
            worker.controller.marker.OnMarkerReached += r => reached.Add(r);
            // The worker's own marker is handed to the sensor directly; within five frames the
            // guard reaches it and the wander point it held is destroyed.
            Host.Send(sensor.gameObject, "OnTriggerEnter", worker.controller.marker.SphereCollider);
            Host.Step(5);

            Assert.Equal(new[] { guard }, reached);
            Assert.True(wander == null);

            // It wanders on, to points on the walkway only.
            var spots = new HashSet<AIMarker>();
            for (int i = 0; i < 1200; i++)
            {
                Host.Step(1);
                // The implicit bool of a UnityEngine.Object is false when it is null or destroyed,
                // so frames with no wander point add nothing.
                if (guard.GetMarker("Waypoint"))
                    spots.Add(guard.GetMarker("Waypoint"));
                // The floor box is 4 wide, so the guard must stay within x -2 to 2 for all 1200
                // frames, with 0.01 to spare.
                Assert.InRange(guard.controller.transform.position.x, -2.01f, 2.01f);
            }
            // At least three distinct points over 1200 frames show the guard keeps choosing new
            // ones after the first.
            Assert.True(spots.Count >= 3);
            Assert.Empty(Host.Exceptions);
        }

        // The start's room z1s2: the player passing x 3 sets off its spawner, which places the game's spline NPC on its
        // own spline and registers it; the brain's "Patrol" sets the prefab's graph walking it along the spline to its
        // post. Shot there, the checkpoint reset of the player's respawn (the turret kills him) spawns it again, alive
        // where it was spawned.
        [Fact]
        public void ASpawnerPlacesItsNpcOnItsSplineAndItsBrainWalksItToItsPost()
        {
            TestWorld.Reset();
            Play.ToAIRoom();
            // The room starts with no NPC registered.
            Assert.Empty(NPCManager.Instance.NPCList);
            Play.Do("axis Horizontal 1");
            // Play.Until steps frames until the spawner has registered its NPC.
            Play.Until(() => NPCManager.Instance.NPCList.Count > 0);
            Play.Do("axis Horizontal 0");
            SplineNPCController npc = Assert.IsType<SplineNPCController>(Assert.Single(NPCManager.Instance.NPCList));
            var states = new List<string>();
            // The handler is attached only after the spawn, so the list holds only the states set
            // from then on.
            npc.GetComponent<NPCBrain>().OnSetStateHandler += x => states.Add(x);
            Play.Do("frames 2");
            Assert.Equal("GuardRoot(Clone)NPCSpawn", npc.transform.parent.name);
            // The xUnit precision argument rounds both sides: 1 decimal accepts x from about 3.95
            // to 4.05, and 2 decimals accept z from about 5.995 to 6.005.
            Assert.Equal(4f, npc.GetCharPos().x, 1);
            Assert.Equal(6f, npc.GetCharPos().z, 2);
            Assert.Equal(new[] { "Patrol" }, states);

            Play.Do("frames 360");
            // Precision 0 accepts about 11.5 to 12.5: after 360 frames the NPC has moved from x 4
            // to about 12, with z held at 6, and has gone idle.
            Assert.Equal(12f, npc.GetCharPos().x, 0);
            Assert.Equal(6f, npc.GetCharPos().z, 2);
            Assert.Equal(new[] { "Patrol", "Idle" }, states);

            npc.Die(CommonCharController.ANIM_DEATH.DEATH_SHOT);
            Play.Do("frames 2");
            Assert.True(npc.IsDead());
            Play.Do("axis Horizontal 1");
            // The NPC is already dead when the player dies, so the respawn has a dead NPC to
            // restore.
            Play.Until(() => Play.Player.IsDead());
            Play.Do("axis Horizontal 0");
            Play.Until(() => UIManager.Instance.currentPanel == SceneMenuController.Instance.respawnMenu);
            Play.Do("click SceneMenu/Respawn/Respawn", "frames 20");
            // The respawn brings the NPC back alive at its spawn point, x 4 and z 6, in both its
            // character position and its transform.
            Assert.False(npc.IsDead());
            Assert.Equal(4f, npc.GetCharPos().x, 2);
            Assert.Equal(6f, npc.GetCharPos().z, 2);
            Assert.Equal(4f, npc.transform.position.x, 2);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void ABetrayingNpcWalksUpToThePlayerAndReportsWhetherItSeesHim()
        {
            BlackController player = PlayerTests.Stage();
            // The marker the player's prefab carries.
            player.marker = NpcRig.Child(player.gameObject, "Marker").AddComponent<AIMarker>();
            player.marker.transform.localPosition = Vector3.up;
            AIStateBetrayPlayer betray = null;
            AIBrain npc = TestRig.Worker(new Vector3(9, 0, 0), br =>
            {
                betray = NpcRig.Add<AIStateBetrayPlayer>(br);
                betray.moveAction = Get<AIActionMove>(br);
                // With stopDistance 1.5, the NPC should end 1.2 to 1.6 from the player along x.
                betray.stopDistance = 1.5f;
            });
            var log = new List<string>();
            betray.OnSignalEvent += x => log.Add(x);

            // The scene's graph turns the NPC against the player.
            npc.State = betray;
            Host.Step(200);
            // Arrival is signalled first, then whether the player is in sight.
            Assert.Equal(new[] { "Arrived", "PlayerVisible" }, log);
            Assert.InRange(npc.controller.transform.position.x - player.transform.position.x, 1.2f, 1.6f);
            Assert.Same(npc.baseState, npc.State);
            float distance = -1;
            // The state leaves a Distance variable readable as a float, at 0.
            Assert.True(npc.GetVariable("Distance", ref distance));
            Assert.Equal(0f, distance);

            // Behind a wall the same walk ends unseen.
            TestRig.Box("Wall", npc.controller.transform.position + new Vector3(-0.5f, 1, 0), new Vector3(0.1f, 3, 3)).layer = LayerMask.NameToLayer("Occluders");
            log.Clear();
            npc.State = betray;
            // The NPC already stands at its stop distance, so 30 frames are enough for the second
            // walk to end.
            Host.Step(30);
            Assert.Equal(new[] { "Arrived", "PlayerNotVisible" }, log);
            Assert.Empty(Host.Exceptions);
        }
    }
}
