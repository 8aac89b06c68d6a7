/*
 * Boots a GameDirector with Host.SteamRunning on or off and sends achievements through Flux graph
 * event nodes. It reads their state back through a query node, through SteamAchievements or from
 * the stats file under the persistent data path. It checks that unlocks are stored only with Steam
 * and that a new game or a reset clears them. It also checks that an unlocked fez shows on the
 * respawned player. Reflection on the private table checks that its entries follow the enum.
 */
using System;
using System.IO;
using System.Reflection;
using BlackTheFall;
using ConsoleEvents;
using Flux;
using StandIn;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Achievements through SteamAchievements on the director, with and without the Steam client stand-in.
    public class AchievementTests
    {
        static string StatsFile { get { return Path.Combine(Application.persistentDataPath, "SteamCloud", "UserStats", "achievements.txt"); } }

        /// <summary>
        /// A missing file reads as no lines, so the empty checks pass whether the file was removed
        /// or emptied.
        /// </summary>
        static string[] Stored { get { return File.Exists(StatsFile) ? File.ReadAllLines(StatsFile) : new string[0]; } }

        static void Boot(bool steam)
        {
            TestWorld.Reset();
            Host.SteamRunning = steam;
            new GameObject("GameDirector").AddComponent<GameDirector>();
            Host.Step(10);
        }

        // Sends an achievement through an event node; returns which of a query node's outputs answers.
        static string SendAndQuery(Achievement sent, Achievement queried)
        {
            Graph g = FluxGraphBuilder.NewGraph();
            var send = FluxGraphBuilder.Add<AchievementEventNode>(g, n => n.achievement = sent);
            var query = FluxGraphBuilder.Add<QueryAchievementNode>(g, n => n.achievement = queried);
            var unlocked = FluxGraphBuilder.Add<Probe>(g);
            var locked = FluxGraphBuilder.Add<Probe>(g);
            FluxGraphBuilder.Link(query, "unlocked", unlocked, "input");
            FluxGraphBuilder.Link(query, "locked", locked, "input");
            FluxGraphBuilder.Activate(g);
            Probe.Fire(send, "input");
            Probe.Fire(query, "input");
            // Answers "none" unless exactly one probe fired exactly once, so a query that answers
            // twice, or on both outputs, or not at all fails the comparison.
            return unlocked.hits == 1 && locked.hits == 0 ? "unlocked" : locked.hits == 1 && unlocked.hits == 0 ? "locked" : "none";
        }

        [Fact]
        public void WithSteamUnlocksAreStoredAndANewGameClearsThem()
        {
            Boot(true);
            Assert.Equal("unlocked", SendAndQuery(Achievement.Fez, Achievement.Fez));
            // Sending None unlocks nothing, so Outlaw still reads locked, and only Fez reaches the
            // file after three frames.
            Assert.Equal("locked", SendAndQuery(Achievement.None, Achievement.Outlaw));
            Host.Step(3);
            Assert.Equal(new[] { "Fez" }, Stored);

            // A new game clears both the in-memory unlock and the stored file.
            GameDirector.NewGame();
            Host.Step(3);
            Assert.False(SteamAchievements.IsAchievementUnlocked(Achievement.Fez));
            Assert.Empty(Stored);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void WithoutSteamUnlocksLastTheSessionOnly()
        {
            Boot(false);
            // Without Steam the unlock still answers the query for this session, but nothing is
            // written to the file.
            Assert.Equal("unlocked", SendAndQuery(Achievement.Fez, Achievement.Fez));
            Host.Step(3);
            Assert.Empty(Stored);
            // Without Steam, ResetAchievements alone clears the session unlock.
            GameDirector.Instance.GetComponent<SteamAchievements>().ResetAchievements();
            Assert.False(SteamAchievements.IsAchievementUnlocked(Achievement.Fez));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void BlackRespawnsWearingTheFezOnceItIsUnlocked()
        {
            TestWorld.Reset();
            Play.ToGame();
            BlackController black = GameManager.Instance.PlayerController;
            black.fezObject = new GameObject("Fez");
            black.fezObject.SetActive(false);
            black.hatObject = new GameObject("Hat");

            // The unlock comes before the respawn, after which the fez must be on and the hat off.
            SteamAchievements.TriggerAchievement(Achievement.Fez, 100);
            SceneMenuController.Instance.RespawnPlayer();
            Host.Step(60);
            Assert.True(black.fezObject.activeSelf);
            Assert.False(black.hatObject.activeSelf);
            Assert.Empty(Host.Exceptions);
        }

        // SteamAchievements' table is indexed by the enum: entry i must hold value i under its Steam name.
        [Fact]
        public void TheTableFollowsTheEnumUnderTheSteamNames()
        {
            // Reads the private m_Achievements table from a fresh component.
            Array table = (Array)typeof(SteamAchievements).GetField("m_Achievements", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(new GameObject().AddComponent<SteamAchievements>());
            Achievement[] values = (Achievement[])Enum.GetValues(typeof(Achievement));
            Assert.Equal(values.Length, table.Length);
            foreach (Achievement a in values)
            {
                // Position i must hold the entry whose ID is i, so a reordered table fails here as
                // well as one with a wrong name.
                object entry = table.GetValue((int)a);
                Assert.Equal(a, entry.GetType().GetField("m_eAchievementID").GetValue(entry));
                Assert.Equal(a == Achievement.None ? "" : a.ToString(), entry.GetType().GetField("m_strName").GetValue(entry));
            }
        }
    }
}
