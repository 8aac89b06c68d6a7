/*
 * Keeps the player's spawn location and player settings in a lazily created singleton that
 * persists across scene loads, loading both on first access. Spawn data is read and written
 * through DataManager under the key SpawnData, player settings through PlayerPrefs, and loose
 * values through the generic PlayerPrefs helpers. Start overrides from SetGameStart or
 * SceneLoadOverride make GetGameData reset to the chosen zone and scene and save. Listeners
 * registered with RegisterDataCallback learn after loading whether a saved zone exists.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class GameDataManager : MonoBehaviour 
	{
	    private static GameDataManager _instance;

	    /// <summary>
	    /// Zone and scene chosen by SetGameStart; zero in either means no override.
	    /// </summary>
	    private int _overrideZoneID;
	    private int _overrideSceneID;

	    private SpawnInfoData _spawnData;
	    private PlayerSettings _playerSettings;

	    public static GameDataManager Instance
	    {
	        get
	        {
	            // First access builds a hidden GameObject that survives scene loads, creates empty
	            // data objects and then loads saved spawn data and player settings. _instance is
	            // assigned before the loads because they go back through Instance.
	            if (_instance == null)
	            {
                    GameObject go = new GameObject("GameDataManager");
                    DontDestroyOnLoad(go);
                    go.hideFlags = HideFlags.HideAndDontSave;
                    _instance = go.AddComponent<GameDataManager>();

                    if (_instance._spawnData == null)
                    {
                        _instance._spawnData = new SpawnInfoData();
                    }

                    if (_instance._playerSettings == null)
                    {
                        _instance._playerSettings = new PlayerSettings();
                    }

	                _instance.LoadGameData();
                    _instance.LoadGameSettings();
	            }
                return _instance;
	        }
	    }
	
	    public SpawnInfoData SpawnData { get { return _spawnData; } set { _spawnData = value; } }
        public PlayerSettings PlayerSettings { get { return _playerSettings; } set { _playerSettings = value; } }

	    public delegate void OnGameDataAvailable(bool status);
	    public event OnGameDataAvailable GameDataAvailableHandler;
	
	    public static void SetGameStart(int zoneID, int sceneID)
	    {
	        Instance._overrideZoneID = zoneID;
	        Instance._overrideSceneID = sceneID;
	    }

	    /// <summary>
	    /// Starts from zone 1, scene 1, then lets a SetGameStart override and after it a
	    /// SceneLoadOverride replace that, so the latter wins when both are set; the result is
	    /// saved immediately.
	    /// </summary>
	    private void ResetToFirstCheckpoint()
	    {
	        _spawnData.SetLocationID(1, 1);

            if (_overrideZoneID != 0 && _overrideSceneID != 0)
	        {
	            _spawnData.SetLocationID(_overrideZoneID, _overrideSceneID);
	        }

            if (SceneLoadOverride.Instance != null
	            && SceneLoadOverride.Instance.ZoneID != 0 && SceneLoadOverride.Instance.SceneID != 0)
	        {
	            _spawnData.SetLocationID(SceneLoadOverride.Instance.ZoneID, SceneLoadOverride.Instance.SceneID);
	        }
            
            SaveGameData();
	    }
	
	    // call data callback
	    public static void RegisterDataCallback(OnGameDataAvailable callback)
	    {
	        Instance.GameDataAvailableHandler += callback;
	    }
	
	    public static void UnregisterDataCallback(OnGameDataAvailable callback)
	    {
	        Instance.GameDataAvailableHandler -= callback;
	    }
	
	    /// <summary>
	    /// Tells listeners true when the spawn data holds a nonzero zone.
	    /// </summary>
	    public void GameDataAvailableChanged()
	    {
	        if (_instance.GameDataAvailableHandler != null)
	        {
	            _instance.GameDataAvailableHandler(Instance._spawnData.ZoneID != 0);
	        }
	    }
	
	    /// <summary>
	    /// Loads into the live spawn data, so a successful check also replaces what is in memory.
	    /// </summary>
	    public static bool GameDataExists()
	    {
            if (DataManager.Load<SpawnInfoData>(DataManager.path, Instance._spawnData, "SpawnData"))
	        {
	            return true;
	        }
	
	        return false;
	    }

	    /// <summary>
	    /// Does nothing unless a start override is set; in that case the spawn location is reset to
	    /// the override and saved.
	    /// </summary>
	    public static void GetGameData()
	    {
	        bool loadDefaultData = false;
	        // see if override scene is loaded, if so ignore _spawnData
            if (Instance._overrideZoneID != 0 && Instance._overrideSceneID != 0)
	        {
	            loadDefaultData = true;
	        }
	
            // check if scene load override has a spawn id set
            if (SceneLoadOverride.Instance != null && SceneLoadOverride.Instance.ZoneID != 0 && SceneLoadOverride.Instance.SceneID != 0)
	        {
	            loadDefaultData = true;
	        }
	
	        if (loadDefaultData)
	        {
	            Instance.ResetToFirstCheckpoint();
	            return;
	        }
	    }
	
	    private void LoadGameData()
	    {
            bool dataExists = DataManager.Load<SpawnInfoData>(DataManager.path, Instance._spawnData, "SpawnData");

            // if no data exists, reset to new game
            if (!dataExists)
            {
                Instance._spawnData.Reset();
            }

	        GameDataAvailableChanged();
	    }
	
	    public static bool SaveGameData()
	    {
	        SceneMenuController.ShowAutoSaveIcon();

            DataManager.Save<SpawnInfoData>(DataManager.path, Instance._spawnData, "SpawnData");
	        return true;
	    }

        private void LoadGameSettings()
        {
            Instance._playerSettings.FromPlayerPrefs();
        }

        public static bool SaveGameSettings()
        {
            Instance._playerSettings.ToPlayerPrefs();
            return true;
        }

	    /// <summary>
	    /// The runtime type of value picks the store, so value must be non-null: float goes to
	    /// SetFloat, bool and int to SetInt (true as 1); other types write nothing before the save.
	    /// </summary>
	    public static void SetGameDataValue<T>(string name, T value)
	    {
	        if (value.GetType() == typeof(float))
	        {
	            PlayerPrefs.SetFloat(name, System.Convert.ToSingle(value));
	        }
	
	        if (value.GetType() == typeof(bool) || value.GetType() == typeof(int))
	        {
	            PlayerPrefs.SetInt(name, System.Convert.ToInt32(value));
	        }

	        PlayerPrefs.Save();
	    }
	
	    // pass in value to receive it back as type value, if not found its not touched
	    public static bool GetGameDataValue<T>(string name, ref T value)
	    {
	        // Returns true whenever the key exists, even if value's type matches neither branch
	        // and is left unchanged; a stored int read back as bool gives true for any nonzero
	        // value.
	        if (!PlayerPrefs.HasKey(name))
	        {
	            return false;
	        }

	        if (value.GetType() == typeof(float))
	        {
                value = (T)System.Convert.ChangeType(PlayerPrefs.GetFloat(name), typeof(T));
	        }
	
	        if (value.GetType() == typeof(bool) || value.GetType() == typeof(int))
	        {
	            value = (T)System.Convert.ChangeType(PlayerPrefs.GetInt(name), typeof(T));
	        }
	
	        return true;
	    }
	}
}
