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
    // The developer tools of the start's development build (level select, free camera, loading profiler,
    // feature toggles), the session log, and the particle toggle and render count.
    public class DebugToolsTests
    {
        /// <summary>
        /// Presses the key once per Play.Do call; zero times presses nothing.
        /// </summary>
        static void Press(string key, int times)
        {
            for (int i = 0; i < times; i++)
                Play.Do("key " + key);
        }

        [Fact]
        public void LevelSelectStartsTheChosenRoom()
        {
            TestWorld.Reset();
            Play.ToMenu(development: true);
            Play.Do("key LeftAlt+LeftControl+F10");
            // Four downs and Return open the room list, and three more downs move the "> " marker
            // onto the wanted room.
            Press("DownArrow", 4);
            Play.Do("key Return");
            Press("DownArrow", 3);
            Assert.Contains("> Revolution Room 3", Host.GUIText);
            Play.Do("key Return");

            Play.Until(() => Play.Running);
            // The started room must be zone 5, scene 4 of the current checkpoint's scene manager.
            Assert.Equal((5, 4), (GameManager.Instance.CurrentCheckpoint.sceneManager.zoneID, GameManager.Instance.CurrentCheckpoint.sceneManager.sceneID));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void FreeCameraFliesWhileThePlayerIsParked()
        {
            TestWorld.Reset();
            Play.ToGame(development: true);
            PlayerCameraController follow = GameManager.Instance.PlayerCamera;

            // F7 also opens the bug reporter, which Escape closes
            Play.Do("key F7", "key Escape");
            // While the camera flies, the follow camera is disabled and the player's input flags
            // are cleared to 0, so the player cannot move.
            Assert.False(follow.enabled);
            Assert.Equal(0, GameManager.Instance.PlayerController.InputFlags);
            Vector3 start = follow.transform.position;
            // W held for 60 frames at 5 a second must cover 4.5 to 5.5, so the test treats 60
            // frames as about one second.
            Play.Do("key W 60");
            Assert.InRange(Vector3.Distance(start, follow.transform.position), 4.5f, 5.5f); // velocity 5 a second

            // The same keys switch back, turning the follow camera on and restoring non-zero input
            // flags.
            Play.Do("key F7", "key Escape");
            Assert.True(follow.enabled);
            Assert.NotEqual(0, GameManager.Instance.PlayerController.InputFlags);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void SessionLogIsWrittenWhenThePlayerQuits()
        {
            TestWorld.Reset();
            Play.ToGame();
            Play.Do("axis Horizontal 1");
            // Walks right until the second checkpoint has been reached.
            Play.Until(() => GameManager.Instance.CurrentCheckpoint.checkpointName == "Checkpoint2");
            // Cancel opens the pause menu and Quit ends the session; the five frames give the log
            // time to be written.
            Play.Do("axis Horizontal 0", "button Cancel", "click SceneMenu/Pause/Quit", "frames 5");

            // Exactly one file matching the session pattern must be in the data path.
            string log = Assert.Single(Directory.GetFiles(Application.dataPath, "GameSession-*.xml"));
            XElement session = XElement.Load(log);
            // At session level, the events are exactly Start then End, in that order.
            Assert.Equal(new[] { "Start", "End" }, session.Element("Events").Elements("Event").Select(e => (string)e.Attribute("name")));
            // the room is the section's main checkpoint; the second checkpoint is an event in it
            XElement room = session.Element("Rooms").Elements("Room").Last();
            Assert.Equal("Checkpoint", (string)room.Attribute("name"));
            Assert.Equal(new[] { "Start", "Checkpoint" }, room.Element("Events").Elements("Event").Select(e => (string)e.Attribute("name")));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void LoadingProfilerShowsTheLoadEvents()
        {
            TestWorld.Reset();
            Play.ToMenu();
            Play.Do("click MainMenu/Menu/NewGame", "frames 20");
            // The profiler text is absent until its chord is pressed, so the load events are only
            // shown on demand.
            Assert.DoesNotContain("Load loader", Host.GUIText);
            Play.Do("key LeftControl+LeftAlt+F6");
            Assert.Contains("Load loader", Host.GUIText);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void FeatureToggleMenuSwitchesAnEffect()
        {
            TestWorld.Reset();
            Play.ToGame();
            Assert.Contains("F4 for Feature Toggle", Host.GUIText);

            Play.Do("key F4");
            // Two downs land on SSAO, and Return switches the SSAOPro component on the game camera
            // off.
            Press("DownArrow", 2);
            Assert.Contains("> SSAO", Host.GUIText);
            Play.Do("key Return");
            Assert.False(GameManager.Instance.PlayerCamera.GetComponent<SSAOPro>().enabled);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void ComponentToggleHidesThenShowsTheParticles()
        {
            TestWorld.Reset();
            ParticleSystem shown = new GameObject("Shown").AddComponent<ParticleSystem>();
            ParticleSystem hidden = new GameObject("Hidden").AddComponent<ParticleSystem>();
            hidden.gameObject.SetActive(false);
            // The toggle is added after both particle objects exist, one of them already inactive.
            new GameObject("Toggle").AddComponent<ComponentToggle>();
            shown.Play();

            Play.Do("key F7");
            // The first F7 deactivates both objects and stops the playing system.
            Assert.False(shown.gameObject.activeSelf || hidden.gameObject.activeSelf);
            Assert.False(shown.isPlaying);
            Play.Do("key F7");
            // The second F7 reactivates only the object that was active before, leaving the other
            // hidden.
            Assert.True(shown.gameObject.activeSelf);
            Assert.False(hidden.gameObject.activeSelf);
        }

        [Fact]
        public void ScreenLogShowsTheRenderedCount()
        {
            TestWorld.Reset();
            new GameObject("Log").AddComponent<TestScreenLog>();
            // The static counter is set directly, and a single frame must show it in the GUI text.
            TestRenderObject.renderedObjects = 3;
            Host.Step();
            Assert.Contains("Renderd Objects: 3", Host.GUIText);
        }
    }
}
