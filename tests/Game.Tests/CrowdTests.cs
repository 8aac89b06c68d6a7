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
        // A crowd figure as its prefab holds it: tagged, a trigger capsule, a mesh animator with its clips.
        static MeshAnimator Body(string name, Vector3 pos, Transform parent, int clips)
        {
            GameObject go = new GameObject(name);
            go.tag = "Revolutionary";
            go.transform.SetParent(parent);
            go.transform.position = pos;
            go.AddComponent<CapsuleCollider>().isTrigger = true;
            MeshAnimator anim = go.AddComponent<MeshAnimator>();
            anim.animations = Enumerable.Range(0, clips).Select(i => ScriptableObject.CreateInstance<MeshAnimation>()).ToArray();
            return anim;
        }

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
            go.SetActive(false);
            RevolutionCrowd crowd = go.AddComponent<RevolutionCrowd>();
            crowd.revolutionaries = crowd.transform;
            return crowd;
        }

        [Fact]
        public void FactoryWorkersCheerWhenTheWallFalls()
        {
            RevolutionCrowd crowd = Revolution();
            crowd.sentinel = new GameObject("Sentinel").transform;
            crowd.sentinel.position = new Vector3(0f, 0f, -5f);
            crowd.gameObject.SetActive(true);
            MeshAnimator template = Body("Worker", new Vector3(50f, 0f, 0f), null, 11);
            template.gameObject.AddComponent<Revolutionary>().meshAnimator = template;
            RevolutionaryFactory factory = new GameObject("Factory").AddComponent<RevolutionaryFactory>();
            factory.transform.SetParent(crowd.transform);
            factory.revolutionary = template.GetComponent<Revolutionary>();
            factory.area = factory.gameObject.AddComponent<BoxCollider>();
            factory.spawnMinTime = factory.spawnMaxTime = 0.1f;
            factory.maxSpawns = 3;
            factory.slowerWorkerProb = 0f;
            Host.Step(150);

            Revolutionary[] workers = crowd.GetComponentsInChildren<Revolutionary>();
            Assert.Equal(3, workers.Length);
            Assert.All(workers, w => Assert.Equal(Revolutionary.STATE.AT_THE_WALL, w.state));

            crowd.Stage = RevolutionCrowd.REVOLUTION_STAGE.DESTROYING_WALL;
            Host.Step(180);
            foreach (Revolutionary w in workers)
            {
                Assert.Equal(Revolutionary.STATE.CHEER, w.state);
                Assert.Same(w.meshAnimator.animations[Revolutionary.cheerAnimIdx], w.meshAnimator.currentAnimation);
                Vector3 toSentinel = crowd.sentinel.position - w.transform.position;
                toSentinel.y = 0f;
                Assert.True(Vector3.Angle(w.transform.forward, toSentinel) < 5f);
            }
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void WorkersBackOutOfTheSentinelsWay()
        {
            RevolutionCrowd crowd = Revolution();
            MeshAnimator body = Body("Worker", new Vector3(1f, 0f, 0f), crowd.transform, 11);
            Revolutionary worker = body.gameObject.AddComponent<Revolutionary>();
            worker.meshAnimator = body;
            crowd.gameObject.SetActive(true);
            crowd.Stage = RevolutionCrowd.REVOLUTION_STAGE.APROACHING_WALL;
            Host.Step(150);
            Assert.Equal(Revolutionary.STATE.AT_THE_WALL, worker.state);

            Collider sentinel = Trigger("Sentinel", "SentinelTrigger", new Vector3(0f, 0f, -2f));
            Host.Send(worker.gameObject, "OnTriggerEnter", sentinel);
            Host.Step(120); // turns toward the sentinel, then backs away
            Assert.Equal(Revolutionary.STATE.OUT_OF_SENTINEL_WAY, worker.state);
            Assert.True(worker.transform.position.x > 1.5f); // away from the sentinel's path, on its own side

            Host.Send(worker.gameObject, "OnTriggerExit", sentinel);
            Host.Step(30);
            Assert.Equal(Revolutionary.STATE.LOOKING_AT_SENTINEL, worker.state);
            Assert.Empty(Host.Exceptions);
        }

        static CapitalistCrowd Crowd(out Collider player)
        {
            TestWorld.Reset();
            CapitalistCrowd crowd = new GameObject("Capitalists").AddComponent<CapitalistCrowd>();
            crowd.crowd = crowd.transform;
            player = Trigger("Player", "PlayerTrigger", Vector3.zero);
            crowd.followPlayerTriggerNear = Trigger("Near", "Untagged", Vector3.zero, player.transform);
            crowd.followPlayerTriggerFar = Trigger("Far", "Untagged", Vector3.zero, player.transform);
            crowd.followPlayerDelay = new Vector2(0.5f, 1f);
            return crowd;
        }

        static Capitalist Capitalist(string name, Vector3 pos, Transform parent)
        {
            MeshAnimator body = Body(name, pos, parent, 12);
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
            Assert.Equal(BlackTheFall.Capitalist.STATE.WAIT_FOR_BLACK_WAKEUP, cap.state);

            Host.Send(cap.gameObject, "OnTriggerEnter", player);
            Host.Step(30);
            Assert.Equal(BlackTheFall.Capitalist.STATE.OUT_OF_BLACK_WAY, cap.state);
            Assert.True(cap.transform.position.x > 1.5f);

            // both of its capsules leave the player: the push ends and it follows
            Host.Send(cap.gameObject, "OnTriggerExit", player);
            Host.Send(cap.gameObject, "OnTriggerExit", player);
            Host.Step(20);
            Assert.Equal(BlackTheFall.Capitalist.STATE.FOLLOW_BLACK, cap.state);
            Host.Step(60);
            float before = Flat(cap.transform.position, Vector3.zero);
            Host.Step(30);
            Assert.True(Flat(cap.transform.position, Vector3.zero) < before - 0.5f);

            Host.Send(cap.gameObject, "OnTriggerEnter", crowd.followPlayerTriggerFar);
            Host.Send(cap.gameObject, "OnTriggerEnter", crowd.followPlayerTriggerNear);
            Vector3 stop = cap.transform.position;
            Host.Step(30);
            Assert.Equal(BlackTheFall.Capitalist.STATE.WAIT_FOR_BLACK, cap.state);
            Assert.Equal(stop, cap.transform.position);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void FactoryFiguresGoToTheFoodUntilItIsFull()
        {
            CapitalistCrowd crowd = Crowd(out Collider player);
            Capitalist template = Capitalist("Cap", new Vector3(50f, 0f, 0f), null);
            CapitalistFactory factory = new GameObject("Factory").AddComponent<CapitalistFactory>();
            factory.transform.SetParent(crowd.transform);
            factory.transform.position = new Vector3(0f, 0f, 10f);
            factory.capitalist = template;
            factory.area = factory.gameObject.AddComponent<BoxCollider>();
            factory.spawnMinTime = factory.spawnMaxTime = 1f;
            factory.prewarm = 3f;
            factory.maxSpawns = 3;
            Collider food = Trigger("Food", "CapitalistFood", new Vector3(4f, 1f, 10f));
            CapitalistFood bait = food.gameObject.AddComponent<CapitalistFood>();
            bait.maxCapitalists = 2;
            Host.Step(2);

            Capitalist[] figures = crowd.GetComponentsInChildren<Capitalist>();
            Assert.Equal(3, figures.Length);
            foreach (Capitalist c in figures)
            {
                Assert.Equal(BlackTheFall.Capitalist.STATE.FOLLOW_BLACK, c.state);
                Host.Send(c.gameObject, "OnTriggerEnter", food);
            }
            Assert.Equal(2u, bait.currCapitalists);
            Capitalist eater = figures.First(c => c.state == BlackTheFall.Capitalist.STATE.GO_TO_FOOD);
            float before = Flat(eater.transform.position, food.transform.position);
            Host.Step(90);
            Assert.True(Flat(eater.transform.position, food.transform.position) < before - 0.5f);
            Assert.NotEqual(1f, food.transform.position.y); // the food bobs
            Assert.Equal(1, figures.Count(c => c.state == BlackTheFall.Capitalist.STATE.FOLLOW_BLACK));

            Host.Send(eater.gameObject, "OnTriggerEnter", food);
            Assert.Equal(BlackTheFall.Capitalist.STATE.AT_FOOD, eater.state);
            Host.Step(200); // past moveAroundFoodDelay, a push moves it to another spot by the food
            Host.Send(eater.gameObject, "OnTriggerEnter", player);
            Assert.Equal(BlackTheFall.Capitalist.STATE.MOVE_AROUND_FOOD, eater.state);
            Host.Step(240);
            Assert.Equal(BlackTheFall.Capitalist.STATE.AT_FOOD, eater.state);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void AtTheWallTheCrowdRushesNearestFirstAndOneFallsPerRoll()
        {
            CapitalistCrowd crowd = Crowd(out Collider player);
            crowd.probToFallDuringRun = 0f;
            Capitalist first = Capitalist("First", new Vector3(0f, 0f, 0f), crowd.transform);
            Capitalist near = Capitalist("Near", new Vector3(2f, 0f, 0f), crowd.transform);
            Capitalist far = Capitalist("Far", new Vector3(8f, 0f, 0f), crowd.transform);
            Collider wall = Trigger("Wall", "Wall", Vector3.zero);
            wall.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            Host.Step(2);

            Host.Send(first.gameObject, "OnTriggerEnter", wall);
            Assert.Equal(CapitalistCrowd.CAPITALISM_STAGE.RUSH, crowd.Stage);
            Host.Step(70); // 2 units away: runs after a second
            Assert.Equal(BlackTheFall.Capitalist.STATE.RUSH_TO_FAST_FOOD, near.state);
            Assert.NotEqual(BlackTheFall.Capitalist.STATE.RUSH_TO_FAST_FOOD, far.state);
            Assert.True(first.transform.position.z > 4.5f); // runSpeed 4.5 along the wall

            Host.Step(200);
            crowd.probToFallDuringRun = 1f;
            Host.Step(31); // one roll
            Assert.Equal(1, new[] { first, near, far }.Count(c => c.meshAnimator.currentAnimation == c.meshAnimator.animations[BlackTheFall.Capitalist.fallDuringRunAnimIdx]));
            Assert.Empty(Host.Exceptions);
        }
    }
}
