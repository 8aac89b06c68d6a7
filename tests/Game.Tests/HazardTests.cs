/*
 * Tests hazards: the prefab pool with timed and reused instances, a turret graph in the AI room, a
 * gun leading a moving target, a scrolling laser beam, breakable objects with fragments and reset,
 * a detection field occluded by tagged boxes, and a scanner light. Most tests build their objects
 * in code, advance frames with Host.Step and end by asserting that Host.Exceptions is empty. The
 * turret test instead plays the room through Play. Durations fit a sixtieth of a second per step,
 * so 40 steps pass a 0.5 s lifetime.
 */
using BlackTheFall;
using Flux;
using StandIn;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Turrets, guns, lasers, breakables and detection fields, with the prefab pool under them.
    public class HazardTests
    {
        // a prefab: an object active in itself kept under an inactive holder, so only its copies run
        static GameObject Prefab(string name, params System.Type[] components)
        {
            // Each call makes its own inactive holder, so every prefab sits alone under a parent
            // that keeps it from running.
            GameObject holder = new GameObject("Prefabs");
            holder.SetActive(false);
            return Scenes.Prefab(holder.transform, name, components);
        }

        static GameObject Fx(string name)
        {
            return Prefab(name, typeof(ParticleSystem));
        }

        [Fact]
        public void PoolReusesReleasedAndExpiredInstances()
        {
            TestWorld.Reset();
            GameObject prefab = new GameObject("Spark");
            // With a lifetime of half a second, the instance is still active after 20 steps (a
            // third of a second) and released after 40.
            GameObject timed = PrefabPoolManager.InstantiateTimed(prefab, Vector3.one, Quaternion.identity, 0.5f);
            Assert.True(timed.activeSelf);
            Host.Step(20);
            Assert.True(timed.activeSelf);
            Host.Step(20);
            Assert.False(timed.activeSelf);
            // Release removes the timing component, so the reused object comes back as a plain
            // instance.
            Assert.Null(timed.GetComponent<TimedPrefabInstance>());
            // The pool hands back the released object, moved to the new position and active again.
            GameObject again = PrefabPoolManager.Instantiate(prefab, Vector3.up, Quaternion.identity);
            Assert.Same(timed, again);
            Assert.True(again.activeSelf);
            Assert.Equal(Vector3.up, again.transform.position);
            // The first instance is now in use, so a second request creates a new one.
            GameObject other = PrefabPoolManager.Instantiate(prefab, Vector3.zero, Quaternion.identity);
            Assert.NotSame(again, other);
            // Releasing the prefab itself instead of an instance returns false.
            Assert.False(PrefabPoolManager.Release(prefab));
            // Reset deactivates every instance. Clear destroys them, which shows after the next
            // frame, when both compare equal to null.
            PrefabPoolManager.Reset();
            Assert.False(again.activeSelf);
            Assert.False(other.activeSelf);
            PrefabPoolManager.Clear();
            Host.Step(1);
            Assert.True(again == null && other == null);
            Assert.Empty(Host.Exceptions);
        }

        // The start's room z1s2: the player walking into the turret graph's sight sets it shooting at him. Its bullets
        // and casings come from the pool and go back when their time is up, so a burst reuses a few instances; a bullet
        // flies into the player and the start's contact pass delivers the hit.
        [Fact]
        public void ATurretGraphShootsPooledBulletsThatKillThePlayerItSees()
        {
            TestWorld.Reset();
            Play.ToAIRoom();
            TurretNode turret = Object.FindObjectOfType<TurretNode>();
            // the test listens to the turret's Fire
            Probe fired = new GameObject("Probe").AddComponent<Probe>();
            // The probe's input is connected to the turret's fire port, so each shot counts a hit.
            turret.ports["fire"].Connect(fired.ports["input"]);
            Play.Do("axis Horizontal 1");
            // Walks right until the player is dead, for at most 600 frames.
            Play.Until(() => Play.Player.IsDead(), 600);
            Play.Do("axis Horizontal 0");

            Assert.Equal((int)CommonCharController.ANIM_DEATH.DEATH_SHOT, Play.Player.animator.GetInteger("Death"));
            Assert.InRange(Play.Player.transform.position.x, 9.9f, 11f);
            Assert.True(fired.hits >= 1);
            Play.Do("frames 60");
            // FindObjectsOfTypeAll also lists inactive objects, so released bullets and casings
            // still count. Keeping the count, less one, at no more than half the shots shows that
            // instances are reused.
            Assert.InRange(Resources.FindObjectsOfTypeAll<Projectile>().Length - 1, 1, fired.hits / 2);
            Assert.InRange(Resources.FindObjectsOfTypeAll<BulletCasing>().Length - 1, 1, fired.hits / 2);
            // The gun is still aimed within 10 degrees of the body.
            Assert.True(Vector3.Angle(turret.turretGun.transform.forward, Play.Player.transform.position - turret.turretGun.transform.position) < 10f);
            // Respawned at the checkpoint at x 8, out of its sight, the player is left alone.
            Play.Until(() => UIManager.Instance.currentPanel == SceneMenuController.Instance.respawnMenu);
            Play.Do("click SceneMenu/Respawn/Respawn", "frames 20");
            Assert.False(Play.Player.IsDead());
            // No shot comes in the 30 frames after the respawn.
            int hits = fired.hits;
            Play.Do("frames 30");
            Assert.Equal(hits, fired.hits);
            Assert.Empty(Host.Exceptions);
        }

        // A gun aims ahead of its moving target and fires at its rate; a reported hit plays its impact there.
        [Fact]
        public void GunFireLeadsItsTargetAndShowsHits()
        {
            TestWorld.Reset();
            GameObject target = new GameObject("Target");
            target.transform.position = new Vector3(0f, 0f, 20f);
            GunFire gun = new GameObject("Gun").AddComponent<GunFire>();
            gun.projectile = Prefab("Bullet", typeof(Rigidbody), typeof(Projectile));
            gun.impactFx = Fx("Impact");
            gun.target = target;
            gun.isFiring = true;
            // The target slides 0.1 per step for 60 steps, ending at x 6 at a depth of 20.
            for (int i = 0; i < 60; i++)
            {
                target.transform.position += Vector3.right * 0.1f;
                Host.Step(1);
            }
            // forward.x times 20 gives roughly where the aim crosses the target's depth. It must
            // be past x 5, so the gun is not trailing the target.
            Assert.True(gun.transform.forward.x * 20f > target.transform.position.x - 1f);
            // Over the 60 steps the gun has fired between 1 and 12 bullets that are still active.
            Assert.InRange(Object.FindObjectsOfType<Projectile>().Length, 1, 12);
            ParticleSystem impact = null;
            // The last particle system found is taken as the impact instance.
            foreach (ParticleSystem p in Object.FindObjectsOfType<ParticleSystem>())
                impact = p;
            // A hit reported at (1, 2, 3) moves the impact there and plays it, and 15 steps later
            // it has stopped.
            gun.OnBulletHit(null, new Vector3(1f, 2f, 3f));
            Host.Step(1);
            Assert.True(impact.isPlaying);
            Assert.Equal(new Vector3(1f, 2f, 3f), impact.transform.position);
            Host.Step(15);
            Assert.False(impact.isPlaying);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void LaserBeamScrollsItsTextures()
        {
            TestWorld.Reset();
            GameObject go = new GameObject("Laser");
            go.SetActive(false);
            go.AddComponent<LineRenderer>().material = new Material(Shader.Find("Standard"));
            LaserBeam beam = go.AddComponent<LaserBeam>();
            beam.size = 20f;
            beam.widthScale = 0.5f;
            go.SetActive(true);
            // After 30 steps the width is 0.25 for widthScale 0.5 and the main texture is scaled
            // to (2, 1) for size 20. The main offset has moved forward and the noise offset has
            // moved the other way.
            Host.Step(30);
            Material m = go.GetComponent<LineRenderer>().material;
            Assert.Equal(0.25f, go.GetComponent<LineRenderer>().startWidth);
            Assert.Equal(new Vector2(2f, 1f), m.mainTextureScale);
            Assert.InRange(m.mainTextureOffset.x, 0.1f, 0.4f);
            Assert.True(m.GetTextureOffset("_NoiseTex").x < 0f);
            Assert.Empty(Host.Exceptions);
        }

        // A breaker knocks fragments: each holds for toughness hits, then the solid gives way and the piece
        // flies off and dissolves; a checkpoint reset puts the object back together.
        [Fact]
        public void BreakableObjectBreaksAndResets()
        {
            TestWorld.Reset();
            GameObject crate = new GameObject("Crate");
            crate.SetActive(false);
            crate.AddComponent<ResetObject>();
            BreakableObject breakable = crate.AddComponent<BreakableObject>();
            breakable.solid = NpcRig.Child(crate, "Solid");
            breakable.solid.AddComponent<MeshRenderer>();
            breakable.debris = new System.Collections.Generic.List<GameObject>();
            ObjectFragment[] pieces = new ObjectFragment[2];
            for (int i = 0; i < 2; i++)
            {
                GameObject piece = NpcRig.Child(crate, "Piece" + i);
                piece.AddComponent<Rigidbody>().isKinematic = true;
                piece.AddComponent<MeshRenderer>();
                piece.AddComponent<BoxCollider>();
                pieces[i] = piece.AddComponent<ObjectFragment>();
                // Each fragment knows its breakable parent and lasts 0.5 s after it breaks.
                pieces[i].parentObject = breakable;
                pieces[i].lifeTime = 0.5f;
            }
            int destroyed = 0;
            // Counts the handler's calls, which should happen only once every fragment is broken.
            breakable.OnObjectDestroyedHandler += () => destroyed++;
            crate.SetActive(true);
            GameObject breaker = new GameObject("Breaker");
            breaker.AddComponent<ObjectBreaker>();
            Host.Step(1);
            // The first contact leaves the solid shown; the second contact on the same fragment
            // breaks it.
            Host.Send(breaker, "OnTriggerEnter", pieces[0].GetComponent<Collider>());
            Assert.True(breakable.solid.GetComponent<MeshRenderer>().enabled);
            Host.Send(breaker, "OnTriggerEnter", pieces[0].GetComponent<Collider>());
            Assert.False(breakable.solid.GetComponent<MeshRenderer>().enabled);
            // The broken fragment is unparented, made dynamic, thrown faster than 3 m/s and moved
            // to the Debris layer.
            Assert.Null(pieces[0].transform.parent);
            Assert.False(pieces[0].rigidbody.isKinematic);
            Assert.True(pieces[0].rigidbody.velocity.magnitude > 3f);
            Assert.Equal(LayerMask.NameToLayer("Debris"), pieces[0].gameObject.layer);
            // 40 steps pass its 0.5 s life, so it is switched off. With one fragment still whole,
            // no destroyed event has fired yet.
            Host.Step(40);
            Assert.False(pieces[0].gameObject.activeSelf);
            Assert.Equal(0, destroyed);
            // Two hits break the second fragment, which fires the destroyed event once.
            Host.Send(breaker, "OnTriggerEnter", pieces[1].GetComponent<Collider>());
            Host.Send(breaker, "OnTriggerEnter", pieces[1].GetComponent<Collider>());
            Assert.Equal(1, destroyed);
            // Running the ResetObject shows the solid again and puts the first fragment back under
            // the crate, active and kinematic.
            crate.GetComponent<ResetObject>().Run();
            Assert.True(breakable.solid.GetComponent<MeshRenderer>().enabled);
            Assert.True(pieces[0].gameObject.activeSelf);
            Assert.Same(crate.transform, pieces[0].transform.parent);
            Assert.True(pieces[0].rigidbody.isKinematic);
            Assert.Empty(Host.Exceptions);
        }

        // A detection cone looking down (forward = -y) over an occluder box: fully over the box it is blocked
        // out to the box top, near the box's edge the part beyond the edge is still seen, with no box all is.
        [Fact]
        public void DetectionFieldIsOccludedByBoxesUnderIt()
        {
            TestWorld.Reset();
            GameObject eye = new GameObject("Eye");
            eye.AddComponent<DetectionField>().detectionLight = eye.AddComponent<Light>();
            DetectionFieldOcclusion field = eye.AddComponent<DetectionFieldOcclusion>();
            // The eye sits 10 m up looking straight down.
            eye.transform.SetPositionAndRotation(new Vector3(0f, 10f, 0f), Quaternion.LookRotation(Vector3.down, Vector3.forward));
            GameObject box = new GameObject("Cover");
            box.tag = "EyeDetectionOccluder";
            // A 10 by 2 by 10 box centred on the origin, its top at y 1, tagged as an occluder.
            box.AddComponent<BoxCollider>().size = new Vector3(10f, 2f, 10f);
            Host.Step(1);
            // Before the box enters the trigger, nothing is occluded.
            Assert.True(field.IsSegmentDetected(Vector3.zero, Vector3.right));
            Host.Send(eye, "OnTriggerEnter", box.GetComponent<Collider>());
            Host.Step(1);
            // Over the box, the blocked length measured from the eye toward the box top is
            // asserted at 9.1, and the segment from x 1 to x 20 counts as unseen.
            Assert.Equal(9.1f, field.OcclusionLength, 3);
            Assert.False(field.IsSegmentDetected(new Vector3(1f, 0f, 0f), new Vector3(20f, 0f, 0f)));
            // Moved to x 5, the box spans x 0 to 10 with its edge under the eye. The blocked
            // length drops to 0, a segment beside the box is seen and one over it is not.
            box.transform.position = new Vector3(5f, 0f, 0f);
            Host.Step(1);
            Assert.Equal(0f, field.OcclusionLength);
            Assert.True(field.IsSegmentDetected(new Vector3(-1f, 0f, 0f), new Vector3(-2f, 0f, 0f)));
            Assert.False(field.IsSegmentDetected(new Vector3(4f, 0f, 0f), new Vector3(6f, 0f, 0f)));
            // Once the box leaves the trigger, the segment over it is seen again.
            Host.Send(eye, "OnTriggerExit", box.GetComponent<Collider>());
            Host.Step(1);
            Assert.True(field.IsSegmentDetected(new Vector3(4f, 0f, 0f), new Vector3(6f, 0f, 0f)));
            Assert.Empty(Host.Exceptions);
        }

        // The scanner's light shows the scan pattern drawn over its cookie, or the plain cookie when off.
        [Fact]
        public void EyeScannerLightsItsScan()
        {
            TestWorld.Reset();
            GameObject go = new GameObject("Scanner");
            go.SetActive(false);
            Light light = go.AddComponent<Light>();
            EyeScanner scanner = go.AddComponent<EyeScanner>();
            scanner.targetCookie = new Texture2D(64, 32);
            scanner.mask = new Texture2D(4, 4);
            scanner.scan = new Texture2D(4, 4);
            go.SetActive(true);
            Host.Step(1);
            // With scanning on, the cookie is a render texture sized like targetCookie, 64 by 32.
            RenderTexture scan = Assert.IsType<RenderTexture>(light.cookie);
            Assert.Equal(64, scan.width);
            Assert.Equal(32, scan.height);
            // With scanToggle off, targetCookie itself becomes the cookie again.
            scanner.scanToggle = false;
            Host.Step(1);
            Assert.Same(scanner.targetCookie, light.cookie);
            Assert.Empty(Host.Exceptions);
        }
    }
}
