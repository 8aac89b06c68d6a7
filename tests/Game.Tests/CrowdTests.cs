/*
 * Builds crowd figures by hand and checks the crowd state machines frame by frame. Each figure is
 * a tagged trigger capsule with MeshAnimator clips, some of which carry one-shot events. The
 * revolution tests let a factory spawn workers that reach the wall and cheer, and they drive one
 * worker through idle coughs and the player's and sentinel's triggers. The capitalist tests cover
 * waking, stepping aside, following, heading to food until it is full, and the rush along the wall
 * with a forced fall. Contacts are delivered with Host.Send, so each test chooses the exact moment
 * a trigger enters or exits.
 */
using System.Linq;
using BlackTheFall;
using StandIn;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The crowds on the Mesh Animator stand-in: revolutionaries at the wall, capitalists following the player.
    public class CrowdTests
    {
        // A crowd figure as its prefab holds it: tagged, a trigger capsule, a mesh animator with its clips,
        // a second long: looping, but those given events (clip, time, method) play once.
        static MeshAnimator Body(string name, Vector3 pos, Transform parent, int clips, params (int clip, float time, string method)[] events)
        {
            GameObject go = new GameObject(name);
            // Capitalists are built on this helper too, so they also carry the Revolutionary tag.
            go.tag = "Revolutionary";
            go.transform.SetParent(parent);
            go.transform.position = pos;
            go.AddComponent<CapsuleCollider>().isTrigger = true;
            MeshAnimator anim = go.AddComponent<MeshAnimator>();
            // Clip indices run from 0 to clips-1, and each clip gets only the events whose clip
            // index matches. A clip without events loops, and one with events plays once. With
            // events on clips 7 and 4 out of eleven, for example, those two play once and the
            // other nine loop.
            anim.animations = Enumerable.Range(0, clips).Select(i =>
            {
                MeshAnimation clip = ScriptableObject.CreateInstance<MeshAnimation>();
                clip.length = 1f;
                clip.events = events.Where(e => e.clip == i).Select(e => new MeshAnimationEvent { time = e.time, methodName = e.method }).ToArray();
                clip.loop = clip.events.Length == 0;
                return clip;
            }).ToArray();
            return anim;
        }

        /// <summary>
        /// Builds a box trigger with the given tag; a null parent leaves it at the scene root.
        /// </summary>
        static Collider Trigger(string name, string tag, Vector3 pos, Transform parent = null)
        {
            GameObject go = new GameObject(name);
            go.tag = tag;
            go.transform.SetParent(parent);
            go.transform.position = pos;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            return box;
        }

        /// <summary>
        /// Measures horizontal distance. Both y values are zeroed on the copies, since Vector3 is a
        /// struct, so the food's height and bobbing do not count. For example, (3,5,4) to (0,0,0)
        /// gives 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b)
        {
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // As the scene holds it: woken once its figures are in place.
        static RevolutionCrowd Revolution()
        {
            TestWorld.Reset();
            GameObject go = new GameObject("Revolution");
            // The crowd starts inactive so it does not wake before the test has set its fields and
            // placed figures; each test activates it itself.
            go.SetActive(false);
            RevolutionCrowd crowd = go.AddComponent<RevolutionCrowd>();
            // The crowd's own transform is the parent under which the tests look for figures with
            // GetComponentsInChildren.
            crowd.revolutionaries = crowd.transform;
            return crowd;
        }

        [Fact]
        public void FactoryWorkersCheerWhenTheWallFalls()
        {
            RevolutionCrowd crowd = Revolution();
            crowd.sentinel = new GameObject("Sentinel").transform;
            // The sentinel sits at z -5, and the cheering workers are later checked to face it.
            crowd.sentinel.position = new Vector3(0f, 0f, -5f);
            crowd.gameObject.SetActive(true);
            // The template is unparented at x 50, so it is not counted among the crowd's children.
            // Its eleven clips all loop, with no events.
            MeshAnimator template = Body("Worker", new Vector3(50f, 0f, 0f), null, 11);
            template.gameObject.AddComponent<Revolutionary>().meshAnimator = template;
            RevolutionaryFactory factory = new GameObject("Factory").AddComponent<RevolutionaryFactory>();
            factory.transform.SetParent(crowd.transform);
            factory.revolutionary = template.GetComponent<Revolutionary>();
            factory.area = factory.gameObject.AddComponent<BoxCollider>();
            // Equal minimum and maximum times fix the spawn interval at 0.1, and three spawns
            // match the count asserted after 150 steps.
            factory.spawnMinTime = factory.spawnMaxTime = 0.1f;
            factory.maxSpawns = 3;
            factory.slowerWorkerProb = 0f;
            Host.Step(150);

            Revolutionary[] workers = crowd.GetComponentsInChildren<Revolutionary>();
            Assert.Equal(3, workers.Length);
            Assert.All(workers, w => Assert.Equal(Revolutionary.STATE.AT_THE_WALL, w.state));

            // Changing Stage is expected to turn every worker already at the wall to cheering
            // within 180 steps.
            crowd.Stage = RevolutionCrowd.REVOLUTION_STAGE.DESTROYING_WALL;
            Host.Step(180);
            foreach (Revolutionary w in workers)
            {
                Assert.Equal(Revolutionary.STATE.CHEER, w.state);
                // The current clip must be the very cheer clip instance from the worker's own
                // animator, not just an equal one.
                Assert.Same(w.meshAnimator.animations[Revolutionary.cheerAnimIdx], w.meshAnimator.currentAnimation);
                Vector3 toSentinel = crowd.sentinel.position - w.transform.position;
                // The height difference is dropped so that only the horizontal facing is compared,
                // within 5 degrees.
                toSentinel.y = 0f;
                Assert.True(Vector3.Angle(w.transform.forward, toSentinel) < 5f);
            }
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void WorkersCoughAndStepOutOfThePlayersAndTheSentinelsWay()
        {
            RevolutionCrowd crowd = Revolution();
            GameObject black = new GameObject("Black"); // the player, not woken: only its controller being on is read
            black.SetActive(false);
            new GameObject("GameManager").AddComponent<GameManager>().PlayerController = black.AddComponent<BlackController>();
            crowd.coughSound = AudioClip.Create("Cough", 6615, 1, 44100, false); // 0.15 s
            // the idle event clip coughs three times, the hit clip ends the push
            MeshAnimator body = Body("Worker", new Vector3(1f, 0f, 0f), crowd.transform, 11, (7, 0.2f, "OnCoughSound"), (7, 0.45f, "OnCoughSound"),
                (7, 0.75f, "OnCoughSound"), (7, 1f, "EndIdleEvent"), (4, 1f, "OnAfterBeingHit"));
            Revolutionary worker = body.gameObject.AddComponent<Revolutionary>();
            worker.meshAnimator = body;
            worker.revType = Revolutionary.REV_TYPE.STA;
            // An idle event probability of 1 removes chance from when the coughing clip plays.
            worker.idleEvent1Prob = 1f;
            worker.audioSource = body.gameObject.AddComponent<AudioSource>();
            crowd.gameObject.SetActive(true);
            // The stage is set after activation, and the lone worker then walks to the wall within
            // 150 steps.
            crowd.Stage = RevolutionCrowd.REVOLUTION_STAGE.APROACHING_WALL;
            Host.Step(150);
            Assert.Equal(Revolutionary.STATE.AT_THE_WALL, worker.state);

            Host.Step(107); // past 4 s at the wall its idle event plays, 0.27 s in: it has coughed
            Assert.Same(body.animations[Revolutionary.idleEvent1AnimIdx], body.currentAnimation);
            Assert.True(worker.audioSource.isPlaying);
            Host.Step(14); // the second cough comes within 0.4 s of the first: none
            Assert.False(worker.audioSource.isPlaying);
            Host.Step(18); // the third does
            Assert.True(worker.audioSource.isPlaying);
            Host.Step(15); // the clip ends: back to staring at the wall
            Assert.Same(body.animations[Revolutionary.stareAtWallAnimIdx], body.currentAnimation);
            // lastIdleEventTime must lie within 0.1 of the current time, so it is stamped as the
            // idle clip ends.
            Assert.Equal(Time.time, worker.lastIdleEventTime, 0.1f);

            Collider player = TestWorld.PlayerTrigger();
            // The worker's state changes inside this call, before any frame is stepped.
            Host.Send(worker.gameObject, "OnTriggerEnter", player);
            Assert.Equal(Revolutionary.STATE.OUT_OF_PLAYER_WAY, worker.state);
            Host.Step(65); // after the hit clip it turns back to the wall
            Assert.Equal(Revolutionary.STATE.AT_THE_WALL, worker.state);
            Assert.Same(body.animations[Revolutionary.stareAtWallAnimIdx], body.currentAnimation);
            // Once the push has ended, the worker no longer holds a reference to whoever pushed
            // it.
            Assert.Null(worker.pusher);

            // The sentinel's trigger is tagged SentinelTrigger and sits at z -2, in front of the
            // worker at x 1.
            Collider sentinel = Trigger("Sentinel", "SentinelTrigger", new Vector3(0f, 0f, -2f));
            Host.Send(worker.gameObject, "OnTriggerEnter", sentinel);
            Host.Step(120); // turns toward the sentinel, then backs away
            Assert.Equal(Revolutionary.STATE.OUT_OF_SENTINEL_WAY, worker.state);
            Assert.True(worker.transform.position.x > 1.5f); // away from the sentinel's path, on its own side

            // Once the sentinel's trigger leaves, the worker watches it rather than going back to
            // the wall.
            Host.Send(worker.gameObject, "OnTriggerExit", sentinel);
            Host.Step(30);
            Assert.Equal(Revolutionary.STATE.LOOKING_AT_SENTINEL, worker.state);
            Assert.Empty(Host.Exceptions);
        }

        static CapitalistCrowd Crowd(out Collider player)
        {
            TestWorld.Reset();
            CapitalistCrowd crowd = new GameObject("Capitalists").AddComponent<CapitalistCrowd>();
            // The crowd's own transform holds the figures, as with the revolution crowd.
            crowd.crowd = crowd.transform;
            player = Trigger("Player", "PlayerTrigger", Vector3.zero);
            // The near and far follow triggers are children of the player trigger at its origin,
            // so they move with it.
            crowd.followPlayerTriggerNear = Trigger("Near", "Untagged", Vector3.zero, player.transform);
            crowd.followPlayerTriggerFar = Trigger("Far", "Untagged", Vector3.zero, player.transform);
            crowd.followPlayerDelay = new Vector2(0.5f, 1f);
            return crowd;
        }

        static Capitalist Capitalist(string name, Vector3 pos, Transform parent)
        {
            // Each figure has twelve clips. The pushed, fall-during-run and stop-from-run clips
            // carry their handler at 1 s, the clip's full length, so those three play once and
            // call back as they finish.
            MeshAnimator body = Body(name, pos, parent, 12, (BlackTheFall.Capitalist.pushedAnimIdx, 1f, "OnAfterBeingHit"),
                (BlackTheFall.Capitalist.fallDuringRunAnimIdx, 1f, "OnAfterFallFromRun"), (BlackTheFall.Capitalist.stopFromRunAnimIdx, 1f, "OnStopFromRun"));
            Capitalist cap = body.gameObject.AddComponent<Capitalist>();
            cap.meshAnimator = body;
            return cap;
        }

        [Fact]
        public void CapitalistsWakeStepAsideAndFollowThePlayer()
        {
            CapitalistCrowd crowd = Crowd(out Collider player);
            Capitalist cap = Capitalist("Cap", new Vector3(1f, 0f, 0.5f), crowd.transform);
            Host.Step(5);
            // With no contact yet, the capitalist stays waiting for the player through the first
            // five frames.
            Assert.Equal(BlackTheFall.Capitalist.STATE.WAIT_FOR_BLACK_WAKEUP, cap.state);

            Host.Send(cap.gameObject, "OnTriggerEnter", player);
            Host.Step(30);
            Assert.Equal(BlackTheFall.Capitalist.STATE.OUT_OF_BLACK_WAY, cap.state);
            // It has moved past x 1.5, away from the player at the origin.
            Assert.True(cap.transform.position.x > 1.5f);

            // both of its capsules leave the player: the push ends and it follows
            Host.Send(cap.gameObject, "OnTriggerExit", player);
            Host.Send(cap.gameObject, "OnTriggerExit", player);
            Host.Step(20);
            Assert.Equal(BlackTheFall.Capitalist.STATE.FOLLOW_BLACK, cap.state);
            Host.Step(60);
            // The distance is sampled 30 steps apart and must drop by more than 0.5, showing that
            // it closes in on the player.
            float before = Flat(cap.transform.position, Vector3.zero);
            Host.Step(30);
            Assert.True(Flat(cap.transform.position, Vector3.zero) < before - 0.5f);

            // The far trigger enters first, then the near one, which stops the follow.
            Host.Send(cap.gameObject, "OnTriggerEnter", crowd.followPlayerTriggerFar);
            Host.Send(cap.gameObject, "OnTriggerEnter", crowd.followPlayerTriggerNear);
            Vector3 stop = cap.transform.position;
            Host.Step(30);
            Assert.Equal(BlackTheFall.Capitalist.STATE.WAIT_FOR_BLACK, cap.state);
            // Exact equality means the position did not change at all over the 30 steps.
            Assert.Equal(stop, cap.transform.position);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void FactoryFiguresGoToTheFoodUntilItIsFull()
        {
            CapitalistCrowd crowd = Crowd(out Collider player);
            // The template is unparented and far away, so only the factory's copies are found
            // under the crowd.
            Capitalist template = Capitalist("Cap", new Vector3(50f, 0f, 0f), null);
            CapitalistFactory factory = new GameObject("Factory").AddComponent<CapitalistFactory>();
            factory.transform.SetParent(crowd.transform);
            factory.transform.position = new Vector3(0f, 0f, 10f);
            factory.capitalist = template;
            factory.area = factory.gameObject.AddComponent<BoxCollider>();
            // With one spawn a second and a prewarm of 3, the factory is expected to hold all
            // three spawns after just two frames: 3 / 1 = 3 = maxSpawns.
            factory.spawnMinTime = factory.spawnMaxTime = 1f;
            factory.prewarm = 3f;
            factory.maxSpawns = 3;
            // The food starts at y 1; a later check that y has moved shows it bobbing.
            Collider food = Trigger("Food", "CapitalistFood", new Vector3(4f, 1f, 10f));
            CapitalistFood bait = food.gameObject.AddComponent<CapitalistFood>();
            // Only two figures may claim the food. The third contact is turned away and that
            // figure keeps following.
            bait.maxCapitalists = 2;
            Host.Step(2);

            Capitalist[] figures = crowd.GetComponentsInChildren<Capitalist>();
            Assert.Equal(3, figures.Length);
            foreach (Capitalist c in figures)
            {
                Assert.Equal(BlackTheFall.Capitalist.STATE.FOLLOW_BLACK, c.state);
                Host.Send(c.gameObject, "OnTriggerEnter", food);
            }
            // currCapitalists is unsigned, hence 2u.
            Assert.Equal(2u, bait.currCapitalists);
            // Picks whichever of the two claimants is heading to the food.
            Capitalist eater = figures.First(c => c.state == BlackTheFall.Capitalist.STATE.GO_TO_FOOD);
            float before = Flat(eater.transform.position, food.transform.position);
            Host.Step(90);
            Assert.True(Flat(eater.transform.position, food.transform.position) < before - 0.5f);
            Assert.NotEqual(1f, food.transform.position.y); // the food bobs
            Assert.Equal(1, figures.Count(c => c.state == BlackTheFall.Capitalist.STATE.FOLLOW_BLACK));

            // A second contact with the food, once the figure has walked there, counts as
            // arriving.
            Host.Send(eater.gameObject, "OnTriggerEnter", food);
            Assert.Equal(BlackTheFall.Capitalist.STATE.AT_FOOD, eater.state);
            Host.Step(200); // past moveAroundFoodDelay, a push moves it to another spot by the food
            Host.Send(eater.gameObject, "OnTriggerEnter", player);
            Assert.Equal(BlackTheFall.Capitalist.STATE.MOVE_AROUND_FOOD, eater.state);
            // After the push, it finds its new spot by the food within 240 steps and stands there
            // again.
            Host.Step(240);
            Assert.Equal(BlackTheFall.Capitalist.STATE.AT_FOOD, eater.state);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void AtTheWallTheCrowdRushesNearestFirstFallsAndGetsUpAndStopsAtTheFastFood()
        {
            CapitalistCrowd crowd = Crowd(out Collider player);
            // A zero fall probability keeps anyone from falling until the test opens its single
            // window.
            crowd.probToFallDuringRun = 0f;
            Capitalist first = Capitalist("First", new Vector3(0f, 0f, 0f), crowd.transform);
            Capitalist near = Capitalist("Near", new Vector3(2f, 0f, 0f), crowd.transform);
            Capitalist far = Capitalist("Far", new Vector3(8f, 0f, 0f), crowd.transform);
            Collider wall = Trigger("Wall", "Wall", Vector3.zero);
            // The wall faces +z, the axis along which the runners' progress is measured.
            wall.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            Host.Step(2);

            Host.Send(first.gameObject, "OnTriggerEnter", wall);
            // One figure touching the wall switches the whole crowd to the rush stage in the same
            // call.
            Assert.Equal(CapitalistCrowd.CAPITALISM_STAGE.RUSH, crowd.Stage);
            Host.Step(70); // 2 units away: runs after a second
            Assert.Equal(BlackTheFall.Capitalist.STATE.RUSH_TO_FAST_FOOD, near.state);
            // The figure 8 units away has not started running at this point, which shows the rush
            // begins nearest first.
            Assert.NotEqual(BlackTheFall.Capitalist.STATE.RUSH_TO_FAST_FOOD, far.state);
            Assert.True(first.transform.position.z > 4.5f); // runSpeed 4.5 along the wall

            Host.Step(200);
            // The probability is 1 only for the next 31 steps and is then reset, so exactly one
            // figure is expected to be on its fall clip.
            crowd.probToFallDuringRun = 1f;
            Host.Step(31); // one roll
            crowd.probToFallDuringRun = 0f;
            Capitalist[] fallen = new[] { first, near, far }.Where(c => c.meshAnimator.currentAnimation == c.meshAnimator.animations[BlackTheFall.Capitalist.fallDuringRunAnimIdx]).ToArray();
            Assert.Single(fallen);
            Vector3 down = fallen[0].transform.position;
            Host.Step(30);
            // Its position must be unchanged while it lies on its fall clip.
            Assert.Equal(down, fallen[0].transform.position);
            Host.Step(80); // its fall clip (a second) ends: it gets up and runs on
            Assert.Same(fallen[0].meshAnimator.animations[BlackTheFall.Capitalist.runAnimIdx], fallen[0].meshAnimator.currentAnimation);
            // It must have gained more than 1 unit in z since it fell.
            Assert.True(fallen[0].transform.position.z > down.z + 1f);

            // a runner at the far wall stops, then stands at the fast food; pushed there, it goes back to it
            Host.Send(first.gameObject, "OnTriggerEnter", wall);
            // The switch to AT_FAST_FOOD happens inside the contact call.
            Assert.Equal(BlackTheFall.Capitalist.STATE.AT_FAST_FOOD, first.state);
            Host.Step(65);
            Assert.Same(first.meshAnimator.animations[BlackTheFall.Capitalist.atFastFoodAnimIdx], first.meshAnimator.currentAnimation);
            // A push at the fast food moves it out, and after the pushed clip it must be back with
            // the fast-food clip playing.
            Host.Send(first.gameObject, "OnTriggerEnter", player);
            Assert.Equal(BlackTheFall.Capitalist.STATE.PUSHED_AT_FAST_FOOD, first.state);
            Host.Step(65);
            Assert.Equal(BlackTheFall.Capitalist.STATE.AT_FAST_FOOD, first.state);
            Assert.Same(first.meshAnimator.animations[BlackTheFall.Capitalist.atFastFoodAnimIdx], first.meshAnimator.currentAnimation);
            Assert.Empty(Host.Exceptions);
        }
    }
}
