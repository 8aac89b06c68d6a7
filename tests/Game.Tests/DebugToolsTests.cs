using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BlackTheFall;
using StandIn;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The developer tools: level select, free camera, session log, loading profiler, feature toggles,
    // particle toggle and render count.
    public class DebugToolsTests
    {
        // Holds the keys, then lets go of the last one first (modifiers stay held on its release).
        static void Press(params KeyCode[] keys)
        {
            foreach (KeyCode k in keys)
                Host.SetKey(k, true);
            Host.Step();
            Host.SetKey(keys[keys.Length - 1], false);
            Host.Step();
            foreach (KeyCode k in keys)
                Host.SetKey(k, false);
        }

        // The example's scenes: boot to the main menu.
        static void Boot()
        {
            TestWorld.Reset();
            Scenes.Start();
            Host.Step(10);
        }

        // Then the menu's New Game, until the player runs.
        static void NewGame()
        {
            Boot();
            MainMenuController.Instance.NewGame();
            Play.Until(() => Play.Running);
        }

        [Fact]
        public void LevelSelectStartsTheChosenRoom()
        {
            Boot();
            Host.RegisterScene("z5s4", () => Scenes.Loaded(() => Scenes.Zone(5, 4)));
            SceneLoadOverride select = new GameObject("SceneLoadOverride").AddComponent<SceneLoadOverride>();
            select.validMaps = SceneLoadOverride.mapIds.ToList();
            Host.Step();

            Press(KeyCode.LeftAlt, KeyCode.LeftControl, KeyCode.F10);
            for (int i = 0; i < 4; i++)
                Press(KeyCode.DownArrow);
            Press(KeyCode.Return);
            for (int i = 0; i < 3; i++)
                Press(KeyCode.DownArrow);
            Assert.Contains("> Revolution Room 3", Host.GUIText);
            Press(KeyCode.Return);

            Play.Until(() => Play.Running);
            Assert.Equal((5, 4), (GameManager.Instance.CurrentCheckpoint.sceneManager.zoneID, GameManager.Instance.CurrentCheckpoint.sceneManager.sceneID));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void FreeCameraFliesWhileThePlayerIsParked()
        {
            NewGame();
            PlayerCameraController follow = GameManager.Instance.PlayerCamera;
            FreeCameraController free = follow.gameObject.AddComponent<FreeCameraController>();
            Host.Step();

            Press(KeyCode.F7);
            Assert.False(follow.enabled);
            Assert.Equal(0, GameManager.Instance.PlayerController.InputFlags);
            Vector3 start = free.transform.position;
            Host.SetKey(KeyCode.W, true);
            Host.Step(60);
            Host.SetKey(KeyCode.W, false);
            Assert.InRange(Vector3.Distance(start, free.transform.position), 4.5f, 5.5f); // velocity 5 a second

            Press(KeyCode.F7);
            Assert.True(follow.enabled);
            Assert.NotEqual(0, GameManager.Instance.PlayerController.InputFlags);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void SessionLogIsWrittenWhenThePlayerQuits()
        {
            NewGame();
            GameObject trigger = GameManager.Instance.PlayerController.playerTrigger.gameObject;
            PlayerCheckpoint second = Scenes.Checkpoint(GameManager.Instance.CurrentCheckpoint.sceneManager, GameManager.Instance.CurrentCheckpoint.spline, "Second", 1, new Vector3(8f, 0f, 0f));
            Host.Step();
            Host.Send(second.gameObject, "OnTriggerEnter", trigger.GetComponent<Collider>());
            SceneMenuController.Instance.QuitMenu();
            Host.Step(5);

            string log = Assert.Single(Directory.GetFiles(Application.dataPath, "GameSession-*.xml"));
            XElement session = XElement.Load(log);
            Assert.Equal(new[] { "Start", "End" }, session.Element("Events").Elements("Event").Select(e => (string)e.Attribute("name")));
            XElement room = session.Element("Rooms").Elements("Room").Last();
            Assert.Equal("Second", (string)room.Attribute("name"));
            Assert.Equal("Start", (string)room.Element("Events").Element("Event").Attribute("name"));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void LoadingProfilerShowsTheLoadEvents()
        {
            Boot();
            MainMenuController.Instance.NewGame();
            Host.Step(20);
            Assert.DoesNotContain("Load loader", Host.GUIText);
            Press(KeyCode.LeftControl, KeyCode.LeftAlt, KeyCode.F6);
            Assert.Contains("Load loader", Host.GUIText);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void FeatureToggleMenuSwitchesAnEffect()
        {
            TestWorld.Reset();
            GameObject cam = new GameObject("Camera");
            SSAOPro ssao = cam.AddComponent<SSAOPro>();
            cam.AddComponent<PlayerCameraDebug>();
            Host.Step();
            Assert.Contains("F4 for Feature Toggle", Host.GUIText);

            Press(KeyCode.F4);
            Press(KeyCode.DownArrow);
            Press(KeyCode.DownArrow);
            Assert.Contains("> SSAO", Host.GUIText);
            Press(KeyCode.Return);
            Assert.False(ssao.enabled);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void ComponentToggleShowsThenHidesTheParticles()
        {
            TestWorld.Reset();
            ParticleSystem shown = new GameObject("Shown").AddComponent<ParticleSystem>();
            ParticleSystem hidden = new GameObject("Hidden").AddComponent<ParticleSystem>();
            hidden.gameObject.SetActive(false);
            new GameObject("Toggle").AddComponent<ComponentToggle>();
            shown.Play();

            Press(KeyCode.F7);
            Assert.True(hidden.gameObject.activeSelf);
            Press(KeyCode.F7);
            Assert.False(shown.gameObject.activeSelf || hidden.gameObject.activeSelf);
            Assert.False(shown.isPlaying);
        }

        [Fact]
        public void ScreenLogShowsTheRenderedCount()
        {
            TestWorld.Reset();
            new GameObject("Log").AddComponent<TestScreenLog>();
            TestRenderObject.renderedObjects = 3;
            Host.Step();
            Assert.Contains("Renderd Objects: 3", Host.GUIText);
        }
    }
}
