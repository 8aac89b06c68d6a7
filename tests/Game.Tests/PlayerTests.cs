using System.Reflection;
using System.Threading.Tasks;
using BlackTheFall;
using StandIn;
using UnityEngine;
using Xunit;
using ANIM_DEATH = BlackTheFall.CommonCharController.ANIM_DEATH;

namespace Game.Tests
{
    // The player through InputController, BlackController and its animator controller (example/PlayerRig.cs):
    // the host's buttons and axes move it, and hazards kill it.
    public class PlayerTests
    {
        // The player spawned on a spline along x over a floor (top at y 0, x -10..30), with the scene's input
        // controller, main camera and joystick rumble.
        public static BlackController Stage(float distance = 2f)
        {
            TestWorld.Reset();
            TestRig.Manager();
            new GameObject("InputController").AddComponent<InputController>();
            new GameObject("Joystick").AddComponent<JoystickUtility>();
            GameObject cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            Spline spline = new GameObject("PlayerSpline").AddComponent<Spline>();
            for (int i = 0; i < 2; i++)
                NpcRig.Child(spline.gameObject, "Node" + i).AddComponent<SplineNode>().transform.position = new Vector3(i * 20f, 0f, 0f);
            TestRig.Box("Floor", new Vector3(10f, -0.5f, 0f), new Vector3(40f, 1f, 4f));
            GameDataManager.Instance.SpawnData.Spline = spline;
            GameDataManager.Instance.SpawnData.Distance = distance;
            GameDataManager.Instance.PlayerSettings.VibrationValue = 1f;
            BlackController black = PlayerRig.Build(Vector3.zero).GetComponentInChildren<BlackController>();
            black.Spawn();
            Host.Step(2);
            return black;
        }

        static bool In(BlackController b, string state)
        {
            return b.animator.GetCurrentAnimatorStateInfo(0).IsName(state);
        }

        // the voice the character's sounds play for one kind of event (all four picks the same clip)
        static AudioSource Voice(BlackController b, string clips)
        {
            AudioClip clip = AudioClip.Create(clips, 44100, 1, 44100, false);
            typeof(CharacterSounds).GetField(clips).SetValue(b.CharSounds, new[] { clip, clip, clip, clip });
            return b.CharSounds.charAudioSource;
        }

