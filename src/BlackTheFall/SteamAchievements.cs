using UnityEngine;
using Steamworks;

namespace BlackTheFall
{
	/// <summary>
	/// Keeps a local achieved flag per achievement and mirrors unlocks to Steam when it is
	/// initialized. Offline, unlocks live only in memory for the session.
	/// </summary>
	public class SteamAchievements : MonoBehaviour
	{
		//==================================================================
		// CLASSES
		//==================================================================
		private class Achievement_t
		{
			public ConsoleEvents.Achievement m_eAchievementID;
			public string m_strName;
			public bool m_bAchieved;

			/// <summary>
			/// Creates an Achievement. You must also mirror the data provided here on the Steam partner site.
			/// </summary>
			/// <param name="achievementID">The "API Name Progress Stat" used to uniquely identify the achievement.</param>
			/// <param name="name">The "Display Name" that will be shown to players in game and on the Steam Community.</param>
			public Achievement_t(ConsoleEvents.Achievement achievementID, string name)
			{
				m_eAchievementID = achievementID;
				m_strName = name;
				m_bAchieved = false;
			}
		}

		//==================================================================
		// VARIABLES
		//==================================================================
		private CGameID m_GameID;
		private bool m_bRequestedStats;
		private bool m_bStatsValid;
		private bool m_bStoreStats;
		protected Callback<UserStatsReceived_t> m_UserStatsReceived;
		protected Callback<UserStatsStored_t> m_UserStatsStored;
		protected Callback<UserAchievementStored_t> m_UserAchievementStored;

		/// <summary>
		/// Indexed by (int) of the enum, so entry i must hold enum value i. None at index 0 is a
		/// placeholder. A new enum value needs an entry in the same position, or lookups pick the
		/// wrong entry or go out of range.
		/// </summary>
		private Achievement_t[] m_Achievements = new Achievement_t[]
		{
			new Achievement_t(ConsoleEvents.Achievement.None                , string.Empty),
			new Achievement_t(ConsoleEvents.Achievement.WorkingClassHero    , "WorkingClassHero"),
			new Achievement_t(ConsoleEvents.Achievement.Outlaw              , "Outlaw"),
			new Achievement_t(ConsoleEvents.Achievement.ObscureDissident    , "ObscureDissident"),
			new Achievement_t(ConsoleEvents.Achievement.VCRvsCommunism      , "VCRvsCommunism"),
			new Achievement_t(ConsoleEvents.Achievement.GarageDays          , "GarageDays"),
			new Achievement_t(ConsoleEvents.Achievement.HighHopes           , "HighHopes"),
			new Achievement_t(ConsoleEvents.Achievement.StepIntoTheLight    , "StepIntoTheLight"),
			new Achievement_t(ConsoleEvents.Achievement.Fez                 , "Fez"),
			new Achievement_t(ConsoleEvents.Achievement.UnexpectedJourney   , "UnexpectedJourney"),
			new Achievement_t(ConsoleEvents.Achievement.RememberRemember    , "RememberRemember"),
			new Achievement_t(ConsoleEvents.Achievement.AtTheGates          , "AtTheGates"),
			new Achievement_t(ConsoleEvents.Achievement.InGodWeTrust        , "InGodWeTrust"),
			new Achievement_t(ConsoleEvents.Achievement.WhosThere           , "WhosThere"),
			new Achievement_t(ConsoleEvents.Achievement.DeadManWalking      , "DeadManWalking")
		};


		//==================================================================
		// FUNCTIONS
		//==================================================================
		//------------------------------------------------------------------
		// called by Unity
		//------------------------------------------------------------------
		private void Start()
		{
			if (SteamManager.Initialized)
			{
				string name = Steamworks.SteamFriends.GetPersonaName();
				Debug.Log("[STEAM] Steam achievements system started for player " + name);
			}
			else
			{
				Debug.Log("[STEAM] Not logged into Steam: using offline achievements (per game session).");
				return;
			}
		}



		//------------------------------------------------------------------
		// registers the Steam callbacks
		//------------------------------------------------------------------
		private void OnEnable()
		{
			if (!SteamManager.Initialized)
				return;

			// Kept so callbacks can be matched to this game's ID.
			m_GameID = new CGameID(SteamUtils.GetAppID());
			m_UserStatsReceived = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
			m_UserStatsStored = Callback<UserStatsStored_t>.Create(OnUserStatsStored);
			m_UserAchievementStored = Callback<UserAchievementStored_t>.Create(OnAchievementStored);

			// These need to be reset to get the stats upon an Assembly reload in the Editor.
			m_bRequestedStats = false;
			m_bStatsValid = false;
		}

		/// <summary>
		/// Locks every achievement again; with Steam, on the user's account too (stored on the next Update).
		/// </summary>
		public void ResetAchievements()
		{
			for (int i = 1; i < m_Achievements.Length; ++i)
			{
				m_Achievements[i].m_bAchieved = false;
				if (SteamManager.Initialized)
					SteamUserStats.ClearAchievement(m_Achievements[i].m_eAchievementID.ToString());
			}

			if (SteamManager.Initialized)
				m_bStoreStats = true;
		}


		/// <summary>
		/// Unlocks the given achievement
		/// </summary>
		public static void TriggerAchievement(ConsoleEvents.Achievement a, uint percentage)
		{
			// percentage is only logged.
			Debug.Log("[STEAM] Triggering Achievement : " + a.ToString() + ", " + percentage + "%");
			if (GameDirector.Instance)
			{
				// The component must sit on GameDirector's GameObject. Otherwise the call does
				// nothing.
				SteamAchievements ach = GameDirector.Instance.GetComponent<SteamAchievements>();
				if (ach)
				{
					ach._UnlockAchievement(ach.m_Achievements[(int)a]);
				}
			}
		}

