/*
 * Persistent singleton that runs a level session: it loads the starting scene, waits for a
 * checkpoint to be assigned, resets the world to that checkpoint and spawns the player. Start
 * calls LoadGameState, which in streaming mode creates a SceneLoader for the saved zone and scene
 * and sets the stage to WAIT_FOR_CHECKPOINT. Update then moves to SPAWN_PLAYER and RUNNING, one
 * step per frame. Registered SceneManagers and created SceneLoaders are kept in lists searched by
 * zone and scene id. While running, Update mirrors GameDirector's pause state into IsPaused.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.SceneManagement;
using Flux;

namespace BlackTheFall
{
    public class GameManager : MonoBehaviour
    {
        public enum GAME_STAGE
        {
            INIT,
            WAIT_FOR_CHECKPOINT,
            SPAWN_PLAYER,
            RUNNING
        }

        public const string c_npc_trigger_tag = "NPCTrigger";
        public const string c_player_trigger_tag = "PlayerTrigger";
        public const string c_pet_trigger_tag = "PetTrigger";

        /// <summary>
        /// Static field that hides the inherited name member, so GameManager.name gives this fixed
        /// string instead of the GameObject's name.
        /// </summary>
        public new static string name = "GameManager";

        // static members
        private static GameManager _instance;
        public static GameManager Instance
        {
            get { return _instance; }
        }

        // instance members
        private BlackController _blackController = null;
        public BlackController BlackController
        {
            get
            {
                // Falls back to the player controller while no separate one is stored; the Unity
                // bool test also treats a destroyed controller as missing.
                if (!_blackController)
                {
                    _blackController = _playerController;
                }
                return _blackController;
            }
        }

        private BlackController _playerController = null;
        public BlackController PlayerController
        {
            get
            {
                return _playerController;
            }

            set
            {
                _playerController = value;
                // Only forwards the player to a camera that is already set. The PlayerCamera
                // setter does not call SetPlayer, so assigning the camera first is what links the
                // two.
                if (_playerCamera)
                {
                    _playerCamera.SetPlayer(_playerController);
                }
            }
        }

        private PetController _petController = null;
        public PetController PetController
        {
            get
            {
                return _petController;
            }

            set
            {
                _petController = value;
            }
        }

        private PlayerCameraController _playerCamera = null;
        public PlayerCameraController PlayerCamera
        {
            get
            {
                return _playerCamera;
            }

            set
            {
                _playerCamera = value;
            }
        }

        private SceneManager _sceneManagerHost = null;
        public SceneManager SceneManagerHost
        {
            get { return _sceneManagerHost; }
            set
            {
                _sceneManagerHost = value;
            }
        }

        [Header("Checkpoint overrides")]
        public int overrideZoneID;
        public int overrideSceneID;
        public int overrideCheckpointID;

        [HideInInspector]
        public int totalScenes;

        [HideInInspector]
        public bool streaming;

        private bool _paused = false;
        public bool IsPaused
        {
            get { return _paused; }
            // Every assignment notifies the SoundManager, even when the value is unchanged; Update
            // only assigns on a change. Unpausing also resets the player's input.
            set
            {
                _paused = value;

                if (value)
                {
                    SoundManager.Instance.OnGamePaused();
                }
                else
                {
                    SoundManager.Instance.OnGameUnpaused();

                    if (_playerController)
                        _playerController.ResetInput(true);
                }
            }
        }

        [HideInInspector]
        public GameSessionLog sessionLog;

        public bool recordSession = true;

        List<SceneManager> _scenes = null;
        public List<SceneManager> Scenes { get { return _scenes; } }

        List<SceneLoader> _sceneLoaders = null;
        PlayerCheckpoint _currentCheckpoint = null;
        ResetSystem _resetSystem = null;

        bool _showReloadScreen = false;

        GAME_STAGE _gameStage = GAME_STAGE.INIT;
        public GAME_STAGE GameStage
        {
            get { return _gameStage; }
        }

        INPUT_TYPE _inputMode = INPUT_TYPE.NONE;
        public INPUT_TYPE InputMode
        {
            get { return _inputMode; }
        }

        public PlayerCheckpoint CurrentCheckpoint
        {
            get { return _currentCheckpoint; }
            // The value must not be null, since its spawn data is filled at once.
            set
            {
                bool hadCheckpoint = _currentCheckpoint != null;

                _currentCheckpoint = value;

                _currentCheckpoint.FillSpawnData(GameDataManager.Instance.SpawnData);

                // Saves only when an earlier checkpoint is replaced by one with sequence 0. The
                // first checkpoint assigned after Initialize never triggers a save.
                if (hadCheckpoint && _currentCheckpoint.checkpointSequence == 0)
                {
                    GameDataManager.SaveGameData();
                }

                // starting a new level
                if (_currentCheckpoint.mainCheckpoint == null)
                {
                    // updates the env at the beginning of a new map
                    EnvManager env = GetComponent<EnvManager>();
                    if (env)
                    {
                        env.ComputeStartTimeOfDay(_currentCheckpoint);
                    }
                }
            }
        }

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public ResetSystem ResetSystem
        {
            get
            {
                if (_resetSystem == null)
                {
                    _resetSystem = new ResetSystem();
                }

                return _resetSystem;
            }
        }

        public bool SpawnAtClosestCheckpoint(Vector3 pos)
        {
            return false;
        }

        void Initialize()
        {
            Debug.Log(Time.realtimeSinceStartup + " B L A C K    T H E    F A L L -----------------------------------------------------------------------------------------------------------------");

            _currentCheckpoint = null;
            _playerCamera = null;
            _playerController = null;
            _blackController = null;

            sessionLog = null;

            _showReloadScreen = false;

            // When both the variable container and the graph runtime exist, the container becomes
            // the graph runtime's global store and its variables are reset for the new session.
            VariableContainerComponent varsContainer = GetComponent<VariableContainerComponent>();
            if (varsContainer != null && GraphRuntimeManager.Instance != null)
            {
                GraphRuntimeManager.Instance.globalContainerComponent = varsContainer;

                varsContainer.varContainer.ResetVariables();
            }

            _gameStage = GAME_STAGE.INIT;

            Application.backgroundLoadingPriority = ThreadPriority.Low;

            Caching.CleanCache();
        }

        void Awake()
        {
            // Runs for every copy before the singleton check, so a duplicate also triggers the
            // unload and the garbage collection.
            Resources.UnloadUnusedAssets();
            System.GC.Collect();

            if (_instance == null)
            {
                _instance = this;

                DontDestroyOnLoad(this.gameObject);

                Initialize();
            }
            else if (_instance != this)
            {
                Destroy(this.gameObject);
            }
        }

        void Start()
        {
            LoadGameState();
        }

        /// <summary>
        /// Creates a log only when recordSession is set. FinishSession finishes it and clears the
        /// reference, so a second FinishSession call does nothing.
        /// </summary>
        public void InitializeSession()
        {
            if (recordSession)
            {
                sessionLog = new GameSessionLog();
            }
        }

        public void FinishSession()
        {
            if (sessionLog != null)
            {
                sessionLog.Finish();
                sessionLog = null;
            }
        }

        /// <summary>
        /// Does not check for duplicates; UnregisterScene removes one occurrence.
        /// </summary>
        public void RegisterScene(SceneManager sceneManager)
        {
            if (_scenes == null)
            {
                _scenes = new List<SceneManager>();
            }

            _scenes.Add(sceneManager);
        }

        public void UnregisterScene(SceneManager sceneManager)
        {
            if (_scenes != null)
            {
                _scenes.Remove(sceneManager);
            }
        }

        /// <summary>
        /// Linear search that returns the first scene whose zone and scene ids both match, or null
        /// when none does or no scene was ever registered.
        /// </summary>
        public SceneManager GetScene(int zoneID, int sceneID)
        {
            if (_scenes == null)
                return null;

            foreach (SceneManager sceneMgr in _scenes)
            {
                if (sceneMgr.zoneID == zoneID && sceneMgr.sceneID == sceneID)
                    return sceneMgr;
            }

            return null;
        }

        public SceneManager GetScene(UnityEngine.SceneManagement.Scene scene)
        {
            if (_scenes == null)
                return null;

            foreach (SceneManager sceneMgr in _scenes)
            {
                if (sceneMgr.gameObject.scene == scene)
                    return sceneMgr;
            }

            return null;
        }

        /// <summary>
        /// Same search over the loaders created by LoadScene.
        /// </summary>
        public SceneLoader GetSceneLoader(int zoneID, int sceneID)
        {
            if (_sceneLoaders == null)
                return null;

            foreach (SceneLoader loader in _sceneLoaders)
            {
                if (loader.zoneID == zoneID && loader.sceneID == sceneID)
                    return loader;
            }

            return null;
        }

        /// <summary>
        /// respawn selects the Scripts, Objects and Characters reset flags; without it,
        /// ResetGameState receives zero flags. Either way, every DestroyOnReset object is removed
        /// and the inventory is rebuilt from the checkpoint. Nothing happens while no checkpoint is
        /// set.
        /// </summary>
        private void ApplyCheckpointState(bool respawn)
        {
            if (_currentCheckpoint == null)
                return;

            // reset the state (arc, patterns, etc) but not the player
            ResetFlags resetFlags = 0;
                
            if (respawn)
                resetFlags = ResetFlags.Scripts | ResetFlags.Objects | ResetFlags.Characters;

            _currentCheckpoint.ResetGameState(resetFlags);

            // delete all items
            DestroyOnReset[] items = GameObject.FindObjectsOfType<DestroyOnReset>();

            foreach (DestroyOnReset i in items)
            {
                // Pooled items go back to the pool instead of being destroyed.
                if (i.isPooled)
                {
                    PrefabPoolManager.Release(i.gameObject);
                }
                else
                {
                    Destroy(i.gameObject);
                }
            }

            // The inventory is emptied and rebuilt from the checkpoint's list; null entries are
            // skipped and reported only in debug builds.
            PlayerController.ItemInventory.Clear();

            // add the items needed at this checkpoint
            if (_currentCheckpoint.playerItems != null)
            {
                foreach (GameObject item in _currentCheckpoint.playerItems)
                {
                    if (item)
                    {
                        PlayerController.ItemInventory.AddItem(item);
                    }
                    else
                    {
                        if (Debug.isDebugBuild)
                        {
                            Debug.LogError("The checkpoint named: " + _currentCheckpoint.checkpointName + " has a null player item!");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Order matters: the environment and the sound get their before hooks, then the player
        /// spawns, the camera resets, the checkpoint is told, and the environment gets its after
        /// hook.
        /// </summary>
        private void SpawnPlayer()
        {
            Debug.Log("Spawning player...");

            EnvManager env = GetComponent<EnvManager>();
            if (env)
            {
                env.OnBeforeRespawnPlayer();
            }

            if (SoundManager.Instance)
            {
                SoundManager.Instance.OnBeforeRespawnPlayer();
            }

            // respawn the player at checkpoint position
            PlayerController.Spawn();
            // From here on, BlackController returns the spawned player.
            _blackController = PlayerController;

            if (PlayerCamera)
            {
                PlayerCamera.OnResetCamera();
            }

            if (_currentCheckpoint)
            {
                _currentCheckpoint.PlayerSpawned();
            }

            if (env)
            {
                env.OnAfterRespawnPlayer();
            }
        }

        private void LoadGameState()
        {
            Debug.Log(Time.timeSinceLevelLoad + "  Load Game State ---------------------------------------------------------------------------");

            // sanity test == run from game scene
            if (streaming)
            {
                // A nonzero override zone replaces the saved start position before the game data
                // is read.
                if(overrideZoneID != 0)
                {
                    GameDataManager.SetGameStart(overrideZoneID, overrideSceneID);
                }

                GameDataManager.GetGameData();

                SpawnInfoData spawnInfoData = GameDataManager.Instance.SpawnData;

                // Loads the scene with autoLoadPrevious and activation on; the stage then waits
                // for a checkpoint to be assigned.
                var loader = LoadScene(spawnInfoData.ZoneID, spawnInfoData.SceneID, true, true);

                GraphRuntimeManager.Instance.FlushAsyncInit = true;

                _gameStage = GAME_STAGE.WAIT_FOR_CHECKPOINT;
            }
        }

        /// <summary>
        /// Returns the existing loader when one for the same ids is already registered, ignoring
        /// loadPrevious and activateScene. Otherwise it creates a GameObject named scene_z2s3 for
        /// zone 2 scene 3, configures a new SceneLoader on it, registers it and runs it.
        /// </summary>
        public SceneLoader LoadScene(int zoneID, int sceneID, bool loadPrevious = false, bool activateScene = true)
        {
            SceneLoader loader = GetSceneLoader(zoneID, sceneID);
            if (loader)
            {
                return loader;
            }

            GameObject loaderPrefab = new GameObject("scene_z" + zoneID.ToString() + "s" + sceneID.ToString());
            loaderPrefab.transform.position = Vector3.zero;
            loaderPrefab.transform.rotation = Quaternion.identity;

            loader = loaderPrefab.AddComponent<SceneLoader>();
            loader.zoneID = zoneID;
            loader.sceneID = sceneID;
            loader.autoLoadPrevious = loadPrevious;
            loader.ActivateScene = activateScene;

            if(_sceneLoaders == null)
            {
                _sceneLoaders = new List<SceneLoader>();
            }
            _sceneLoaders.Add(loader);

            loader.Run();

            return loader;
        }

        /// <summary>
        /// Does nothing when no loader exists for the ids. Otherwise the current checkpoint checks
        /// the pet teleport before the loader is unregistered and dropped.
        /// </summary>
        public void DropScene(int zoneID, int sceneID)
        {
            SceneLoader loader = GetSceneLoader(zoneID, sceneID);
            if (loader != null)
            {
                // clear the pet teleport zone
                _currentCheckpoint.CheckPetTeleport();

                _sceneLoaders.Remove(loader);
                
                loader.Drop();
            }
        }

        /// <summary>
        /// Sends the input mode back to NONE, so the next keypress or joystick move chooses it
        /// again in Update.
        /// </summary>
        public void ResetInput()
        {
            _inputMode = INPUT_TYPE.NONE;
        }

        void Update()
        {
            bool gameTextNeedsUpdate = false;

            // The first Return, Space, joystick move or submit picks the hint mode; after that it
            // follows the player controller's input type, once a player exists.
            if (_inputMode == INPUT_TYPE.NONE)
            {
                // Keyboard is tested first, so if both devices act in the same frame the keyboard
                // wins.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space) || (PlayerController && PlayerController.InputType == INPUT_TYPE.KEYBOARD))
                {
                    _inputMode = INPUT_TYPE.KEYBOARD;

                    gameTextNeedsUpdate = true;
                }
                else if (Input.GetAxis("HorizontalJoystick") != 0 || Input.GetButtonDown("JoystickSubmit") || (PlayerController && PlayerController.InputType == INPUT_TYPE.CONTROLLER))
                {
                    _inputMode = INPUT_TYPE.CONTROLLER;

                    gameTextNeedsUpdate = true;
                }
            }
            else if (PlayerController && PlayerController.InputType != _inputMode && PlayerController.InputType != INPUT_TYPE.NONE)
            {
                // Reached only when the player reports a device other than NONE that differs from
                // the current mode.
                _inputMode = PlayerController.InputType;

                gameTextNeedsUpdate = true;
            }

            // All hint messages switch to the new mode in the same frame it changed.
            if (gameTextNeedsUpdate)
            {
                HintMessage[] messages = GameObject.FindObjectsOfType<HintMessage>();
                foreach (HintMessage msg in messages)
                {
                    msg.ChangeMode();
                }
            }

            switch (_gameStage)
            {
                case GAME_STAGE.WAIT_FOR_CHECKPOINT:
                    
                    // Stays here until something assigns CurrentCheckpoint. The stage moves on
                    // before the state is applied, so spawning happens on the next frame.
                    if (_currentCheckpoint != null)
                    {
                        _gameStage = GAME_STAGE.SPAWN_PLAYER;

                        ApplyCheckpointState(false);

                        if (Debug.isDebugBuild)
                        {
                            // sanity check: if on Debug, skip to next checkpoint
                            if (_currentCheckpoint.sceneManager.AdvanceCurrentCheckpoint())
                            {
                                // In debug builds, if the scene manager advanced to another
                                // checkpoint, that checkpoint's state is applied as well.
                                ApplyCheckpointState(false);
                            }
                        }

                        // display all messages
                        HintMessage[] messages = GameObject.FindObjectsOfType<HintMessage>();
                        foreach (HintMessage msg in messages)
                        {
                            msg.ChangeMode();
                        }
                    }

                    break;

                case GAME_STAGE.SPAWN_PLAYER:
                    _gameStage = GAME_STAGE.RUNNING;

                    // Only a LOADING game is moved to RUNNING; any other GameDirector state is
                    // left alone.
                    if (GameDirector.State == GAME_STATES.LOADING)
                    {
                        GameDirector.State = GAME_STATES.RUNNING;
                    }

                    SpawnPlayer();

                    break;
            }

            // Pause is mirrored only once the stage is RUNNING; other GameDirector states leave
            // IsPaused unchanged.
            if (GameDirector.Instance)
            {
                switch (GameDirector.State)
                {
                    case GAME_STATES.PAUSED:
                        if (_gameStage == GAME_STAGE.RUNNING && IsPaused == false)
                        {
                            IsPaused = true;
                        }
                        break;

                    case GAME_STATES.RUNNING:
                        if (_gameStage == GAME_STAGE.RUNNING && IsPaused == true)
                        {
                            IsPaused = false;
                        }
                        break;

                }
            }
        }

        /// <summary>
        /// Unlike the staged path in Update, this resets pools and AI markers, applies a full
        /// checkpoint reset and respawns the player in one call.
        /// </summary>
        public void ReloadScene()
        {
            _showReloadScreen = false;

            PrefabPoolManager.Reset();

            AIMarkerManager.Reset();

            ApplyCheckpointState(true);
            SpawnPlayer();

            // reset all visual children of the player
            ResetCharacter.ResetChildGraphs(_playerController.gameObject);
        }
    }
}