        // the level JoystickUtility keeps for the controller's motors
        internal static float Rumble()
        {
            return (float)typeof(JoystickUtility).GetField("_level", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(JoystickUtility.Instance);
        }

        [Fact]
        public void WalksAndRunsWithTheInput()
        {
            BlackController b = Stage();
            Host.SetAxis("Horizontal", 1f);
            Host.Step(60);
            Assert.True(In(b, "Walk"));
            Assert.Equal((int)CommonCharController.ANIM_MOVEMENT.WALK, b.animator.GetInteger("Movement"));
            float walked = b.transform.position.x - 2f;
            Assert.InRange(walked, 1f, 1.6f);
            Host.SetButton("Run", true);
            Host.Step(60);
            Assert.Equal((int)CommonCharController.ANIM_MOVEMENT.RUN, b.animator.GetInteger("Movement"));
            Assert.Equal(2f, b.animator.GetFloat("MovementSpeed"));
            Assert.True(b.transform.position.x - 2f - walked > 2f * walked);
            Host.SetAxis("Horizontal", 0f);
            float x = b.transform.position.x;
            Host.Step(60);
            Assert.InRange(b.transform.position.x - x, 0f, 0.8f);
            Assert.True(b.animator.GetInteger("Movement") <= 0);

            // Running on tires him, and his breathing follows its curve, with no source for the change sound.
            b.CharSounds.slowNormalCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
            b.CharSounds.breathingChangeSource = null;
            Host.SetAxis("Horizontal", 1f);
            Host.Step(150);
            Assert.Equal(CommonCharController.TIRED_STATE.TIRED_VERY_TIRED, b.TiredState);
            Assert.Empty(Host.Exceptions);
        }

        // From the start: he walks right, turns and walks left past where he started, turns back and walks
        // right again, his body facing the way he goes (the turn states and their root turn).
        [Fact]
        public void TurnsAndWalksBothWays()
        {
            TestWorld.Reset();
            Play.ToGame();
            Transform t = Play.Player.transform;
            Play.Do("axis Horizontal 1", "frames 60");
            Assert.True(t.position.x > 3f);
            Play.Do("axis Horizontal -1", "frames 120");
            Assert.True(t.position.x < 1.5f);
            Assert.Equal(-1f, t.forward.x, 2);
            Play.Do("axis Horizontal 1", "frames 120");
            Assert.True(t.position.x > 2.5f);
            Assert.Equal(1f, t.forward.x, 2);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void CrouchStaysUnderALowCeilingAndStandsUpWithout()
        {
            BlackController b = Stage();
            CapsuleCollider capsule = (CapsuleCollider)b.charCapsule;
            Host.SetButton("Crouch", true);
            Host.Step(30);
            Assert.True(In(b, "CrouchIdle"));
            Assert.Equal(b.crouchColliderHeight, capsule.height);
            GameObject ceiling = TestRig.Box("Ceiling", new Vector3(2f, 1.6f, 0f), new Vector3(2f, 0.2f, 4f));
            Host.SetButton("Crouch", false);
            Host.Step(30);
            Assert.True(b.animator.GetBool("Crouch"));
            Assert.True(In(b, "CrouchIdle"));
            Object.Destroy(ceiling);
            Host.Step(30);
            Assert.False(b.animator.GetBool("Crouch"));
            Assert.True(In(b, "Idle"));
            Assert.Equal(1.8f, capsule.height);
            Assert.Empty(Host.Exceptions);
        }

        // A running jump: the jump clip's sound event reaches OnJumpSound, which plays the run jump voice on
        // the character's own source (it was silent: case values not those set, and a null source dropped).
        [Fact]
        public void RunningJumpPlaysItsVoiceAndLandsAhead()
        {
            BlackController b = Stage();
            AudioSource voice = Voice(b, "charRunJumpSounds");
            Host.SetAxis("Horizontal", 1f);
            Host.SetButton("Run", true);
            Host.Step(30);
            Host.SetButton("Jump", true);
            Host.Step(20);
            Assert.True(In(b, "JumpRun"));
            Assert.True(voice.isPlaying);
            float top = 0f, x = b.transform.position.x;
            for (int i = 0; i < 60; i++)
            {
                Host.Step(1);
                top = Mathf.Max(top, b.transform.position.y);
            }
            Host.SetButton("Jump", false);
            Host.Step(10);
            Assert.True(top > 1f);
            Assert.True(b.transform.position.x - x > 2f);
            Assert.Equal(0f, b.transform.position.y, 2);
            Assert.Equal(0, b.animator.GetInteger("JumpState"));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void GrabsALedgeAndClimbsOnIt()
        {
            BlackController b = Stage(4.3f);
            GameObject block = TestRig.Box("Block", new Vector3(7f, 1f, 0f), new Vector3(4f, 2f, 4f));
            GameObject ledge = NpcRig.Child(block, "Ledge");
            ledge.tag = "LedgeGrab";
            ledge.transform.position = new Vector3(5f, 2f, 0f);
            ledge.transform.rotation = Quaternion.LookRotation(Vector3.left);
            ledge.AddComponent<BoxCollider>().isTrigger = true;
            ledge.AddComponent<LedgeGrab>();
            Host.Send(b.proximityTrigger.gameObject, "OnTriggerEnter", ledge.GetComponent<Collider>());
            Host.SetButton("Jump", true);
            Host.Step(48);
            Host.SetButton("Jump", false);
            Assert.Equal((int)CommonCharController.ANIM_LEDGE.HANGING, b.animator.GetInteger("LedgeClimb"));
            Assert.Equal(new Vector3(5f, 2f, 0f), b.transform.position);
            Host.Step(10);
            Host.SetButton("Jump", true);
            Host.Step(20);
            Host.SetButton("Jump", false);
            Host.Step(100);
            Assert.Equal(0, b.animator.GetInteger("LedgeClimb"));
            Assert.True(In(b, "Idle"));
            Assert.Equal(2f, b.transform.position.y, 2);
            Assert.True(b.transform.position.x > 5.3f);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void InteractsWithASiteItStandsIn()
        {
            BlackController b = Stage();
            GameObject lever = new GameObject("Lever");
            GameObject site = NpcRig.Child(lever, "Site");
            site.AddComponent<BoxCollider>().isTrigger = true;
            InteractionTrigger trigger = site.AddComponent<InteractionTrigger>();
            trigger.target = NpcRig.Child(lever, "Target");
            trigger.target.transform.position = new Vector3(4f, 0f, 0f);
            int started = 0;
            // what the site's graph does when the character starts using it
            trigger.OnStartInteractEvent += c => { started++; c.Interact = true; };
            Host.Step(1);
            Host.Send(site, "OnTriggerEnter", b.playerTrigger.GetComponent<Collider>());
            Host.SetButton("Interact", true);
            Host.Step(90);
            Assert.Equal(1, started);
            Assert.True(In(b, "InteractLoop"));
            Assert.Equal(new Vector3(4f, 0f, 0f), b.transform.position);
            Assert.Empty(Host.Exceptions);
        }

        // From the start: holding Interact at the lever (a hold-key interaction node) takes him to it and keeps
        // him working it; on release he leaves the loop (GotoInteraction off), the site is free and he walks on.
        [Fact]
        public void AHeldInteractionEndsOnRelease()
        {
            TestWorld.Reset();
            Play.ToGame();
            BlackController b = Play.Player;
            InteractionTrigger lever = GameObject.Find("Lever/Site").GetComponent<InteractionTrigger>();
            Play.Do("axis Horizontal 1", "frames 100", "axis Horizontal 0", "button Interact 1", "frames 150");
            Assert.True(In(b, "InteractLoop"));
            Assert.Equal(5f, b.transform.position.x, 2);
            Play.Do("button Interact 0", "frames 120");
            Assert.True(In(b, "Idle"));
            Assert.False(b.IsInInteract());
            Assert.Null(lever.InteractingCharacter);
            Play.Do("axis Horizontal 1", "frames 60");
            Assert.True(b.transform.position.x > 5.5f);
            Assert.Empty(Host.Exceptions);
        }

        // Walking off a floor edge onto a floor `drop` metres lower: under deathFallDistance (5) the player
        // lands, from further it dies a fall death, which the death effect turns into a ragdoll, and the
        // controller's rumble stops.
        [Theory]
        [InlineData(3f, false)]
        [InlineData(8f, true)]
        public void FallsToDeathFromDeathFallDistance(float drop, bool dies)
        {
            BlackController b = Stage();
            GameObject.Find("Floor").transform.position = new Vector3(-15f, -0.5f, 0f);
            TestRig.Box("Low", new Vector3(20f, -drop - 0.5f, 0f), new Vector3(30f, 1f, 4f));
            JoystickUtility.Instance.TimedVibration(1f, 10f);
            Host.SetAxis("Horizontal", 1f);
            Host.SetButton("Run", true);
            Host.Step(200);
            Assert.Equal(-drop, b.transform.position.y, 2);
            Assert.Equal(dies, b.IsDead());
            Assert.Equal(dies ? (int)ANIM_DEATH.DEATH_FALL : 0, b.animator.GetInteger("Death"));
            Assert.Equal(dies, !b.animator.enabled);
            Assert.Equal(dies, !b.spine.GetComponent<Rigidbody>().isKinematic);
            Assert.Equal(dies ? 0f : 1f, Rumble());
            Assert.Empty(Host.Exceptions);
        }

        // A steam trigger kills with its own type: the death effect's steam entry hides the body instead
        // of the ragdoll, the steam death voice plays; a respawn brings the body back.
        [Fact]
        public void DeathTriggerKillsWithItsTypeAndRespawnRestores()
        {
            BlackController b = Stage();
            AudioSource voice = Voice(b, "charSteamDeathSounds");
            b.deathEffect.deaths = new[] { b.deathEffect.deaths[0], b.deathEffect.deaths[1], new DeathTypeEffect { type = ANIM_DEATH.DEATH_STEAM, hideCharDelay = 0f } };
            CommonCharController died = null;
            b.OnCharacterDeathHandler += c => died = c;
            JoystickUtility.Instance.TimedVibration(1f, 10f);
            GameObject steam = new GameObject("Steam");
            steam.AddComponent<BoxCollider>().isTrigger = true;
            steam.AddComponent<PlayerDeathTrigger>().deathType = PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Steam;
            Host.Step(10);
            Host.Send(steam, "OnTriggerEnter", b.playerTrigger.GetComponent<Collider>());
            Assert.Same(b, died);
            Assert.Equal((int)ANIM_DEATH.DEATH_STEAM, b.animator.GetInteger("Death"));
            Assert.True(voice.isPlaying);
            Assert.False(b.deathEffect.charMeshes[0].gameObject.activeSelf);
            Assert.True(b.spine.GetComponent<Rigidbody>().isKinematic);
            Assert.Equal(0f, Rumble());
            b.Spawn();
            Host.Step(5);
            Assert.False(b.IsDead());
            Assert.True(b.deathEffect.charMeshes[0].gameObject.activeSelf);
            Assert.True(b.animator.enabled);
            Assert.True(In(b, "Idle"));
            Assert.Empty(Host.Exceptions);
        }

        // Walking into a crusher that then moves on, pinning the player against a wall behind.
        [Fact]
        public void CrusherKillsAPinnedPlayer()
        {
            BlackController b = Stage(3.2f);
            GameObject crusher = TestRig.Box("Crusher", new Vector3(5f, 1.5f, 0f), new Vector3(1f, 3f, 4f));
            crusher.layer = 0;
            crusher.AddComponent<SurfaceProperties>().crusher = true;
            TestRig.Box("Back", new Vector3(2f, 1.5f, 0f), new Vector3(1f, 3f, 4f)).layer = 0;
            Host.SetAxis("Horizontal", 1f);
            Host.Step(60);
            Assert.Equal(1, b.animator.GetInteger("StopWall"));
            Assert.False(b.IsDead());
            for (int i = 0; i < 40 && !b.IsDead(); i++)
            {
                crusher.transform.position += Vector3.left * 0.05f;
                Host.Step(3);
            }
            Assert.Equal((int)ANIM_DEATH.DEATH_CRUSHED_RAGDOLL, b.animator.GetInteger("Death"));
            Assert.False(b.animator.enabled);
            Assert.Empty(Host.Exceptions);
        }

        // With one idle animation besides rest, the pick after it repeats it instead of looping forever.
        [Fact]
        public void IdleAnimationsWithOneChoiceKeepPlaying()
        {
            TestWorld.Reset();
            GameObject go = new GameObject("Idler");
            IdleAnimations idle = go.AddComponent<IdleAnimations>();
            idle.animator = go.AddComponent<Animator>();
            idle.maxAnimId = 2;
            idle.minTime = idle.maxTime = 0.1f;
            idle.animator.Play("Idle");
            Task run = Task.Run(() => Host.Step(60));
            Assert.True(run.Wait(10000));
            Assert.Equal(1, idle.animator.GetInteger("Anim"));
            Assert.Empty(Host.Exceptions);
        }
    }
}
