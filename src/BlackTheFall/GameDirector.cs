/*
 * Persistent singleton that holds the top-level game state and moves the game between the main
 * menu and gameplay. Start waits until AssetManager reports Ready and then loads the main menu
 * level. In non-debug builds with a loading screen assigned, that first load is started without
 * activation and Launch finishes it when the loading screen ends. MainMenu, NewGame and ResumeGame
 * are the static entry points. Each of them changes State through its setter, which raises
 * GameStateChanged with the old and the new value before storing the new one.
 */
using UnityEngine;
using System.Collections;
using System;
using BlackTheFall;
using UnityEngine.SceneManagement;

namespace BlackTheFall
{
    public class GameDirector : MonoBehaviour
    {
        public delegate void GameStateChangedHandler(GAME_STATES from, GAME_STATES to);

        private bool _activateMenu = false;

        public static event GameStateChangedHandler GameStateChanged;

        // instance
        private static GameDirector _instance;
        public static GameDirector Instance { get { return _instance; } }

        // instance members
        private GAME_STATES _state = GAME_STATES.NONE;
        /// <summary>
        /// Reads NONE while no instance exists. Assignments are ignored in that case and when the
        /// value equals the current state, so GameStateChanged fires only on a real change.
        /// Handlers that read State during the event still see the old value.
        /// </summary>
        public static GAME_STATES State
        {
            get
            {
                if (_instance != null)
                    return _instance._state;
                else
                    return GAME_STATES.NONE;
            }
            
            set
            {
                if (_instance != null && _instance._state != value)
                {
                    if (GameDirector.GameStateChanged != null)
                        GameDirector.GameStateChanged.Invoke(_instance._state, value);

                    _instance._state = value;
                }
            }
        }

        public static Guid GameSessionId = Guid.NewGuid();

        public LoadingScreen loadingScreen;

        // lifecycle
        void Awake()
        {
            // cursor hide
            Cursor.lockState = CursorLockMode.Confined;
            Cursor.visible = false;

            _state = GAME_STATES.NONE;

            // The first GameDirector to wake becomes the instance, survives scene loads and gets
            // the joystick and asset components; any later copy destroys its own GameObject.
            if (_instance == null)
            {
                _instance = this;

                DontDestroyOnLoad(this.gameObject);

                _instance.gameObject.AddComponent<JoystickUtility>();
                _instance.gameObject.AddComponent<AssetManager>();
            }
            else if (_instance != null)
            {
                Destroy(this.gameObject);
            }

            gameObject.AddComponent<SteamManager>();
            gameObject.AddComponent<SteamAchievements>();
        }

        // Use this for initialization
        void Start()
        {
            _activateMenu = true;

            if (loadingScreen != null)
            {
                // In non-debug builds the first menu load is made without activation, and Launch
                // completes it when the loading screen reports its end.
                if (!Debug.isDebugBuild) // This is to avoid black screens while in editor
                {
                    _activateMenu = false;
                    loadingScreen.OnScreenEndHandler += Launch;
                }
            }

            StartCoroutine(LaunchMainMenu());

            Flux.GraphRuntimeManager.Instance.ScanFluxTypes();
        }

        /// <summary>
        /// Completes the menu load that was started without activation; if _LoadMainMenu has
        /// already set MENU, the State assignment raises no event.
        /// </summary>
        private void Launch()
        {
            AssetManager.FinishLoadLevel("mainmenu");
            State = GAME_STATES.MENU;
        }

        IEnumerator LaunchMainMenu()
        {
            while (!AssetManager.Ready)
                yield return null;

            _LoadMainMenu();
        }

        void _CleanupGame()
        {
            SoundManager.Instance.FadeOutSound();

            // Expects GameManager.Instance to be set.
            Destroy(GameManager.Instance.gameObject);

            PrefabPoolManager.Clear();
        }

        void _LoadMainMenu()
        {
            Application.backgroundLoadingPriority = ThreadPriority.High;

            // The last argument is false only for the first load from Start when Launch is
            // registered. The flag is set back to true right after, so menu loads requested later
            // through MainMenu pass true.
            AssetManager.LoadLevelAsync("mainmenu", "mainmenu", false, _instance._activateMenu);

            State = GAME_STATES.MENU;

            _activateMenu = true;
        }

        IEnumerator WaitForMenu()
        {
            // StartCoroutine runs this part immediately, so a paused game is switched to MENU
            // before MainMenu returns, and further MainMenu calls exit early.
            if (State == GAME_STATES.PAUSED)
            {
                SoundManager.Instance.FadeOutSound();
                State = GAME_STATES.MENU;
            }

            SceneLoader.FlushStreaming();

            // Cleanup waits until no level load is in progress and scene streaming has stopped.
            while (State == GAME_STATES.LOADING || SceneLoader.isStreaming)
            {
                yield return null;
            }

            _LaunchMainMenu();
        }

        void _LaunchMainMenu()
        {
            _CleanupGame();
            _LoadMainMenu();
        }

        // static functions
        public static void MainMenu()
        {
            if (_instance == null)
            {
                Debug.LogError("Game Director is calling Main Menu with a NULL instance!");
                return;
            }

            if (State == GAME_STATES.MENU)
                return;
                
            _instance.StartCoroutine(_instance.WaitForMenu());
        }

        public static void NewGame(int zoneID = 1, int sceneID = 1)
        {
            // Stores the start zone and scene before the loader level is requested and State
            // becomes LOADING; GameManager moves State from LOADING to RUNNING when it spawns the
            // player.
            GameDataManager.SetGameStart(zoneID, sceneID);

            Application.backgroundLoadingPriority = ThreadPriority.High;

            AssetManager.LoadLevelAsync("loader", "loader", false, true);

            State = GAME_STATES.LOADING;

            SteamAchievements steamAchievements = _instance.GetComponent<SteamAchievements>();
            if (steamAchievements)
            {
                steamAchievements.ResetAchievements();
            }
        }

        public static void ResumeGame()
        {
            // Same sequence as NewGame, but with both ids zero and without resetting achievements.
            GameDataManager.SetGameStart(zoneID: 0, sceneID: 0);

            Application.backgroundLoadingPriority = ThreadPriority.High;

            AssetManager.LoadLevelAsync("loader", "loader", false, true);

            State = GAME_STATES.LOADING;
        }
    }
}