		public static bool IsAchievementUnlocked(ConsoleEvents.Achievement a)
		{
			if (GameDirector.Instance)
			{
				SteamAchievements ach = GameDirector.Instance.GetComponent<SteamAchievements>();
				if (ach)
				{
					return ach.m_Achievements[(int)a].m_bAchieved;
				}
			}
			return false;
		}


		private void _UnlockAchievement(Achievement_t achievement)
		{
			// Set before the Steam check, so IsAchievementUnlocked reports true offline for the
			// rest of the session.
			achievement.m_bAchieved = true;

			if (!SteamManager.Initialized)
			{
				Debug.Log("Cannot unlock unchievement: not logged in the Steam!");
				return;
			}

			// The Steam API name is the enum member name, so the enum names must match the
			// registered names.
			SteamUserStats.SetAchievement(achievement.m_eAchievementID.ToString());
			// Storing waits for Update, and only once stats have been received.
			m_bStoreStats = true;
		}

		//------------------------------------------------------------------
		// Our GameObject update, called every frame.
		// Requests the stats once, then stores them whenever an achievement was set.
		//------------------------------------------------------------------
		private void Update()
		{
			if (!SteamManager.Initialized)
				return;

			if (!m_bRequestedStats)
			{
				// Is Steam Loaded? if no, can't get stats, done
				if (!SteamManager.Initialized)
				{
					m_bRequestedStats = true;
					return;
				}

				// If yes, request our stats
				bool bSuccess = SteamUserStats.RequestCurrentStats();

				// This function should only return false if we weren't logged in, and we already checked that.
				// But handle it being false again anyway, just ask again later.
				m_bRequestedStats = bSuccess;
			}

			// Unlocks made before stats arrive stay pending in m_bStoreStats until then.
			if (!m_bStatsValid)
				return;

			// Store stats in the Steam database if necessary
			if (m_bStoreStats)
			{
				// already set any achievements in _UnlockAchievement
				bool bSuccess = SteamUserStats.StoreStats();
				// If this failed, we never sent anything to the server, try
				// again later.
				m_bStoreStats = !bSuccess;
			}
		}


		private void OnUserStatsReceived(UserStatsReceived_t pCallback)
		{
			if (!SteamManager.Initialized)
				return;
			// we may get callbacks for other games' stats arriving, ignore them
			if ((ulong)m_GameID == pCallback.m_nGameID)
			{
				if (EResult.k_EResultOK == pCallback.m_eResult)
				{
					Debug.Log("[STEAM] Received stats and achievements from Steam\n");

					m_bStatsValid = true;

					// Starts at 1 to skip the None placeholder.
					for (int i = 1; i < m_Achievements.Length; ++i)
					{
						Achievement_t achievement = m_Achievements[i];

						// Steam's value replaces the local achieved flag.
						bool ret = SteamUserStats.GetAchievement(achievement.m_eAchievementID.ToString(), out achievement.m_bAchieved);
						if (ret)
						{
							// The placeholder name is replaced by Steam's display name.
							achievement.m_strName = SteamUserStats.GetAchievementDisplayAttribute(achievement.m_eAchievementID.ToString(), "name");
						}
						else
						{
							Debug.LogWarning("[STEAM] SteamUserStats.GetAchievement failed for Achievement " + achievement.m_eAchievementID + "\nIs it registered in the Steam Partner site?");
						}
					}
				}
				else
				{
					Debug.Log("[STEAM] RequestStats - failed, " + pCallback.m_eResult);
				}
			}
		}


		//-----------------------------------------------------------------------------
		// Purpose: Result of our request to store the achievements on the server, or an
		//			error condition if for instance we are not logged in.
		//-----------------------------------------------------------------------------
		private void OnUserStatsStored(UserStatsStored_t pCallback)
		{
			// we may get callbacks for other games' stats arriving, ignore them
			if ((ulong)m_GameID == pCallback.m_nGameID)
			{
				if (EResult.k_EResultOK == pCallback.m_eResult)
				{
					Debug.Log("[STEAM] StoreStats - success");
				}
				else if (EResult.k_EResultInvalidParam == pCallback.m_eResult)
				{
					// One or more stats we set broke a constraint. They've been reverted,
					// and we should re-iterate the values now to keep in sync.
					Debug.Log("[STEAM] StoreStats - some failed to validate");
					// Re-reads all achievements by passing a synthetic OK result for this game.
					UserStatsReceived_t callback = new UserStatsReceived_t();
					callback.m_eResult = EResult.k_EResultOK;
					callback.m_nGameID = (ulong)m_GameID;
					OnUserStatsReceived(callback);
				}
				else
				{
					Debug.Log("[STEAM] StoreStats - failed, " + pCallback.m_eResult);
				}
			}
		}


		//-----------------------------------------------------------------------------
		// Purpose: We have stored the user's stats or achievements successfully on the server
		//-----------------------------------------------------------------------------
		private void OnAchievementStored(UserAchievementStored_t pCallback)
		{
			// we may get callbacks for other games' stats arriving, ignore them
			if ((ulong)m_GameID == pCallback.m_nGameID)
			{
				// A max progress of 0 marks a full unlock rather than a progress notice.
				if (0 == pCallback.m_nMaxProgress)
				{
					Debug.Log("[STEAM] Achievement '" + pCallback.m_rgchAchievementName + "' unlocked!");
				}
				else
				{
					Debug.Log("[STEAM] Achievement '" + pCallback.m_rgchAchievementName + "' progress callback, (" + pCallback.m_nCurProgress + "," + pCallback.m_nMaxProgress + ")");
				}
			}
		}
	}
}
