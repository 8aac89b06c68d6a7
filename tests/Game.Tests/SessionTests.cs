using System.Collections.Generic;
using System.IO;
using BlackTheFall;
using Flux;
using StandIn;
using UnityEngine;
using Xunit;
using EngineScenes = UnityEngine.SceneManagement.SceneManager;
using ZoneManager = BlackTheFall.SceneManager;

namespace Game.Tests
{
    // Game session: zone sections loaded and streamed, checkpoints, death and respawn.
    public class SessionTests
    {
        [Fact]
        public void NewGameRunsTheStagesThroughTheStaticAndZoneScenes()
        {
            TestWorld.Reset();
            Play.ToMenu();
            // A stage is added only when it differs from the last one recorded, so the list holds
            // the sequence of stage changes rather than one entry per frame.
            var stages = new List<GameManager.GAME_STAGE>();
            var scenes = new List<string>();
            Play.Do("click MainMenu/Menu/NewGame");
            // The loop runs at most 300 frames and stops as soon as the game is running; if it
            // never gets there, the stage assertion below fails.
            for (int i = 0; i < 300 && !Play.Running; i++)
            {
                Contacts.Step();
                // GameManager.Instance is checked first because it can be missing in the frames
                // just after the click.
                if (GameManager.Instance && (stages.Count == 0 || stages[stages.Count - 1] != GameManager.Instance.GameStage))
                    stages.Add(GameManager.Instance.GameStage);
                // Scene names are collected in the order they first appear, with no duplicates,
                // across every scene loaded in each frame.
                for (int s = 0; s < EngineScenes.sceneCount; s++)
                    if (!scenes.Contains(EngineScenes.GetSceneAt(s).name))
                        scenes.Add(EngineScenes.GetSceneAt(s).name);
            }

            Assert.Equal(new[] { GameManager.GAME_STAGE.INIT, GameManager.GAME_STAGE.WAIT_FOR_CHECKPOINT, GameManager.GAME_STAGE.SPAWN_PLAYER, GameManager.GAME_STAGE.RUNNING }, stages);
            // The slice starts at "loader", so scenes loaded earlier, such as the menu, are
            // ignored. The static scene "z1s1_st" must appear before the zone scene "z1s1".
            Assert.Equal(new[] { "loader", "z1s1_st", "z1s1" }, scenes.GetRange(scenes.IndexOf("loader"), 3));
            ZoneManager zone = GameManager.Instance.GetScene(1, 1);
            Assert.Equal("z1s1", zone.gameObject.scene.name);
            Assert.True(GameManager.Instance.GetSceneLoader(1, 1).sceneHasStarted);
            Assert.Same(zone.Checkpoints[0], GameManager.Instance.CurrentCheckpoint);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void WithoutStaticScenesOnlyTheZoneSceneLoads()
        {
            TestWorld.Reset();
            Play.ToMenu();
            // The flag is changed after the menu is up and before New Game, so it only affects the
            // zone load.
            AssetManager.Instance.useStaticScenes = false;
            Play.Do("click MainMenu/Menu/NewGame");
            Play.Until(() => Play.Running);
            Assert.True(EngineScenes.GetSceneByName("z1s1").isLoaded);
            // IsValid is false when no scene of that name was ever loaded, which distinguishes it
            // from a loaded-then-unloaded check.
            Assert.False(EngineScenes.GetSceneByName("z1s1_st").IsValid());
        }

        [Fact]
        public void TheNextSectionPreloadsRunsItsLoadingJobsAndStartsOnceItsGraphsHaveInitialized()
        {
            TestWorld.Reset();
            var crate = new GameObject("Crate");
            // Kept across scene loads so the spawner in section 1-2 still has a prefab to
            // instantiate.
            UnityEngine.Object.DontDestroyOnLoad(crate);
            ReflectionProbe probe = null;
            Probe node = null;
            // Starts true so the final assertion fails if the section's start handler never runs.
            bool initPendingAtStart = true;
            Play.ToGame(() =>
            {
                // Section 1-1 asks for section 1-2 to be loaded next; section 1-2 gets a spawner,
                // a disabled realtime probe with its loading job, and a graph that initializes
                // asynchronously.
                Play.Zone(1, 1, zone => { zone.loadNextScene = true; zone.nextZoneID = 1; zone.nextSceneID = 2; });
                Play.Zone(1, 2, zone =>
                {
                    var spawner = new GameObject("CrateSpawner").AddComponent<LoadingJob_PrefabSpawner>();
                    spawner.prefab = crate;
                    spawner.transform.position = new Vector3(5f, 0f, 0f);
                    probe = new GameObject("Probe").AddComponent<ReflectionProbe>();
                    probe.mode = UnityEngine.Rendering.ReflectionProbeMode.Realtime;
                    probe.enabled = false;
                    probe.gameObject.AddComponent<LoadingJob_ReflectionProbe>();
                    Graph graph = FluxGraphBuilder.NewGraph(asyncInit: true);
                    node = FluxGraphBuilder.Add<Probe>(graph);
                    graph.gameObject.SetActive(true);
                    // Records, at the moment the section starts, whether any graph initialization
                    // was still pending.
                    zone.StartEventHandler += () => initPendingAtStart = GraphRuntimeManager.Instance.AsyncInitPending || node.isInitializing;
                });
            });
            Play.Until(() => GameManager.Instance.GetScene(1, 1).IsNextSceneLoaded());

            GameObject spawned = GameObject.Find("Crate(Clone)");
            // The clone must sit in the new section's scene at the spawner's x of 5, and the
            // spawner object must be gone.
            Assert.Equal("z1s2", spawned.scene.name);
            Assert.Equal(5f, spawned.transform.position.x);
            Assert.Null(GameObject.Find("CrateSpawner"));
            // The probe job is expected to enable the probe and then remove itself.
            Assert.True(probe.enabled);
            Assert.Null(probe.GetComponent<LoadingJob_ReflectionProbe>());
            Assert.False(initPendingAtStart);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void SceneLoadTriggersLoadTheNextSectionAndDropThePrevious()
        {
            TestWorld.Reset();
            // One trigger loads the next section; the other has load set to false and drops the
            // previous section.
            SceneLoadTrigger next = null, drop = null;
            Play.ToGame(() =>
            {
                Play.Zone(1, 1, zone =>
                {
                    zone.nextZoneID = 1;
                    zone.nextSceneID = 2;
                    next = new GameObject("LoadNext").AddComponent<SceneLoadTrigger>();
                    next.sceneManager = zone;
                });
                Play.Zone(1, 2, zone =>
                {
                    zone.prevZoneID = 1;
                    zone.prevSceneID = 1;
                    drop = new GameObject("DropPrevious").AddComponent<SceneLoadTrigger>();
                    drop.sceneManager = zone;
                    drop.load = false;
                });
            });
            ZoneManager first = GameManager.Instance.GetScene(1, 1);

            Play.Enter(next, Play.PlayerTrigger);
            SceneLoader loader = GameManager.Instance.GetSceneLoader(1, 2);
            // Asking again for a section that is already loading returns the same loader rather
            // than a new one.
            Assert.Same(loader, first.LoadNextScene(1, 2, SceneLoadPriority.NORMAL));
            Play.Until(() => loader.sceneHasStarted);
            Assert.True(first.IsNextSceneLoaded());

            Play.Enter(drop, Play.PlayerTrigger);
            // Waits until both the zone scene and its static scene are unloaded, after which
            // section 1-1 has neither a loader nor a manager.
            Play.Until(() => !EngineScenes.GetSceneByName("z1s1").IsValid() && !EngineScenes.GetSceneByName("z1s1_st").IsValid());
            Assert.Null(GameManager.Instance.GetSceneLoader(1, 1));
            Assert.Null(GameManager.Instance.GetScene(1, 1));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void SceneBundleUnloaderReleasesTheMenusBundleWhenTheMenuGoes()
        {
            TestWorld.Reset();
            // An empty file named "mainmenu" in the bundle folder is enough for the menu's bundle
            // to be reported as loaded.
            string bundles = Path.Combine(Host.DataPath, AssetManager.c_bundleFolder);
            Directory.CreateDirectory(bundles);
            File.WriteAllText(Path.Combine(bundles, "mainmenu"), "");
            string error;
            Play.ToMenu();
            Assert.NotNull(AssetManager.GetLoadedAssetBundle("mainmenu", out error));

            Play.Do("click MainMenu/Menu/NewGame");
            // Once the loader scene is active, the menu's bundle must be released without an
            // error.
            Play.Until(() => Play.Active == "loader");
            Assert.Null(AssetManager.GetLoadedAssetBundle("mainmenu", out error));
            Assert.Null(error);
        }

        [Fact]
        public void ACheckpointFurtherOnBecomesCurrentWhenThePlayerReachesItAndFillsTheSpawnData()
        {
            TestWorld.Reset();
            Play.ToGame();
            PlayerCheckpoint second = GameManager.Instance.GetScene(1, 1).Checkpoints[1];

            Play.Do("axis Horizontal 1");
            // Walking right until the second checkpoint becomes current also fills the spawn data
            // checked below.
            Play.Until(() => GameManager.Instance.CurrentCheckpoint == second);
            SpawnInfoData spawn = GameDataManager.Instance.SpawnData;
            // The last argument is the number of decimal places compared.
            Assert.Equal(18f, spawn.Distance, 1); // x 8 on a spline from x -10
            Assert.Equal(second.spline, spawn.Spline);
            Assert.Equal((1, 1), (spawn.ZoneID, spawn.SceneID));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void AnEarlierCheckpointDoesNotReplaceALaterOne()
        {
            TestWorld.Reset();
            Play.ToGame();
            PlayerCheckpoint start = GameManager.Instance.CurrentCheckpoint;
            // each checkpoint entered in turn, and whether it lies further on than the current one
            var cases = new (PlayerCheckpoint, bool)[]
            {
                (Play.Checkpoint(1, 1, 0), false), (Play.Checkpoint(1, 1, 1), true), (start, false), (Play.Checkpoint(1, 2, 0), true),
                (Play.Checkpoint(1, 1, 5), false), (Play.Checkpoint(2, 1, 0), true), (Play.Checkpoint(1, 3, 9), false),
            };
            // Each entry must replace the current checkpoint only when it lies further on. For
            // example, (1,1,5) after (1,2,0) does not replace it because section 2 comes after
            // section 1, and (1,3,9) after (2,1,0) does not replace it because zone 2 comes after
            // zone 1.
            foreach (var (checkpoint, further) in cases)
            {
                PlayerCheckpoint before = GameManager.Instance.CurrentCheckpoint;
                Play.Enter(checkpoint, Play.PlayerTrigger);
                Assert.Same(further ? checkpoint : before, GameManager.Instance.CurrentCheckpoint);
            }
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void TheGameSavesAtASequenceZeroCheckpointAfterAnEarlierOneButNotAtTheFirst()
        {
            TestWorld.Reset();
            // The save points at section 1-1, so Resume has a location to load.
            GameDataManager.Instance.SpawnData.SetLocationID(1, 1);
            GameDataManager.SaveGameData();
            string save = Play.SaveFile;
            Play.ToMenu();
            Play.Do("click MainMenu/Menu/Resume");
            // The file is deleted after Resume is clicked, so any save file found later must have
            // been written by a checkpoint.
            File.Delete(save);
            Play.Until(() => Play.Running);
            Assert.NotNull(GameManager.Instance.CurrentCheckpoint);
            Assert.False(File.Exists(save));

            // A sequence-1 checkpoint does not save, while a sequence-0 checkpoint in a later
            // section does save and shows the autosave icon.
            Play.Enter(Play.Checkpoint(1, 1, 1), Play.PlayerTrigger);
            Assert.False(File.Exists(save));
            Play.Enter(Play.Checkpoint(1, 2, 0), Play.PlayerTrigger);
            Assert.True(File.Exists(save));
            Assert.True(SceneMenuController.Instance.autoSaveIcon.activeSelf);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void ADeathTriggerKillsThePlayerAndRespawnPutsTheCheckpointStateBack()
        {
            TestWorld.Reset();
            Play.ToGame();
            ZoneManager zone = GameManager.Instance.GetScene(1, 1);
            PlayerCheckpoint checkpoint = zone.Checkpoints[1];
            // The box is tied to the checkpoint, the worker to the zone, and the crowd to neither.
            // All three are moved to (30, 3, 0) and must be back at the origin after respawn.
            var box = new GameObject("Box").AddComponent<ResetObject>();
            box.checkpoint = checkpoint;
            var worker = new GameObject("Worker").AddComponent<ResetCharacter>();
            worker.sceneManager = zone;
            var crowd = new GameObject("Crowd").AddComponent<ResetCharacter>();
            Graph graph = FluxGraphBuilder.NewGraph();
            // The graph's reset context belongs to the zone, so the respawn reset is expected to
            // reach the reset node exactly once, which the probe counts.
            graph.resetContextOwner = zone.gameObject;
            GraphResetNode reset = FluxGraphBuilder.Add<GraphResetNode>(graph);
            Probe probe = FluxGraphBuilder.Add<Probe>(graph);
            FluxGraphBuilder.Link(reset, "output", probe, "input");
            FluxGraphBuilder.Activate(graph);
            Contacts.Step();
            foreach (Component c in new Component[] { box, worker, crowd })
                c.transform.position = new Vector3(30f, 3f, 0f);

            // the player walks past the second checkpoint (which hands a torch) into the death trigger
            Play.Do("axis Horizontal 1");
            Play.Until(() => Play.Player.IsDead());
            // The death happens past the second checkpoint, so that checkpoint is current when the
            // player dies.
            Assert.Same(checkpoint, GameManager.Instance.CurrentCheckpoint);
            Play.Do("axis Horizontal 0");
            Play.Until(() => UIManager.Instance.currentPanel == SceneMenuController.Instance.respawnMenu);
            Play.Do("click SceneMenu/Respawn/Respawn", "frames 20");

            Assert.False(Play.Player.IsDead());
            // The player must respawn at the checkpoint's x, to two decimal places, holding the
            // torch that checkpoint hands out.
            Assert.Equal(checkpoint.transform.position.x, Play.Player.transform.position.x, 2);
            Assert.Equal("Torch", Play.Player.ActiveItemSlot.CurrentItem.name);
            foreach (Component c in new Component[] { box, worker, crowd })
                Assert.Equal(Vector3.zero, c.transform.position);
            Assert.Equal(1, probe.hits);
            Assert.Same(SceneMenuController.Instance.defaultMenu, UIManager.Instance.currentPanel);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void TheGameManagerRunsBeforeAnyPlayerExists()
        {
            TestWorld.Reset();
            // A game manager alone with no player; three frames must pass without exceptions and
            // with no input mode chosen.
            new GameObject("GameManager").AddComponent<GameManager>();
            Host.Step(3);
            Assert.Equal(INPUT_TYPE.NONE, GameManager.Instance.InputMode);
            Assert.Empty(Host.Exceptions);
        }
    }
}
