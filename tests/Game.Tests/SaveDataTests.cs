/*
 * Tests that progress (zone and scene IDs, current and furthest) and player settings survive a
 * restart. Each test starts from TestWorld.Reset, writes through GameDataManager, DataManager or a
 * hand-built BSON file, then calls Host.Reset before checking what GameDataManager loaded.
 * WriteSave and AssertSpawn are the shared helpers for writing a raw save and checking the loaded
 * IDs.
 */
using System;
using System.IO;
using BlackTheFall;
using Kernys.Bson;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Progress (SpawnInfoData) and settings (PlayerSettings) saved and loaded through GameDataManager/DataManager.
    public class SaveDataTests
    {
        /// <summary>
        /// Creates DataManager.path first so the write also works when no save directory exists
        /// yet.
        /// </summary>
        static void WriteSave(BSONObject doc)
        {
            Directory.CreateDirectory(DataManager.path);
            File.WriteAllBytes(Play.SaveFile, SimpleBSON.Dump(doc));
        }

        /// <summary>
        /// Compares all four spawn IDs as one tuple, so a failure reports every value at once.
        /// </summary>
        static void AssertSpawn(int zone, int scene, int maxZone, int maxScene)
        {
            SpawnInfoData d = GameDataManager.Instance.SpawnData;
            Assert.Equal((zone, scene, maxZone, maxScene), (d.ZoneID, d.SceneID, d.MaxZoneID, d.MaxSceneID));
        }

        [Fact]
        public void CheckpointSaveIsLoadedByTheNextStart()
        {
            TestWorld.Reset();
            new GameObject("GameManager").AddComponent<GameManager>();
            GameManager.Instance.CurrentCheckpoint = Play.Checkpoint(1, 1);
            // The second checkpoint replaces the first on disk: the file read below holds zone 2,
            // scene 3.
            GameManager.Instance.CurrentCheckpoint = Play.Checkpoint(2, 3);

            // Reads the file with Newtonsoft's BSON reader instead of the game's own loader, so
            // the stored keys and version string are checked on their own.
            using (var r = new BsonDataReader(File.OpenRead(Play.SaveFile)))
            {
                JObject doc = JObject.Load(r);
                Assert.Equal("2.0", (string)doc["version"]);
                Assert.Equal(2, (int)doc["zoneID"]);
                Assert.Equal(3, (int)doc["sceneID"]);
            }
            Assert.Empty(Host.Exceptions);

            // After the restart the saved position is both the current and the furthest one: (2,
            // 3, 2, 3).
            Host.Reset();
            AssertSpawn(2, 3, 2, 3);
            Assert.True(GameDataManager.GameDataExists());
        }

        [Fact]
        public void ResumeKeepsTheSaveAndNewGameRestartsKeepingTheFurthest()
        {
            TestWorld.Reset();
            GameDataManager.Instance.SpawnData.SetLocationID(3, 2);
            GameDataManager.SaveGameData();

            // SetGameStart(0, 0) leaves the saved position in place, so loading still gives (3, 2,
            // 3, 2).
            GameDataManager.SetGameStart(0, 0);
            GameDataManager.GetGameData();
            AssertSpawn(3, 2, 3, 2);

            // A level-select override counts only with both IDs set.
            new GameObject("SceneLoadOverride").AddComponent<SceneLoadOverride>().ZoneID = 2;
            // The override sets only ZoneID, so the loaded IDs stay (3, 2).
            GameDataManager.GetGameData();
            AssertSpawn(3, 2, 3, 2);

            // SetGameStart(1, 1) moves the current position back to zone 1, scene 1, while the
            // furthest stays at (3, 2).
            GameDataManager.SetGameStart(1, 1);
            GameDataManager.GetGameData();
            Host.Reset();
            AssertSpawn(1, 1, 3, 2);
        }

        [Fact]
        public void AFileOfAnotherVersionIsRefused()
        {
            TestWorld.Reset();
            GameDataManager.Instance.SpawnData.SetLocationID(1, 4);
            WriteSave(new BSONObject { { "version", "1.0" }, { "zoneID", 2 }, { "sceneID", 5 } });

            // A version "1.0" file makes GameDataExists throw, and the spawn data already set, (1,
            // 4), is kept.
            Exception e = Assert.Throws<Exception>(() => GameDataManager.GameDataExists());
            Assert.Contains("Unknown SpawnInfo version", e.Message);
            AssertSpawn(1, 4, 1, 4);

            // A save without the furthest IDs takes them from its position.
            WriteSave(new BSONObject { { "version", "2.0" }, { "zoneID", 2 }, { "sceneID", 5 } });
            // Without furthest IDs in the file, zone 2, scene 5 fill both pairs.
            Assert.True(GameDataManager.GameDataExists());
            AssertSpawn(2, 5, 2, 5);
        }

        [Fact]
        public void WithSteamRunningTheSaveGoesToTheCloud()
        {
            // The directory returned by Reset is where the cloud copy is expected, under
            // SteamCloud/SpawnData.bson.
            string dir = TestWorld.Reset();
            Host.SteamRunning = true;
            new GameObject("GameDirector").AddComponent<SteamManager>();
            GameDataManager.Instance.SpawnData.SetLocationID(2, 1);
            GameDataManager.SaveGameData();
            Assert.True(File.Exists(Path.Combine(dir, "SteamCloud", "SpawnData.bson")));
            Assert.False(File.Exists(Play.SaveFile));

            // The next start also runs with Steam, so it reads the cloud copy and gets (2, 1).
            Host.Reset();
            Host.SteamRunning = true;
            new GameObject("GameDirector").AddComponent<SteamManager>();
            AssertSpawn(2, 1, 2, 1);

            // Without the client only the local file counts, and there is none.
            Host.Reset();
            // With no local file, the defaults (0, 0) apply, with furthest (1, 1).
            Assert.False(GameDataManager.GameDataExists());
            AssertSpawn(0, 0, 1, 1);
        }

        static void AssertSettings(PlayerSettings s, float sound, float gamma, float vibration, int w, int h, int hz)
        {
            Assert.Equal((sound, gamma, vibration), (s.SoundVolume, s.GammaValue, s.VibrationValue));
            Assert.Equal((w, h, hz), (s.ResolutionValue.width, s.ResolutionValue.height, s.ResolutionValue.refreshRate));
        }

        [Fact]
        public void SettingsRoundTripThroughPlayerPrefsAndBson()
        {
            TestWorld.Reset();
            PlayerSettings s = GameDataManager.Instance.PlayerSettings;
            s.SoundVolume = 0.25f;
            s.GammaValue = 0.7f;
            s.VibrationValue = 0.4f;
            s.ResolutionValue = new Resolution { width = 1280, height = 720, refreshRate = 60 };
            // SaveGameSettings stores the copy that the next start loads into GameDataManager.
            GameDataManager.SaveGameSettings();
            // A second copy under the name "Settings" is read back below with DataManager.Load
            // into a fresh PlayerSettings.
            DataManager.Save(DataManager.path, s, "Settings");

            Host.Reset();
            AssertSettings(GameDataManager.Instance.PlayerSettings, 0.25f, 0.7f, 0.4f, 1280, 720, 60);
            var b = new PlayerSettings();
            Assert.True(DataManager.Load(DataManager.path, b, "Settings"));
            AssertSettings(b, 0.25f, 0.7f, 0.4f, 1280, 720, 60);
        }

        [Fact]
        public void NothingSavedGivesTheDefaults()
        {
            TestWorld.Reset();
            // The defaults are sound 0.5, gamma 0, vibration 1, and a zero resolution and refresh
            // rate.
            AssertSettings(GameDataManager.Instance.PlayerSettings, 0.5f, 0f, 1f, 0, 0, 0);
            AssertSpawn(0, 0, 1, 1);
            Assert.False(GameDataManager.GameDataExists());
            Assert.Empty(Host.Exceptions);
        }
    }
}
