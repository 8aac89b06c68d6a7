// Stand-in for Steamworks.NET (namespace Steamworks) and the Steam client behind it: the client "runs"
// only when the host says so (StandIn.Host.SteamRunning); its cloud files and achievements live in
// Application.persistentDataPath/SteamCloud, so they outlast a restart; callbacks are delivered by
// SteamAPI.RunCallbacks (SteamManager runs it every frame). Without the client, calls fail.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Steamworks
{
    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultInvalidParam = 8,
    }

    public struct AppId_t
    {
        public uint m_AppId;
        public AppId_t(uint value) { m_AppId = value; }
    }

    public struct CGameID
    {
        public ulong m_GameID;
        public CGameID(AppId_t nAppID) { m_GameID = nAppID.m_AppId; }
        public static explicit operator ulong(CGameID that) { return that.m_GameID; }
    }

    public struct UserStatsReceived_t
    {
        public ulong m_nGameID;
        public EResult m_eResult;
    }

    public struct UserStatsStored_t
    {
        public ulong m_nGameID;
        public EResult m_eResult;
    }

    public struct UserAchievementStored_t
    {
        public ulong m_nGameID;
        public string m_rgchAchievementName;
        public uint m_nCurProgress;
        public uint m_nMaxProgress;
    }

    public sealed class Callback<T> where T : struct
    {
        public delegate void DispatchDelegate(T param);

        readonly DispatchDelegate _func;

        Callback(DispatchDelegate func) { _func = func; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var cb = new Callback<T>(func);
            SteamAPI.Register(typeof(T), o => cb._func((T)o));
            return cb;
        }
    }

    public static class SteamAPI
    {
        internal const uint AppId = 480;

        static bool s_initialized;
        static readonly List<KeyValuePair<Type, Action<object>>> s_callbacks = new List<KeyValuePair<Type, Action<object>>>();
        static readonly List<Action> s_pending = new List<Action>();

        internal static bool Running { get { return s_initialized && StandIn.Host.SteamRunning; } }
        internal static string CloudPath { get { return Path.Combine(Application.persistentDataPath, "SteamCloud"); } }

        // Connects to the client if one runs: a fresh connection, with no callbacks or stats from before.
        public static bool Init()
        {
            Shutdown();
            s_initialized = StandIn.Host.SteamRunning;
            return s_initialized;
        }

        public static void Shutdown()
        {
            s_initialized = false;
            s_callbacks.Clear();
            s_pending.Clear();
            SteamUserStats.Forget();
        }

        // Delivers what was posted before this call; what the handlers post waits for the next one.
        public static void RunCallbacks()
        {
            if (!Running)
                return;
            Action[] due = s_pending.ToArray();
            s_pending.Clear();
            foreach (Action a in due)
                a();
        }

        internal static void Register(Type type, Action<object> handler)
        {
            s_callbacks.Add(new KeyValuePair<Type, Action<object>>(type, handler));
        }

        // Queues a callback result, with the client's own work done at delivery.
        internal static void Post<T>(T result, Action before = null) where T : struct
        {
            s_pending.Add(() =>
            {
                if (before != null)
                    before();
                foreach (var p in s_callbacks.ToArray())
                    if (p.Key == typeof(T))
                        p.Value(result);
            });
        }
    }

    public static class SteamApps
    {
        // The game language the user picked in the client: the host's system language, in Steam's names.
        public static string GetCurrentGameLanguage()
        {
            if (!SteamAPI.Running)
                return string.Empty;
            if (StandIn.Host.SteamLanguage != null)
                return StandIn.Host.SteamLanguage;
            switch (Application.systemLanguage)
            {
                case SystemLanguage.Chinese:
                case SystemLanguage.ChineseSimplified: return "schinese";
                case SystemLanguage.ChineseTraditional: return "tchinese";
                case SystemLanguage.Korean: return "koreana";
                case SystemLanguage.Unknown: return "english";
                default: return Application.systemLanguage.ToString().ToLowerInvariant();
            }
        }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            // Gives the host's user account name, where the real call gives the user's Steam
            // persona name.
            return SteamAPI.Running ? Environment.UserName : string.Empty;
        }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID()
        {
            return new AppId_t(SteamAPI.Running ? SteamAPI.AppId : 0);
        }
    }

    // The user's achievements: read from the client (the stats file) by RequestCurrentStats, written
    // back by StoreStats.
    public static class SteamUserStats
    {
        static bool s_received;
        static readonly HashSet<string> s_achieved = new HashSet<string>();
        static readonly List<string> s_unstored = new List<string>();

        static string StatsFile { get { return Path.Combine(SteamAPI.CloudPath, "UserStats", "achievements.txt"); } }
        static bool Ready { get { return SteamAPI.Running && s_received; } }

        internal static void Forget()
        {
            s_received = false;
            s_achieved.Clear();
            s_unstored.Clear();
        }

        public static bool RequestCurrentStats()
        {
            if (!SteamAPI.Running)
                return false;
            SteamAPI.Post(new UserStatsReceived_t { m_nGameID = SteamAPI.AppId, m_eResult = EResult.k_EResultOK }, () =>
            {
                s_achieved.Clear();
                s_unstored.Clear();
                if (File.Exists(StatsFile))
                    foreach (string line in File.ReadAllLines(StatsFile))
                        if (line.Length > 0)
                            s_achieved.Add(line);
                s_received = true;
            });
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            // Any non-empty name counts as an achievement here, so this returns true for it, while
            // Steamworks returns false for a name the game has not defined.
            pbAchieved = Ready && pchName != null && s_achieved.Contains(pchName);
            return Ready && !string.IsNullOrEmpty(pchName);
        }

        public static string GetAchievementDisplayAttribute(string pchName, string pchKey)
        {
            // The "name" key gives the API name back and every other key an empty string;
            // Steamworks gives the display name, description or hidden flag set up for the
            // achievement.
            return Ready && pchKey == "name" && pchName != null ? pchName : string.Empty;
        }

        public static bool SetAchievement(string pchName)
        {
            // Accepts any non-empty name, unlike Steamworks, which returns false for an
            // achievement that is not defined.
            if (!Ready || string.IsNullOrEmpty(pchName))
                return false;
            if (s_achieved.Add(pchName))
                s_unstored.Add(pchName);
            return true;
        }

        public static bool ClearAchievement(string pchName)
        {
            if (!Ready || string.IsNullOrEmpty(pchName))
                return false;
            s_achieved.Remove(pchName);
            s_unstored.Remove(pchName);
            return true;
        }

        // Saves the achievements; UserStatsStored_t follows, and UserAchievementStored_t for each one
        // unlocked since the last store.
        public static bool StoreStats()
        {
            if (!Ready)
                return false;
            Directory.CreateDirectory(Path.GetDirectoryName(StatsFile));
            File.WriteAllLines(StatsFile, s_achieved);
            SteamAPI.Post(new UserStatsStored_t { m_nGameID = SteamAPI.AppId, m_eResult = EResult.k_EResultOK });
            foreach (string name in s_unstored)
                SteamAPI.Post(new UserAchievementStored_t { m_nGameID = SteamAPI.AppId, m_rgchAchievementName = name });
            s_unstored.Clear();
            return true;
        }
    }

    // Cloud files of the user, kept in the SteamCloud folder.
    public static class SteamRemoteStorage
    {
        static string PathOf(string name) { return Path.Combine(SteamAPI.CloudPath, name); }

        public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
        {
            if (!SteamAPI.Running || string.IsNullOrEmpty(pchFile) || pvData == null || cubData < 0 || cubData > pvData.Length)
                return false;
            Directory.CreateDirectory(SteamAPI.CloudPath);
            using (FileStream f = File.Create(PathOf(pchFile)))
                f.Write(pvData, 0, cubData);
            return true;
        }

        public static bool FileExists(string pchFile)
        {
            return SteamAPI.Running && !string.IsNullOrEmpty(pchFile) && File.Exists(PathOf(pchFile));
        }

        public static int GetFileSize(string pchFile)
        {
            return FileExists(pchFile) ? (int)new FileInfo(PathOf(pchFile)).Length : 0;
        }

        public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead)
        {
            if (!FileExists(pchFile) || pvData == null)
                return 0;
            using (FileStream f = File.OpenRead(PathOf(pchFile)))
                return f.Read(pvData, 0, Math.Min(cubDataToRead, pvData.Length));
        }
    }
}
