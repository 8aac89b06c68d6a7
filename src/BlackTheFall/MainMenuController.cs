/*
 * Runs the title menu: it keeps the Resume and Chapters buttons, or the New Game button, in step
 * with whether save data exists, and it starts play. NewGame and Resume only prepare the launch
 * and record a pending LaunchOp. Preparing means showing the loading panel, forcing a garbage
 * collection and fading to the "NoSound" mixer snapshot. The next Update while the state is MENU
 * unregisters the save-data callback and calls GameDirector. Slider handlers apply gamma, volume
 * and vibration at once and write them into PlayerSettings, which SaveSettings persists.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Audio;

namespace BlackTheFall
{
	public class MainMenuController : MonoBehaviour
	{
		//==================================================================
		// ENUM
		//==================================================================
		private enum LaunchOp
		{
			/// <summary>
			/// Means no launch is pending; Start sets it, and Update returns to it after each
			/// launch.
			/// </summary>
			IDLE,
			NEW_GAME,
			RESUME_GAME
		}

		/// <summary>
		/// Update acts only in MENU; Awake and ShowMainMenu are what set it here.
		/// </summary>
		private enum MENU_STATE
		{
			NONE,
			ENGAGING,
			MENU
		}

		//==================================================================

		[Space]
		public MainMenuButtonController resumeButtonController;
		public MainMenuButtonController chaptersButtonController;
		public MainMenuButtonController newGameButtonController;
		public MainMenuButtonController quitButtonController;

		[Space]
		public UIPanel menuPanel;
		public UIPanel loadingPanel;
		public UIPanel noUserPanel;
		public UIPanel bootPanel;
		public UIPanel overwritePanel;
		public UIPanel chaptersPanel;
		public UIPanel waitPanel;
		public ChaptersScreenController chaptersPanelController;
		
		[Space]
		public AudioMixer audioMixer;
		public UISlider soundVolumeSlider;
		public UISlider gammaValueSlider;
		public UISlider vibrationValueSlider;
		public UISlider resolutionSlider;

		[Space]
		public GameObject userInfo;

		public UIInputModule inputModule;

		[Space]
		public RawImage targetScreen;
		
		private static MainMenuController _instance;
		private bool _settings;
		private AssetBundleLoadOperation _levelOp;
		private AsyncOperation _asyncOp;
		private LaunchOp _op;
		private MENU_STATE _state;


		//==================================================================
		// GETTERS / SETTERS
		//==================================================================
		public static MainMenuController Instance
		{
			get
			{
				return _instance;
			}
		}


		//==================================================================
		// FUNCTIONS
		//==================================================================
		//------------------------------------------------------------------
		// called by Unity
		//------------------------------------------------------------------
		private void Awake()
		{
			_instance = this;

			// Until a launch unregisters it, a change in the save data toggles the resume buttons.
			GameDataManager.RegisterDataCallback(GameDataStatusCallback);

			// Time.timeScale is global, so a slowed or stopped time scale left from gameplay would
			// otherwise carry into the menu.
			Time.timeScale = 1f;

			// Passes false so Awake sets the buttons and the panel's default selection without
			// changing the EventSystem selection.
			SetResumeButtons((GameDataManager.GameDataExists() == true) ? true : false, false);

			
			_state = MENU_STATE.MENU;
	
			waitPanel.gameObject.SetActive( false );
		}

		private void Start()
		{
			_op = LaunchOp.IDLE;
		}

		private void Update()
		{
			if (_state != MENU_STATE.MENU)
				return;

			// Clearing _op after the call keeps the same launch from firing again on the next
			// frame.
			if (_op == LaunchOp.NEW_GAME)
			{
				// Unregistered before leaving the menu, so save-data changes during the launch no
				// longer reach these buttons.
				UnregisterCallbacks();
				GameDirector.NewGame(1, 1);
				_op = LaunchOp.IDLE;
			}
			else if (_op == LaunchOp.RESUME_GAME)
			{
				UnregisterCallbacks();
				GameDirector.ResumeGame();
				_op = LaunchOp.IDLE;
			}
		}


		//------------------------------------------------------------------
		// Main menu action
		//------------------------------------------------------------------
		public void NewGame()
		{
			// GameStartSanityCheck as written always returns true, so this guard never stops the
			// call.
			if (!GameStartSanityCheck())
				return;

			// A second press while the same launch is still pending is ignored.
			if (_op == LaunchOp.NEW_GAME)
				return;

			UIManager.Instance.ShowPanel(loadingPanel);

			if (SceneLoadOverride.Instance != null)
				SceneLoadOverride.Instance.showMenu = false;

			// Forces a full collection and blocks until pending finalizers have run, before the
			// new scene starts loading.
			System.GC.Collect();
			System.GC.WaitForPendingFinalizers();
			

			if (audioMixer)
			{
				// FindSnapshot returns null when the mixer has no snapshot of that name, and then
				// the fade is skipped.
				AudioMixerSnapshot sn = audioMixer.FindSnapshot("NoSound");
				if (sn)
				{
					sn.TransitionTo(1.0f);
				}
			}

			// Only records the request; Update performs it, so the launch happens outside this UI
			// callback.
			_op = LaunchOp.NEW_GAME;
		}


		public void Resume()
		{
			if (!GameStartSanityCheck())
				return;

			if (_op == LaunchOp.RESUME_GAME)
				return;

			UIManager.Instance.ShowPanel(loadingPanel);

			if (SceneLoadOverride.Instance != null)
				SceneLoadOverride.Instance.showMenu = false;

			System.GC.Collect();
			System.GC.WaitForPendingFinalizers();
			

			if (audioMixer)
			{
				AudioMixerSnapshot sn = audioMixer.FindSnapshot("NoSound");
				if (sn)
				{
					sn.TransitionTo(1.0f);
				}
			}

			_op = LaunchOp.RESUME_GAME;
		}


		public void OnChaptersSelected()
		{
			if ( UIManager.Instance.currentPanel != chaptersPanel ) 
			{
				chaptersPanelController.Show();
			}
		}


		//------------------------------------------------------------------
		// called by BTN
		//------------------------------------------------------------------
		public void QuitGame()
		{
			Application.Quit();

		}


		//------------------------------------------------------------------
		// called by UI sliders (onValueChanged event)
		//------------------------------------------------------------------
		public void ChangeGamma(Slider slider)
		{
			if (Application.isPlaying)
			{
				if (GammaCorrection.Instance)
				{
					GammaCorrection.Instance.Gamma = slider.value;
				}

				GameDataManager.Instance.PlayerSettings.GammaValue = slider.value;
			}
		}


		public void ChangeSound(Slider slider)
		{
			if (Application.isPlaying)
			{
				AudioListener.volume = slider.value;
				GameDataManager.Instance.PlayerSettings.SoundVolume = slider.value;
			}
		}


		public void ChangeVibration(Slider slider)
		{
			if (Application.isPlaying)
			{
				// Stored as a fraction of the slider's range: a value of 3 on a slider with
				// maxValue 10 saves 0.3.
				GameDataManager.Instance.PlayerSettings.VibrationValue = slider.value / slider.maxValue;

				if (JoystickUtility.Instance)
				{
					JoystickUtility.Instance.TimedVibration(0.7f, 0.15f);
				}
			}
		}


		public void ShowMainMenu()
		{
			UIManager.Instance.ShowPanelWithStack(menuPanel, false);
			_state = MENU_STATE.MENU;
		}


		public void SaveSettings()
		{
			if (Application.isPlaying)
			{
				// The slider handlers only assign PlayerSettings fields; this is the call here
				// that saves them.
				GameDataManager.SaveGameSettings();
			}
		}


		//------------------------------------------------------------------
		// Main menu about to close
		//------------------------------------------------------------------
		public void UnregisterCallbacks()
		{
			// unregister callback -> no longer important for us
			GameDataManager.UnregisterDataCallback(GameDataStatusCallback);

		}


		public static bool GameStartSanityCheck()
		{
			return true;
		}


		/// <summary>
		/// With save data, Resume and Chapters are enabled and New Game is disabled, and the
		/// reverse without it. The default selection follows the enabled primary button, and so
		/// does the current selection if asked.
		/// </summary>
		private void SetResumeButtons(bool resumeAvailable, bool autoSelectButton = true)
		{
			if (autoSelectButton)
				UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);

			resumeButtonController.ToggleButton(resumeAvailable);
			chaptersButtonController.ToggleButton(resumeAvailable);
			newGameButtonController.ToggleButton(!resumeAvailable);

			menuPanel.defaultSelected = resumeAvailable ? resumeButtonController.gameObject : newGameButtonController.gameObject;

			if (autoSelectButton)
			{
				GameObject go = resumeAvailable ? resumeButtonController.gameObject : newGameButtonController.gameObject;
				if (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != go)
					menuPanel.SelectItem(go);
			}
		}


		//------------------------------------------------------------------
		// called by Unity
		//------------------------------------------------------------------
		private void OnApplicationFocus(bool hasFocus)
		{
			if (audioMixer == null)
				return;

			// Gaining focus fades to the "MainMenu" snapshot in 0.2 s, and losing it fades to
			// "NoSound" in 0.1 s; missing snapshots are skipped.
			if (hasFocus)
			{
				AudioMixerSnapshot sn = audioMixer.FindSnapshot("MainMenu");
				if (sn)
				{
					sn.TransitionTo(0.2f);
				}
			}
			else
			{
				AudioMixerSnapshot sn = audioMixer.FindSnapshot("NoSound");
				if (sn)
				{
					sn.TransitionTo(0.1f);
				}
			}
		}


		//------------------------------------------------------------------
		// called by various callbacks
		//------------------------------------------------------------------
		private void GameDataStatusCallback(bool dataStatus)
		{
			// Called by GameDataManager while registered; unlike the call in Awake, this one also
			// moves the EventSystem selection to the enabled button.
			SetResumeButtons(dataStatus);
		}

		
	}
}
