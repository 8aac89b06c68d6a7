/*
 * Exercises the Flux node-graph runtime through small graphs built in code. Each test resets the
 * world, builds a graph with NewGraph and Add, wires ports with Link, calls Activate, and then
 * drives the graph with Fire and Host.Step. Results are read from Probe nodes, from the objects
 * the nodes act on, and from Host.Exceptions. Timings count steps, and the asserted numbers fit
 * one step being a sixtieth of a second: a scroll speed of 0.5 per second over 30 steps gives an
 * offset of 0.25. Async graphs wait for the runtime manager's queue before building their ports,
 * and checkpoint resets reach graphs through a shared reset context.
 */
using System;
using BlackTheFall;
using Flux;
using StandIn;
using UnityEngine;
using Xunit;
using static FluxGraphBuilder;
using static Game.Tests.Probe;

namespace Game.Tests
{
    public class FluxTests
    {
        [Fact]
        public void GraphStartFiresOnFirstFrame()
        {
            TestWorld.Reset();
            var g = NewGraph();
            var start = Add<GraphStartNode>(g);
            var probe = Add<Probe>(g);
            Link(start, "output", probe, "input");
            Activate(g);
            // Activation alone does not fire the start node; its single output arrives during the
            // frames that follow.
            Assert.Equal(0, probe.hits);
            Host.Step(2);
            Assert.Equal(1, probe.hits);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void FlowNodesRouteCommands()
        {
            TestWorld.Reset();
            var g = NewGraph();
            var branch = Add<BranchNode>(g);
            var sw = Add<SwitchNode>(g);
            var toggle = Add<ToggleNode>(g);
            // Configured for three outputs 0.1 s apart followed by end.
            var repeat = Add<RepeatNode>(g, n => { n.count = 3; n.delay = 0.1f; });
            var always = Add<RandomNode>(g, n => n.percentage = 100f);
            var never = Add<RandomNode>(g, n => n.percentage = 0f);
            var p = new Probe[10];
            for (int i = 0; i < p.Length; i++)
                p[i] = Add<Probe>(g);
            Link(branch, "outOn", p[0], "input");
            Link(branch, "outOff", p[1], "input");
            Link(sw, "output", p[2], "input");
            Link(toggle, "on", p[3], "input");
            Link(toggle, "off", p[4], "input");
            Link(repeat, "output", p[5], "input");
            Link(repeat, "end", p[6], "input");
            Link(always, "output", p[7], "input");
            Link(never, "alt", p[8], "input");
            Link(never, "output", p[9], "input");
            Activate(g);

            // The branch starts off. The first input leaves by outOff, then inOn turns the branch
            // on and the second input leaves by outOn, giving one hit each.
            Fire(branch, "input");
            Fire(branch, "inOn");
            Fire(branch, "input");
            Assert.Equal((1, 1), (p[0].hits, p[1].hits));

            // The switch passes input only while on, so the first and last inputs are dropped and
            // one hit remains.
            Fire(sw, "input");
            Fire(sw, "on");
            Fire(sw, "input");
            Fire(sw, "off");
            Fire(sw, "input");
            Assert.Equal(1, p[2].hits);

            // The toggle alternates starting with on: three inputs go on, off, on, giving two hits
            // and one.
            Fire(toggle, "input");
            Fire(toggle, "input");
            Fire(toggle, "input");
            Assert.Equal((2, 1), (p[3].hits, p[4].hits));

            // The repeat node sends its first output as soon as it is fired. Within 15 steps, a
            // quarter of a second, the two later outputs 0.1 s apart and the end follow.
            Fire(repeat, "input");
            Assert.Equal((1, 0), (p[5].hits, p[6].hits));
            Host.Step(15);
            Assert.Equal((3, 1), (p[5].hits, p[6].hits));

            // A percentage of 100 always takes output; 0 always takes alt and never output.
            Fire(always, "input");
            Fire(never, "input");
            Assert.Equal((1, 1, 0), (p[7].hits, p[8].hits, p[9].hits));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void DelayAndTimerRunOnGameTime()
        {
            TestWorld.Reset();
            var g = NewGraph();
            var delay = Add<DelayNode>(g, n => n.delay = 0.5f);
            var timer = Add<TimerNode>(g, n => n.duration = 0.5f);
            var delayed = Add<Probe>(g);
            var ended = Add<Probe>(g);
            Link(delay, "end", delayed, "input");
            Link(timer, "end", ended, "input");
            // The timer's time port feeds the probe's float input, so ended.f follows the timer's
            // progress.
            Link(timer, "time", ended, "floatIn");
            Activate(g);
            Fire(delay, "start");
            Fire(timer, "start");
            // After 15 steps, a quarter of a second, neither 0.5 s wait is over. The time reads
            // about half, so it is a fraction of the duration, not seconds.
            Host.Step(15);
            Assert.Equal((0, 0), (delayed.hits, ended.hits));
            Assert.InRange(ended.f, 0.4f, 0.6f);
            // With 35 steps in all, past 0.5 s, both nodes end once and the time reads exactly 1.
            Host.Step(20);
            Assert.Equal((1, 1), (delayed.hits, ended.hits));
            Assert.Equal(1f, ended.f);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void ACutsceneBlocksThePlayersInputOnlyWhenItSaysSo()
        {
            TestWorld.Reset();
            TestRig.Manager();
            var g = NewGraph();
            // The sequencer is empty, so the cutscene runs out on its own within the 660 steps.
            var sequence = new GameObject("Sequence").AddComponent<USSequencer>();
            var cutscene = Add<CutsceneNode>(g, n => { n.sequence = sequence; n.pausePlayerCamera = false; n.blockPlayerInput = false; });
            var ended = Add<Probe>(g);
            Link(cutscene, "end", ended, "input");
            Activate(g);
            // With blockPlayerInput off, input stays enabled both while the cutscene runs and
            // after it ends.
            Fire(cutscene, "run");
            Assert.True(InputController.IsInputEnabled());
            Host.Step(660);
            Assert.Equal(1, ended.hits);
            Assert.True(InputController.IsInputEnabled());

            // Now blocking, the same node turns input off as soon as it runs and turns it back on
            // when it ends.
            cutscene.blockPlayerInput = true;
            Fire(cutscene, "run");
            Assert.False(InputController.IsInputEnabled());
            Host.Step(660);
            Assert.Equal(2, ended.hits);
            Assert.True(InputController.IsInputEnabled());
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void EventsPassBetweenGraphs()
        {
            TestWorld.Reset();
            var a = NewGraph(name: "A");
            var send = Add<SendEventNode>(a, n => n.eventName = "alarm");
            var b = NewGraph(name: "B");
            var receive = Add<ReceiveEventNode>(b, n => n.eventName = "alarm");
            var heard = Add<Probe>(b);
            Link(receive, "output", heard, "input");
            var c = NewGraph(name: "C");
            // This receiver names graph B as its sender, so the event sent from A must not reach
            // it.
            var onlyFromB = Add<ReceiveEventNode>(c, n => { n.eventName = "alarm"; n.sender = b; });
            var notHeard = Add<Probe>(c);
            Link(onlyFromB, "output", notHeard, "input");
            Activate(a); Activate(b); Activate(c);

            // One send from A reaches only B's unfiltered receiver.
            Fire(send, "send");
            Assert.Equal((1, 0), (heard.hits, notHeard.hits));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void VariablesResolveAtGraphSceneAndGlobalLevel()
        {
            TestWorld.Reset();
            var globals = new GameObject("GameManager").AddComponent<VariableContainerComponent>();
            globals.varContainer = new VariableContainer();
            globals.varContainer.AddVariable("n", typeof(int));
            GraphRuntimeManager.Instance.globalContainerComponent = globals;
            var scene = new GameObject("FluxSceneData").AddComponent<SceneData>();
            scene.varContainer = new VariableContainer();
            scene.varContainer.AddVariable("n", typeof(int));
            var g = NewGraph();
            g.varContainer = new VariableContainer();
            // The same variable name exists at all three levels. The graph's copy starts at 7, so
            // reading 2 later shows it was overwritten.
            g.varContainer.AddVariable("n", typeof(int)).StartValue = 7;

            var counter = Add<CounterNode>(g);
            // setGraph names its graph; setScene names no graph and is not global; setGlobal is
            // global. The test expects each setter to write a different container.
            var setGraph = Add<SetIntVarNode>(g, n => { n.graph = g; n.varName = "n"; });
            var setScene = Add<SetIntVarNode>(g, n => n.varName = "n");
            var setGlobal = Add<SetIntVarNode>(g, n => { n.global = true; n.varName = "n"; });
            var getGlobal = Add<GetIntVarNode>(g, n => { n.global = true; n.varName = "n"; });
            var probe = Add<Probe>(g);
            // The counter's value fans out to all three setters at once.
            Link(counter, "value", setGraph, "input");
            Link(counter, "value", setScene, "input");
            Link(counter, "value", setGlobal, "input");
            Link(getGlobal, "output", probe, "intIn");
            Activate(g);

            // Two increments give 2 in every container. The global getter's output reaches probe.i
            // with the same value.
            Fire(counter, "increment");
            Fire(counter, "increment");
            Assert.Equal(2, g.varContainer.GetVariable("n").Value);
            Assert.Equal(2, scene.varContainer.GetVariable("n").Value);
            Assert.Equal(2, globals.varContainer.GetVariable("n").Value);
            Assert.Equal(2, probe.i);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void AsyncGraphsWaitForTheQueueAndJoinTheirSendersResetContext()
        {
            TestWorld.Reset();
            var checkpoint = new GameObject("Checkpoint").AddComponent<PlayerCheckpoint>();
            // Clears the manager's async queue so that only the graphs made here are pending.
            GraphRuntimeManager.Instance.ResetAsyncInitialization();
            // Passing true makes these graphs async, so activating them only queues their setup.
            var a = NewGraph(true, "A");
            Add<CheckpointNode>(a, n => n.masterCheckpoint = checkpoint);
            var send = Add<SendEventNode>(a, n => n.eventName = "go");
            var b = NewGraph(true, "B");
            Add<ReceiveEventNode>(b, n => n.eventName = "go");
            var start = Add<GraphStartNode>(b);
            var probe = Add<Probe>(b);
            Link(start, "output", probe, "input");
            Activate(a); Activate(b);

            // Until the queue runs, A's send node stays disabled and B's probe has no ports, even
            // after several frames.
            Assert.True(GraphRuntimeManager.Instance.AsyncInitPending);
            Assert.False(send.enabled);
            Host.Step(3);
            Assert.Null(probe.ports);

            // Running the queue builds the graphs over the next frames. After one step the start
            // node is wired but the probe is still initializing, and a command fired at it then is
            // not counted.
            GraphRuntimeManager.Instance.RunAsyncInitializaton();
            Host.Step(1);
            Assert.Single(start.ports["output"].connections);
            Assert.True(probe.isInitializing);
            Fire(probe, "input");
            Assert.Equal(0, probe.hits);
            // Two more steps finish setup: nothing is pending any more, and the probe has been hit
            // once.
            Host.Step(2);
            Assert.False(GraphRuntimeManager.Instance.AsyncInitPending);
            Assert.Equal(1, probe.hits);
            // A takes its reset context from its checkpoint node, and B, which receives A's event,
            // ends up sharing that same context.
            Assert.Same(checkpoint.ResetContext, a.ResetContext);
            Assert.Same(checkpoint.ResetContext, b.ResetContext);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void CheckpointResetRunsPrepareThenRunThenGraphResetNodes()
        {
            TestWorld.Reset();
            var checkpoint = new GameObject("Checkpoint").AddComponent<PlayerCheckpoint>();
            var g = NewGraph();
            g.varContainer = new VariableContainer();
            var v = g.varContainer.AddVariable("v", typeof(int));
            v.StartValue = 1;
            // SetState(0, true) puts the checkpoint node in its on state, which the reset then
            // reports through its on port.
            var cpNode = Add<CheckpointNode>(g, n => { n.masterCheckpoint = checkpoint; n.SetState(0, true); });
            var reset = Add<GraphResetNode>(g);
            var branch = Add<BranchNode>(g);
            var on = Add<Probe>(g);
            var off = Add<Probe>(g);
            var cpOn = Add<Probe>(g);
            Link(reset, "output", branch, "input");
            Link(branch, "outOn", on, "input");
            Link(branch, "outOff", off, "input");
            Link(cpNode, "on", cpOn, "input");
            Activate(g);
            // Before the reset, the branch is turned on and the variable is moved off its start
            // value.
            Fire(branch, "inOn");
            v.Value = 5;

            // A scripts reset restores v to its start value 1. The branch is back off by the time
            // the graph reset node fires into it, so the command leaves by outOff. The checkpoint
            // node's on port fires once.
            checkpoint.ResetGameState(ResetFlags.Scripts);
            Assert.Equal(1, v.Value);
            Assert.Equal((0, 1), (on.hits, off.hits));
            Assert.Equal(1, cpOn.hits);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void TransformSplineFollowTracksItsTargetAlongTheSpline()
        {
            TestWorld.Reset();
            var splineGo = new GameObject("Spline");
            // Two spline nodes at x 0 and x 10 give a straight spline along x, and the Spline
            // component is added after its nodes are in place.
            foreach (float x in new[] { 0f, 10f })
            {
                var point = new GameObject("Node").AddComponent<SplineNode>();
                point.transform.SetParent(splineGo.transform);
                point.transform.position = new Vector3(x, 0f, 0f);
            }
            splineGo.AddComponent<Spline>();
            var mover = new GameObject("Mover");
            mover.transform.position = new Vector3(1f, 0f, 1f);
            var target = new GameObject("Target");
            target.transform.position = new Vector3(8f, 0f, 0f);
            var g = NewGraph();
            var follow = Add<SplineFollowNode>(g, n => { n.speed = 5f; n.useInertia = false; });
            Link(Add<GameObjectNode>(g, n => n.obj = mover), "output", follow, "obj");
            Link(Add<GameObjectNode>(g, n => n.obj = splineGo), "output", follow, "spline");
            Link(Add<GameObjectNode>(g, n => n.obj = target), "output", follow, "target");
            var idle = Add<Probe>(g);
            Link(follow, "idle", idle, "input");
            Activate(g);

            // Starting the follow puts the mover on the spline at its nearest point, (1, 0, 0),
            // dropping the 1 m z offset.
            Fire(follow, "start");
            Assert.Equal(new Vector3(1f, 0f, 0f), mover.transform.position);
            // At 5 m/s the 7 m to the target take 84 steps, so within 120 steps the mover has
            // stopped at the target, at most 0.1 short.
            Host.Step(120);
            Assert.InRange(mover.transform.position.x, 7.9f, 8f);
            // Moved back to x 3, the target pulls the mover back along the spline. Each arrival
            // fires idle, two in all.
            target.transform.position = new Vector3(3f, 0f, 0f);
            Host.Step(120);
            Assert.InRange(mover.transform.position.x, 3f, 3.1f);
            Assert.Equal(2, idle.hits);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void PhysicsNodesPushAndFreezeTheirBody()
        {
            TestWorld.Reset();
            var crate = new GameObject("Crate");
            var body = crate.AddComponent<Rigidbody>();
            body.mass = 2f;
            var g = NewGraph();
            var obj = Add<GameObjectNode>(g, n => n.obj = crate);
            var force = Add<ForceNode>(g, n => n.mode = ForceMode.Impulse);
            var freeze = Add<SetKinematicNode>(g);
            Link(obj, "output", force, "obj");
            Link(obj, "output", freeze, "obj");
            Link(Add<Vec3ConstNode>(g, n => n.value = new Vector3(0f, 10f, 0f)), "output", force, "force");
            Link(Add<BoolConstNode>(g, n => n.value = true), "output", freeze, "value");
            Activate(g);

            // An impulse of 10 upward on a mass of 2 gives 5 m/s. The expected value scales that
            // by fixedDeltaTime over the literal 0.01666.
            Fire(force, "apply");
            Assert.Equal(5f * Time.fixedDeltaTime / 0.01666f, body.velocity.y, 4);
            // The constant true on the value port makes set turn the body kinematic.
            Fire(freeze, "set");
            Assert.True(body.isKinematic);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void ComponentNodesDriveTexShiftAndPooledEffectsPlayTheirTime()
        {
            TestWorld.Reset();
            var wall = new GameObject("Wall");
            var material = new Material(Shader.Find("Standard"));
            wall.AddComponent<MeshRenderer>().sharedMaterial = material;
            var shift = wall.AddComponent<TexShift>();
            var g = NewGraph();
            var node = Add<TexShiftNode>(g, n => n.texShift = shift);
            Link(Add<FloatConstNode>(g, n => n.value = 0.5f), "output", node, "speedU");
            Activate(g);
            // Set copies the linked speedU of 0.5 into scrollSpeedX and leaves the unlinked V
            // speed at 0.
            Fire(node, "set");
            Assert.Equal((0.5f, 0f), (shift.scrollSpeedX, shift.scrollSpeedY));
            // At 0.5 per second, 30 steps (half a second) move the U offset to 0.25, compared to
            // two places.
            Host.Step(30);
            Assert.Equal(0.25f, wall.GetComponent<Renderer>().material.GetTextureOffset("_MainTex").x, 2);

            // TurretNode's impact effect: a pooled particle object that plays for its lifetime
            var fx = new GameObject("Impact");
            fx.AddComponent<ParticleSystem>();
            // Timed for 0.5 s: the effect is playing two steps in, and after 42 steps (0.7 s) it
            // is inactive and stopped.
            var impact = PrefabPoolManager.InstantiateTimed<TimedPSysInstance>(fx, Vector3.zero, Quaternion.identity, 0.5f).gameObject;
            Host.Step(2);
            Assert.True(impact.GetComponent<ParticleSystem>().isPlaying);
            Host.Step(40);
            Assert.False(impact.activeSelf);
            Assert.False(impact.GetComponent<ParticleSystem>().isPlaying);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void CharacterActivateIkSetsAndClearsTheIkTarget()
        {
            TestWorld.Reset();
            var body = new GameObject("Black");
            // The body stays inactive. The IK node reaches the controller only through the object
            // the set node outputs.
            body.SetActive(false);
            var black = body.AddComponent<BlackController>();
            var handle = new GameObject("Handle");
            var g = NewGraph();
            var ik = Add<ActivateIK>(g, n => n.m_IK = CommonCharController.ANIM_IK_TARGET.RightHand);
            var who = Add<SetObjectNode>(g, n => n.obj = body);
            Link(who, "output", ik, "character");
            Link(Add<GameObjectNode>(g, n => n.obj = handle), "output", ik, "targetObject");
            Activate(g);

            // set must push the body into the character port before enable uses it.
            Fire(who, "set");
            // enable makes the handle's transform the right-hand IK target; disable clears it to
            // null.
            Fire(ik, "enable");
            Assert.Same(handle.transform, black.GetIKTarget(CommonCharController.ANIM_IK_TARGET.RightHand));
            Fire(ik, "disable");
            Assert.Null(black.GetIKTarget(CommonCharController.ANIM_IK_TARGET.RightHand));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void AiNodesReachTheBrainOfTheirGraphAndEntity()
        {
            TestWorld.Reset();
            var npc = new GameObject("Worker");
            var brain = npc.AddComponent<AIBrain>();
            var oldBrain = npc.AddComponent<NPCBrain>();
            // The graph's AIState carries the brain, and that is how the flag node reaches it
            // without any link.
            var g = NewGraph<AIStateGraph>();
            g.gameObject.AddComponent<AIState>().brain = brain;
            var flag = Add<AIBrainSetFlagNode>(g, n => n.varName = "alert");
            var on = Add<Probe>(g);
            Link(flag, "outOn", on, "input");
            var getBrain = Add<AIGetBrainNode>(g);
            var setState = Add<SetBrainStateNode>(g, n => n.state = "Flee");
            // This setter has an empty state and no links. It is expected to log its configuration
            // error while the graph activates.
            var noState = Add<SetBrainStateNode>(g, n => n.state = "");
            Link(Add<GameObjectNode>(g, n => n.obj = npc), "output", getBrain, "obj");
            Link(getBrain, "outBrain", setState, "npcObject");
            Link(getBrain, "output", setState, "set");
            var errors = new System.Collections.Generic.List<string>();
            Action<string, LogType> log = (msg, type) => errors.Add(msg);
            // The handler is attached only around Activate, so errors collects just what
            // activation logs.
            Host.Log += log;
            Activate(g);
            Host.Log -= log;

            // setOn stores true under "alert" in the brain, and get then fires outOn once.
            Fire(flag, "setOn");
            Fire(flag, "get");
            Assert.Equal(1, on.hits);
            bool alert = false;
            Assert.True(brain.GetVariable("alert", ref alert) && alert);
            // get outputs the entity's brain to setState's npcObject and triggers its set, so the
            // NPCBrain's state becomes Flee.
            Fire(getBrain, "get");
            Assert.Equal("Flee", oldBrain.State);
            Assert.Contains(errors, e => e.Contains("Set brain state has a null state configured!"));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void UiPanelNodeShowsAndHidesItsPanelThroughTheUiManager()
        {
            TestWorld.Reset();
            // The panel node needs an event system and a UI manager. Its panelName matches the
            // panel object's name, Pause.
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            var ui = new GameObject("UI").AddComponent<UIManager>();
            var panelGo = new GameObject("Pause", typeof(RectTransform), typeof(Animator), typeof(CanvasGroup));
            var panel = panelGo.AddComponent<UIPanel>();
            var g = NewGraph();
            var node = Add<UIPanelNode>(g, n => n.panelName = "Pause");
            Activate(g);
            // show makes the panel the manager's current one and opens it; hide clears current and
            // closes it.
            Fire(node, "show");
            Assert.Same(panel, ui.currentPanel);
            Assert.True(panel.IsOpen);
            Fire(node, "hide");
            Assert.Null(ui.currentPanel);
            Assert.False(panel.IsOpen);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void AnimatorParamNodeSetsTheParameterOfTheConnectedType()
        {
            TestWorld.Reset();
            var door = new GameObject("Door").AddComponent<Animator>();
            var g = NewGraph();
            // This node has its animator set directly and takes its value from the float on its
            // floatVar port.
            var node = Add<AnimatorParamNode>(g, n => { n.animator = door; n.varName = "Speed"; });
            Link(Add<FloatConstNode>(g, n => n.value = 2.5f), "output", node, "floatVar");
            // This node has no animator set and takes it from the object on its obj port. As a
            // trigger it sets Open, which is read back as true.
            var trigger = Add<AnimatorParamNode>(g, n => { n.varName = "Open"; n.isTrigger = true; });
            Link(Add<GameObjectNode>(g, n => n.obj = door.gameObject), "output", trigger, "obj");
            Activate(g);
            Fire(node, "set");
            Fire(trigger, "set");
            Assert.Equal(2.5f, door.GetFloat("Speed"));
            Assert.True(door.GetBool("Open"));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void InteractionNodeFollowsTheCharactersInteractStates()
        {
            TestWorld.Reset();
            TestRig.Manager();
            var body = new GameObject("Black");
            body.SetActive(false);
            var anim = body.AddComponent<Animator>();
            anim.runtimeAnimatorController = new RuntimeAnimatorController("Black", new AnimationClip[0], typeof(CharAnimBehaviour));
            var black = body.AddComponent<BlackController>();
            black.animator = anim;
            black.charCapsule = body.AddComponent<CapsuleCollider>();
            body.AddComponent<Rigidbody>();
            body.SetActive(true);
            // The controller is switched off once it has woken, so only the states played below
            // change the animator.
            black.enabled = false;
            var trigger = new GameObject("Trigger").AddComponent<InteractionTrigger>();
            var g = NewGraph();
            var node = Add<InteractionNode>(g, n => n.trigger = trigger);
            // Port order for the hit arrays below: begin, start, loop, end, reset, interrupt.
            var names = new[] { "begin", "start", "loop", "end", "reset", "interrupt" };
            var p = new Probe[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                p[i] = Add<Probe>(g);
                Link(node, names[i], p[i], "input");
            }
            Activate(g);

            // the trigger accepting the character (its TryToInteract) raises its start event
            var started = (Delegate)typeof(InteractionTrigger).GetField("OnStartInteractEvent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(trigger);
            started.DynamicInvoke(black);
            anim.Play("InteractStart", 0);
            Host.Step(1);
            Assert.Equal(new[] { 1, 0, 0, 0, 0, 0 }, Array.ConvertAll(p, x => x.hits));
            anim.Play("InteractLoop", 0);
            Host.Step(1);
            Assert.Equal(new[] { 1, 1, 0, 0, 0, 0 }, Array.ConvertAll(p, x => x.hits));
            // as in a transition, the exit state is entered before the last loop is left
            anim.CrossFade("InteractExit", 0.25f, 0);
            // The first frame of the cross-fade hits reset alone.
            Host.Step(1);
            Assert.Equal(new[] { 1, 1, 0, 0, 1, 0 }, Array.ConvertAll(p, x => x.hits));
            // Within 20 steps the 0.25 s fade completes and loop and end follow. Interrupt never
            // fires.
            Host.Step(20);
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 0 }, Array.ConvertAll(p, x => x.hits));
            Assert.Empty(Host.Exceptions);
        }

        // As a zone section of the start holds them (filled as the scene's loading fills its objects): the eye
        // finds the player's head and chest by their bone path, and the counter, its ports built as it wakes,
        // publishes its starting value.
        [Fact]
        public void AGraphInAZoneSectionFindsThePlayersBonesAndBuildsItsPorts()
        {
            TestWorld.Reset();
            CounterNode counter = null;
            Play.ToGame(() => Play.Zone(1, 1, zone =>
            {
                var g = NewGraph();
                Add<DetectPlayerNode>(g);
                counter = Add<CounterNode>(g, n => n.init = 4);
                Activate(g);
                Scenes.Deserialized(g.gameObject);
            }));
            // The value port is a DataPort<int> and holds init 4 with no increment.
            Assert.Equal(4, ((DataPort<int>)counter.ports["value"]).Value);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void DetectPlayerNodeWithoutAPlayerReportsItsOwnError()
        {
            TestWorld.Reset();
            var g = NewGraph();
            Add<DetectPlayerNode>(g);
            Activate(g);
            // With no player in the world, activation records the node's own message as an
            // exception.
            Assert.Contains(Host.Exceptions, e => e.Message.StartsWith("TheEye control node could not find the player"));
        }

        [Fact]
        public void RuntimeRules()
        {
            TestWorld.Reset();
            var g = NewGraph();
            var first = Add<BranchNode>(g);
            var second = Add<BranchNode>(g);
            var target = Add<Probe>(g);
            // LinkOneSide records the link on the source port only.
            LinkOneSide(first, "outOff", target, "input");
            Activate(g);

            // port map: reflected once per type, fresh ports per node
            var map = Node.portMap[typeof(BranchNode)];
            var g2 = NewGraph();
            Add<BranchNode>(g2);
            Activate(g2);
            Assert.Same(map, Node.portMap[typeof(BranchNode)]);
            Assert.NotSame(first.ports["input"], second.ports["input"]);

            // a link is recorded on the side that holds it only
            Assert.Contains(target.ports["input"], first.ports["outOff"].connections);
            Assert.Empty(target.ports["input"].connections);
            // Firing still reaches the target even though the target's port lists no connection.
            Fire(first, "input");
            Assert.Equal(1, target.hits);

            // a graph's reset context is assigned once
            var c1 = new ResetContext();
            var c2 = new ResetContext();
            // The second assignment has no effect: c1 keeps the graph and c2 never lists it.
            g.ResetContext = c1;
            g.ResetContext = c2;
            Assert.Same(c1, g.ResetContext);
            Assert.Single(c1.graphs);
            Assert.Empty(c2.graphs);
        }
    }
}
