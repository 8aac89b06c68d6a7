using System;
using System.IO;
using BlackTheFall;
using StandIn;
using UnityEngine;
using Xunit;
using EngineScenes = UnityEngine.SceneManagement.SceneManager;
using ZoneManager = BlackTheFall.SceneManager;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    // The engine stand-in is one world per process: every test starts it afresh.
    public static class TestWorld
    {
        // A restart passes the folder of the run before, which keeps its saves and preferences.
        public static string Reset(string dir = null)
        {
            Host.Reset();
            // the game scans its node types once per process (GameDirector.Start)
            Flux.Node.portMap.Clear();
            bool fresh = dir == null;
            dir = dir ?? Path.Combine(Path.GetTempPath(), "game-tests", Path.GetRandomFileName());
            Host.PersistentDataPath = dir;
            Host.DataPath = Path.Combine(dir, "Data");
            // the save folder is fixed for the whole run (DataManager.path): a fresh start has no save
            if (fresh && Directory.Exists(DataManager.path))
                Directory.Delete(DataManager.path, true);
            return dir;
        }

        // The player's trigger as zone triggers know it.
        public static Collider PlayerTrigger()
        {
            GameObject go = new GameObject("PlayerTrigger");
            go.tag = "PlayerTrigger";
            return go.AddComponent<SphereCollider>();
        }
    }

    // Drives the game as the start (example/) does: its scenes, its typed commands, its trigger messages.
    public static class Play
    {
        public static void Until(Func<bool> done, int frames = 900)
        {
            for (int i = 0; i < frames && !done(); i++)
                Contacts.Step();
            Assert.True(done());
        }

        public static void Do(params string[] commands)
        {
            foreach (string c in commands)
                Program.Run(c);
        }

        public static string SaveFile { get { return Path.Combine(DataManager.path, "SpawnData.bson"); } }

        public static bool Running { get { return GameManager.Instance && GameManager.Instance.GameStage == GameManager.GAME_STAGE.RUNNING; } }
        public static string Active { get { return EngineScenes.GetActiveScene().name; } }
        public static BlackController Player { get { return GameManager.Instance.PlayerController; } }

        // Boots (a release build, or a development build) until the main menu shows.
        public static void ToMenu(bool development = false)
        {
            Program.Boot(development);
            Until(() => MainMenuController.Instance && MainMenuController.Instance.menuPanel.IsOpen);
        }

        // From the menu's New Game until the player is spawned, then past the start panel; scenes (re)registered
        // by the setup replace the start's.
        public static void ToGame(Action setup = null, bool development = false)
        {
            ToMenu(development);
            setup?.Invoke();
            Do("click MainMenu/Menu/NewGame");
            Until(() => Running);
            Do("click SceneMenu/Start/Play");
        }

        // Through the development build's level select into the start's room "z1s2" (its pet, guard and turret), past
        // the start panel.
        public static void ToAIRoom()
        {
            ToMenu(development: true);
            Do("key LeftAlt+LeftControl+F10", "key Return", "key DownArrow", "key Return");
            Until(() => Running);
            Do("click SceneMenu/Start/Play");
        }

        // A zone section as the start's "z1s1" is, with more the test adds.
        public static void Zone(int zone, int scene, Action<ZoneManager> more)
        {
            Host.RegisterScene("z" + zone + "s" + scene, () => Scenes.Loaded(() => more(Scenes.Zone(zone, scene))));
        }

        // A section's checkpoint as a loaded section holds it (not woken: only its place in the game is read).
        public static PlayerCheckpoint Checkpoint(int zone, int scene, int sequence = 0)
        {
            var go = new GameObject("z" + zone + "s" + scene + "c" + sequence);
            go.SetActive(false);
            var manager = go.AddComponent<ZoneManager>();
            manager.zoneID = zone;
            manager.sceneID = scene;
            var checkpoint = go.AddComponent<PlayerCheckpoint>();
            checkpoint.sceneManager = manager;
            checkpoint.checkpointSequence = sequence;
            return checkpoint;
        }

        public static void Enter(Component trigger, Collider other)
        {
            Host.Send(trigger.gameObject, "OnTriggerEnter", other);
        }

        public static Collider PlayerTrigger { get { return Player.playerTrigger.GetComponent<Collider>(); } }
    }
}
