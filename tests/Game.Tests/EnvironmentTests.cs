/*
 * Runs the environment code in a level built by hand. World builds the managers, an inactive
 * player on a spline, a registered scene, a player camera with fog, light and controller, and a
 * sun, then adds EnvManager and returns it. Zone makes trigger volumes that a test pushes by
 * sending OnTriggerEnter and OnTriggerExit with the player's trigger collider. Host.Step then
 * advances frames, and the asserts read RenderSettings, the camera and the sun. The static fields
 * are rewritten on each World call, so a test calls World before it reads them.
 */
using System.Collections.Generic;
using BlackTheFall;
using StandIn;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class EnvironmentTests
    {
        /// <summary>
        /// Set by World so the tests can reach the pieces it built. They are static and overwritten
        /// by the next World call.
        /// </summary>
        static BlackController _player;
        static Camera _camera;
        static Light _sun;
        static BlackTheFall.SceneManager _scene;
        static Spline _spline;

        // The game object's managers, the player (not woken: only its place and spline are read), its
        // scene, the player camera with its light and fog, and a sun; EnvManager wakes last, as in a level.
        static EnvManager World()
        {
            TestWorld.Reset();
            // The scene's default fog density. The death test expects 0.1 back after a respawn,
            // not the zone's value.
            RenderSettings.fogDensity = 0.1f;
            var game = new GameObject("GameManager");
            // Disabled, so its own updates do not run. The registrations below go through
            // GameManager.Instance.
            game.AddComponent<GameManager>().enabled = false;
            _spline = new GameObject("Spline").AddComponent<Spline>();
            var scene = new GameObject("Scene");
            // Inactive while its component is added and registered, so it does not wake before it
            // is wired.
            scene.SetActive(false);
            _scene = scene.AddComponent<BlackTheFall.SceneManager>();
            GameManager.Instance.RegisterScene(_scene);
            var player = new GameObject("Player");
            player.SetActive(false);
            _player = player.AddComponent<BlackController>();
            // Puts the player at position 0 on the spline. The time-of-day test hands this same
            // spline to its checkpoint.
            _player.ChangeCurrentSpline(_spline, 0f);
            GameManager.Instance.PlayerController = _player;
            var cam = new GameObject("Camera");
            cam.SetActive(false);
            _camera = cam.AddComponent<Camera>();
            cam.AddComponent<UnityStandardAssets.ImageEffects.GlobalFog>();
            var camLight = new GameObject("CameraLight").AddComponent<Light>();
            camLight.intensity = 0f;
            camLight.enabled = false;
            cam.AddComponent<CameraLight>().light = camLight;
            var camController = cam.AddComponent<PlayerCameraController>();
            // One cull distance for each of Unity's 32 layers.
            camController.cullDistances = new float[32];
            camController.enabled = false;
            // Activated only after the fog, the light and the disabled controller are all
            // attached.
            cam.SetActive(true);
            _sun = new GameObject("Sun").AddComponent<Light>();
            _sun.type = LightType.Directional;
            return game.AddComponent<EnvManager>();
        }

        /// <summary>
        /// The sun's intensity is twice the fog density, so a sun reading checks the same blend as
        /// the fog: fog 0.2 gives a sun of 0.4, and fog 0.6 gives 1.2.
        /// </summary>
        static EnvZoneTrigger Zone(float fog, float fov, float transition)
        {
            var zone = new GameObject("Zone");
            // A trigger collider, so the zone is a volume the player enters and leaves.
            zone.AddComponent<BoxCollider>().isTrigger = true;
            var trigger = zone.AddComponent<EnvZoneTrigger>();
            trigger.settings = new EnvSettings();
            trigger.settings.fogSettings.fogDensity = fog;
            trigger.settings.cameraSettings.fov = fov;
            trigger.settings.skySettings.sunIntensity = 2f * fog;
            trigger.transitionDuration = transition;
            return trigger;
        }

        [Fact]
        public void ZonesBlendOnTheStackAsTheyAreEnteredAndLeft()
        {
            World();
            Collider agent = TestWorld.PlayerTrigger();
            EnvZoneTrigger room = Zone(0.2f, 40f, 1f), alcove = Zone(0.6f, 60f, 1f);

            // The test expects the first zone's values in full after two steps, although its
            // transition is 1.
            Host.Send(room.gameObject, "OnTriggerEnter", agent);
            Host.Step(2);
            Assert.Equal(0.2f, RenderSettings.fogDensity, 3);
            Assert.Equal(40f, _camera.fieldOfView, 3);

            Host.Send(alcove.gameObject, "OnTriggerEnter", agent);
            Host.Step(30);
            // The range brackets 0.4, midway between 0.2 and 0.6. So after 30 steps the 1-long
            // blend toward the alcove is expected to be about half done.
            Assert.InRange(RenderSettings.fogDensity, 0.35f, 0.45f);
            Host.Step(40);
            Assert.Equal(0.6f, RenderSettings.fogDensity, 3);
            Assert.Equal(60f, _camera.fieldOfView, 3);
            // The alcove's sun, 2 × 0.6 from Zone.
            Assert.Equal(1.2f, _sun.intensity, 3);

            // Leaving the top zone blends back to the zone under it on the stack, the room, and
            // not to the scene default.
            Host.Send(alcove.gameObject, "OnTriggerExit", agent);
            Host.Step(70);
            Assert.Equal(0.2f, RenderSettings.fogDensity, 3);
            Assert.Equal(40f, _camera.fieldOfView, 3);
            // The room's sun, 2 × 0.2.
            Assert.Equal(0.4f, _sun.intensity, 3);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void RespawnFinishesAZoneThatWasLeaving()
        {
            EnvManager env = World();
            Collider agent = TestWorld.PlayerTrigger();
            // The alcove's 0.05 transition settles within the six steps, so the exit below starts
            // from 0.6.
            EnvZoneTrigger room = Zone(0.2f, 40f, 1f), alcove = Zone(0.6f, 60f, 0.05f);
            Host.Send(room.gameObject, "OnTriggerEnter", agent);
            Host.Send(alcove.gameObject, "OnTriggerEnter", agent);
            Host.Step(6);
            Assert.Equal(0.6f, RenderSettings.fogDensity, 3);
            // A long fade-out, set just before leaving, so the exit is still under way when the
            // respawn comes.
            alcove.transitionOutDuration = 5f;
            Host.Send(alcove.gameObject, "OnTriggerExit", agent);

            // The respawn is expected to finish the leaving zone at once: three steps are far
            // short of the 5-long fade.
            env.OnAfterRespawnPlayer();
            Host.Step(3);
            Assert.Equal(0.2f, RenderSettings.fogDensity, 3);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void ADeathPutsBackTheSceneDefaultsAndNotTheMainZone()
        {
            EnvManager env = World();
            // Transition 0, so the zone applies within two steps.
            Host.Send(Zone(0.2f, 40f, 0f).gameObject, "OnTriggerEnter", TestWorld.PlayerTrigger());
            Host.Step(2);
            Assert.Equal(0.2f, RenderSettings.fogDensity, 3);

            // After the death and the respawn the expected value is World's RenderSettings default
            // of 0.1, although the room was never left.
            env.OnPlayerDied();
            env.OnAfterRespawnPlayer();
            Host.Step(3);
            Assert.Equal(0.1f, RenderSettings.fogDensity, 3);
        }

        [Fact]
        public void TimeOfDayRunsFromTheCheckpointToTheSceneEnd()
        {
            World();
            var sky = new GameObject("Sky").AddComponent<TimeOfDay>();
            sky.dayDuration = 24f;
            sky.sunStart = new GameObject("SunStart").transform;
            sky.sunEnd = new GameObject("SunEnd").transform;
            // SunStart keeps the identity rotation, so the sun turns from 0 to 96 degrees about z
            // across the day.
            sky.sunEnd.rotation = Quaternion.Euler(0f, 0f, 96f);
            sky.timeOfDaySettings = new List<TimeOfDayScatteringSettings>
            {
                new TimeOfDayScatteringSettings { timeOfDay = 6f, sunIntensity = 0.2f },
                new TimeOfDayScatteringSettings { timeOfDay = 18f, sunIntensity = 1f },
            };
            // The scene's time runs from 6 at the checkpoint to 18 at sceneEndPos, which lies 100
            // along x.
            _scene.startTimeOfDay = 6f;
            _scene.endTimeOfDay = 18f;
            _scene.sceneEndPos = new GameObject("SceneEnd").transform;
            _scene.sceneEndPos.position = new Vector3(100f, 0f, 0f);
            var cp = new GameObject("Checkpoint");
            cp.SetActive(false);
            var checkpoint = cp.AddComponent<PlayerCheckpoint>();
            checkpoint.sceneManager = _scene;
            checkpoint.spline = _spline;

            GameManager.Instance.CurrentCheckpoint = checkpoint;
            _player.transform.position = new Vector3(25f, 3f, 0f);
            Host.Step(2);

            // The player is at x 25 of 100, so 6 + (18 − 6) × 0.25 = 9. His y of 3 plays no part.
            Assert.Equal(9f, EnvManager.TimeOfDay, 3);
            // Between the scattering keys 6 → 0.2 and 18 → 1, time 9 gives 0.2 + 0.8 × 3/12 = 0.4.
            Assert.Equal(0.4f, _sun.intensity, 3);
            // Time 9 of a 24-long day is 0.375, and 0.375 × 96 = 36 degrees.
            Assert.Equal(36f, _sun.transform.rotation.eulerAngles.z, 1);
            // Fog is expected to be off while time of day runs.
            Assert.False(RenderSettings.fog);

            // Moving the player back to the checkpoint must not wind the clock back, so the time
            // stays 9.
            _player.transform.position = Vector3.zero;
            Host.Step(2);
            Assert.Equal(9f, EnvManager.TimeOfDay, 3);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void VegetationSwaysWithTheZoneWind()
        {
            EnvManager env = World();
            Collider agent = TestWorld.PlayerTrigger();
            EnvZoneTrigger room = Zone(0.2f, 40f, 1f);
            // Minimum and maximum are equal, so the only wind strength the zone can give is 0.5.
            room.settings.weatherSettings.windStrengthMin = room.settings.weatherSettings.windStrengthMax = 0.5f;
            // A static shared by every test, so it is reset before the zone raises it.
            WeatherSettings.windStrength = 0f;
            var grass = new GameObject("Grass");
            var blade = new GameObject("Blade").AddComponent<MeshRenderer>();
            blade.transform.SetParent(grass.transform);
            // Called once the blade renderer is parented under the grass.
            grass.AddComponent<WeatherAnim>().InitData();

            Host.Send(room.gameObject, "OnTriggerEnter", agent);
            env.OnAfterRespawnPlayer();
            Host.Step(30);

            var props = new MaterialPropertyBlock();
            blade.GetPropertyBlock(props);
            Assert.Equal(0.5f, WeatherSettings.windStrength, 3);
            // The shader values are read from the renderer's property block, not from its
            // material.
            Assert.Equal(0.5f, props.GetFloat("WindStrength"), 3);
            Assert.Equal((Vector4)WeatherSettings.windDir, props.GetVector("WindDir"));
            Assert.True(props.GetFloat("WindShakeTime") > 0f);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void TrackersFollowThePlayerAndTheirTarget()
        {
            World();
            var head = new GameObject("Head").transform;
            head.SetParent(_player.transform);
            // Head sits 2 above the player's origin.
            head.localPosition = new Vector3(0f, 2f, 0f);
            var follower = new GameObject("Follower").AddComponent<TrackPlayer>();
            follower.childName = "Head";
            var walker = new GameObject("Walker").AddComponent<TrackPlayer>();
            walker.childName = "";
            // An empty child name with vertical tracking off. The walker is expected to take the
            // player's x and keep its own height of 7.
            walker.vertically = false;
            walker.transform.position = new Vector3(0f, 7f, 0f);
            var target = new GameObject("Target").transform;
            // Turned 90 about y, so the target's forward is +x. Three along it from the origin is
            // (3, 0, 0), where the tracker should end up.
            target.rotation = Quaternion.Euler(0f, 90f, 0f);
            var tracker = new GameObject("Tracker").AddComponent<TrackTransform>();
            tracker.trackObject = target;
            tracker.trackDistance = 3f;

            // With the player at (5, 1, 0), Head is at (5, 3, 0), which the follower is expected
            // to copy.
            _player.transform.position = new Vector3(5f, 1f, 0f);
            Host.Step(2);

            Assert.Equal(new Vector3(5f, 3f, 0f), follower.transform.position);
            Assert.Equal(new Vector3(5f, 7f, 0f), walker.transform.position);
            Assert.True((tracker.transform.position - new Vector3(3f, 0f, 0f)).magnitude < 1e-4f);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void LightFlickersAndSwitchesOffWithItsShaft()
        {
            TestWorld.Reset();
            var lamp = new GameObject("Lamp");
            var light = lamp.AddComponent<Light>();
            // Base intensity 0.5. Over 120 steps the flicker is expected to peak between 1 and
            // 1.5.
            light.intensity = 0.5f;
            var shaft = new GameObject("Shaft").AddComponent<MeshRenderer>();
            // An additive particle material whose _TintColor the flicker drives.
            shaft.sharedMaterial = new Material(Shader.Find("Particles/Additive"));
            shaft.sharedMaterial.SetColor("_TintColor", Color.yellow);
            var flicker = lamp.AddComponent<LightFlicker>();
            flicker.light = light;
            flicker.lightShaft = shaft;

            float brightest = 0f;
            for (int i = 0; i < 120; i++)
            {
                Host.Step();
                brightest = Mathf.Max(brightest, light.intensity);
            }
            Assert.InRange(brightest, 1f, 1.5f);

            // Switching off should zero the light and turn the shaft tint black through its
            // property block within 30 steps.
            flicker.ToggleLight(false);
            Host.Step(30);
            var props = new MaterialPropertyBlock();
            shaft.GetPropertyBlock(props);
            Assert.Equal(0f, light.intensity);
            Assert.Equal((Vector4)Color.black, props.GetVector("_TintColor"));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void StarrySkyScattersStarsAroundTheCameraAndTwinkles()
        {
            World();
            // The sky is expected to move to this camera position.
            _camera.transform.position = new Vector3(1f, 2f, 3f);
            var star = new GameObject("Star");
            star.AddComponent<MeshRenderer>();
            var sky = new GameObject("Sky").AddComponent<StarrySky>();
            sky.starObject = star.transform;
            sky.starsNo = 10;
            // Ten stars, four of them twinkling. The first star's emission alpha is checked after
            // three steps.
            sky.twinkleStarsNo = 4;
            sky.starScale = new Vector2(1f, 2f);

            Host.Step(3);

            Assert.Equal(10, sky.transform.childCount);
            Assert.Equal(_camera.transform.position, sky.transform.position);
            foreach (Transform s in sky.transform)
                Assert.Equal(250f, s.localPosition.magnitude, 2);
            var props = new MaterialPropertyBlock();
            sky.transform.GetChild(0).GetComponent<Renderer>().GetPropertyBlock(props);
            Assert.True(props.GetVector("_EmissionColor").w == 1f);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void CameraLetterboxesTo16By9AndTakesTheSavedResolution()
        {
            TestWorld.Reset();
            // 1920×1200 is 16:10. A 16:9 picture at full width needs 1920 × 9/16 = 1080 rows,
            // which is 0.9 of 1200, leaving a 0.05 bar at the top and at the bottom.
            Screen.SetResolution(1920, 1200, true);
            PlayerPrefs.SetInt("ResolutionWidth", 1280);
            PlayerPrefs.SetInt("ResolutionHeight", 720);
            var go = new GameObject("MainCamera");
            var cam = go.AddComponent<Camera>();
            go.AddComponent<BTFCamera>();

            // The rects are compared as strings, which rounds the floats the way ToString does.
            Assert.Equal(new Rect(0f, 0.05f, 1f, 0.9f).ToString(), cam.rect.ToString());
            Assert.NotNull(GameObject.Find("BackgroundCam"));
            // BTFCamera is expected to apply the saved 1280×720 at once.
            Assert.Equal(1280, Screen.width);
            Assert.Equal(720, Screen.height);

            // 1280×720 is already 16:9, so after two steps the rect covers the screen and
            // BackgroundCam is gone.
            Host.Step(2);
            Assert.Equal(new Rect(0f, 0f, 1f, 1f), cam.rect);
            Assert.Null(GameObject.Find("BackgroundCam"));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void TheGammaSliderAppliesToTheMenuCameraAndTheSavedGammaToTheGameCamera()
        {
            TestWorld.Reset();
            Play.ToMenu();
            // The slider value must reach the menu camera's GammaCorrection.
            Play.Do("click MainMenu/Menu/Settings", "slider MainMenu/Settings/Gamma 0.4", "click MainMenu/Settings/Back");
            Assert.Equal(0.4f, Camera.main.GetComponent<GammaCorrection>().Gamma, 4);

            Play.Do("click MainMenu/Menu/NewGame");
            Play.Until(() => Play.Running);
            // The game camera is built after the menu is left, and it must carry the same 0.4,
            // enabled.
            GammaCorrection gamma = GameManager.Instance.PlayerCamera.GetComponent<GammaCorrection>();
            Assert.Equal(0.4f, gamma.Gamma, 4);
            Assert.True(gamma.enabled);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void BrightnessTakesTheSavedGamma()
        {
            TestWorld.Reset();
            // A saved gamma of 0.4 is expected to become a brightness of 1.1 after one step.
            PlayerPrefs.SetFloat("GammaValue", 0.4f);
            var brightness = new GameObject("Camera").AddComponent<BrightnessContrast>();
            Host.Step();
            Assert.Equal(1.1f, brightness.brightnessAmount, 4);
        }

        [Fact]
        public void ARayGrazingASphereHitsAtTheTangentPoint()
        {
            var ray = new Ray(Vector3.zero, Vector3.forward);
            // A unit sphere centred at (0, 1, 5) touches the z axis at (0, 0, 5), so the forward
            // ray hits at distance 5. Raised to y 2, the sphere is missed and the helper returns
            // −1.
            Assert.Equal(5f, global::Utils.Geometry.RaySphereIntersect(new Vector3(0f, 1f, 5f), 1f, ray));
            Assert.Equal(-1f, global::Utils.Geometry.RaySphereIntersect(new Vector3(0f, 2f, 5f), 1f, ray));
        }
    }
}
