/*
 * Drives the in-level menus and overlays. Start hooks the player-death and input events,
 * initialises the session and arms a one-time start menu. Update does nothing while GameDirector
 * is in MENU. Otherwise it shows that start menu once the game stage is RUNNING, runs an idle
 * timer that shows the trailer panel, and keeps the pause menu in step with GameManager.IsPaused.
 * The static ShowAutoSaveIcon and LoadingScreen run coroutines on the registered instance,
 * restarting any copy that is already running.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

namespace BlackTheFall
{
	public class SceneMenuController : MonoBehaviour
	{

		public UIPanel respawnMenu;
		public UIPanel pauseMenu;
		public UIPanel defaultMenu;
		public UIPanel startMenu;
		public UIPanel settingsMenu;
		public UIPanel bootPanel;
		public UIPanel fadeToMainMenu;

		public GameObject transitionScreen;

		[Space]
		public GameObject autoSaveIcon;
		public float autoSaveIconTimeout = 4f;

		[Space]
		public UIPanel	trailerPanel;
		public float	trailerTimeout = 60;

		[Space]
		public RawImage targetScreen;

		protected bool _waitForPlayer;
		protected bool _showTrailer;

		Coroutine _waitForTrailer;

		/// <summary>
		/// Set by any InputController event and cleared by Update when it handles the input.
		/// </summary>
		bool	_inputDetected;

		private static SceneMenuController _instance;

		public static SceneMenuController Instance
		{
			get
			{
				return _instance;
			}
		}


		void Awake()
		{
			_instance = this;
		}

		// Use this for initialization
		void Start()
		{
			GameManager.Instance.PlayerController.OnCharacterDeathHandler += OnDeathHandler;

			GameManager.Instance.InitializeSession();
		

			_waitForPlayer = true;

			InputController.InputEventHandler += InputDetected;
		}

		void InputDetected( InputController.E_INPUT_EVENTS currentEvent )
		{
			_inputDetected = true;
		}

		// Update is called once per frame
		void Update()
		{
			if ( GameDirector.State == GAME_STATES.MENU )
				return;

			// _waitForPlayer makes the start menu appear once, on the first frame the stage is
			// RUNNING.
			if (_waitForPlayer && GameManager.Instance)
			{
				if (GameManager.Instance.GameStage == GameManager.GAME_STAGE.RUNNING)
				{
				UIManager.Instance.HideCurrentPanel(true);
				UIManager.Instance.ShowPanelWithStack(startMenu, true);

				_waitForPlayer = false;
				}
			}

			if ( trailerPanel != null )
			{
				// Input either cancels a running countdown, which the next idle frame restarts
				// from zero, or closes a visible trailer and unpauses.
				if ( _inputDetected || Input.anyKeyDown ) 
				{
					_inputDetected = false;

					if ( _waitForTrailer != null ) 
					{
						StopCoroutine ( _waitForTrailer );
						_waitForTrailer = null;
					}
					else if ( _showTrailer )
					{
						UIManager.Instance.HideCurrentPanel(true);
						GameManager.Instance.IsPaused = false;
							
					

						_showTrailer = false;
					}
				}
				else if ( _waitForTrailer == null && !_showTrailer ) 
				{
					_waitForTrailer = StartCoroutine ( TrailerTimeout() );
				}
			}

			// While the trailer is up, the current panel is trailerPanel, so the pause it sets
			// does not bring up the pause menu.
			if (GameManager.Instance.IsPaused) {
				if (UIManager.Instance.currentPanel == defaultMenu || UIManager.Instance.currentPanel == respawnMenu) {
					UIManager.Instance.ShowPanel (pauseMenu);
				}
			} else if (UIManager.Instance.currentPanel == pauseMenu || UIManager.Instance.currentPanel == bootPanel) {				
				UIManager.Instance.HideCurrentPanel (true);
			}
		}

		IEnumerator TrailerTimeout()
		{
			// WaitForSeconds counts scaled time, so this countdown stalls while Time.timeScale is
			// zero.
			yield return new WaitForSeconds(trailerTimeout);

			_showTrailer = true;
			_waitForTrailer = null;

			UIManager.Instance.ShowPanel ( trailerPanel );
			GameManager.Instance.IsPaused = true;
		}

		void OnDeathHandler( CommonCharController controller)
		{
			if ( GameDirector.State == GAME_STATES.MENU )
				return;

			// The respawn menu appears one second after the death event, unless the game is in the
			// main menu.
			StartCoroutine( ShowRespawnMenu() );
		}

		IEnumerator ShowRespawnMenu()
		{
			yield return new WaitForSeconds(1.0f);

			UIManager.Instance.ShowPanel( respawnMenu );
		}

		public void RespawnPlayer()
		{
			// Invoke finds DelayedRespawn by name, so the string and the method name must stay the
			// same.
			Invoke("DelayedRespawn", 0.2f);
		}

		void DelayedRespawn()
		{
			GameManager.Instance.ReloadScene();
		}

		public void PauseMenu()
		{
			GameDirector.State = GAME_STATES.PAUSED;
		}

		public void QuitMenu()
		{
			if (!MainMenuController.GameStartSanityCheck())
				return;
			
			UIManager.Instance.ShowPanel(fadeToMainMenu);

			if (GameManager.Instance.sessionLog != null)
				GameManager.Instance.sessionLog.Finish();

			GameDirector.MainMenu();

		}

		public void ResumeGame()
		{
			if (!MainMenuController.GameStartSanityCheck())
				return;
			
			GameDirector.State = GAME_STATES.RUNNING;


		}

		public void ChangeGamma( Slider slider ) {
			if (Application.isPlaying)
			{
				if ( GammaCorrection.Instance ) {
					GammaCorrection.Instance.Gamma = slider.value;
				}

				GameDataManager.Instance.PlayerSettings.GammaValue = slider.value;
			}
		}

		public void ChangeSound( Slider slider ) {
			if (Application.isPlaying)
			{
				if ( SoundManager.Instance ) {
					SoundManager.Instance.SetMasterVolume( slider.value );
				}

				GameDataManager.Instance.PlayerSettings.SoundVolume = slider.value;
			}
		}

		public void ChangeVibration( Slider slider ) {
			if (Application.isPlaying)
			{
				GameDataManager.Instance.PlayerSettings.VibrationValue = slider.value / slider.maxValue;

				if ( JoystickUtility.Instance ) {
					JoystickUtility.Instance.TimedVibration( 0.8f, 0.15f );
				}
			}
		}

		//------------------------------------------------------------------
		// Save settings
		//------------------------------------------------------------------
		public void SaveSettings()
		{
			if (Application.isPlaying)
			{
				GameDataManager.SaveGameSettings();
			}
		}


		//------------------------------------------------------------------
		// Auto-save icon
		//------------------------------------------------------------------
		public static void ShowAutoSaveIcon()
		{
			if (_instance == null)
				return;

			// The string overload of StopCoroutine stops only coroutines started by name, so both
			// calls must keep the string form; restarting resets the icon's timeout.
			_instance.StopCoroutine("ShowAutoSaveIconRoutine");
			_instance.StartCoroutine("ShowAutoSaveIconRoutine");
		}

		public IEnumerator ShowAutoSaveIconRoutine()
		{
			if (autoSaveIcon)
			{
				autoSaveIcon.SetActive(true);
			}
			// Real time, so the timeout still runs when Time.timeScale is zero.
			yield return new WaitForSecondsRealtime(autoSaveIconTimeout);
			if (_instance && autoSaveIcon)
			{
				autoSaveIcon.SetActive(false);
			}
		}


		//------------------------------------------------------------------
		// Called by GameDirector
		//------------------------------------------------------------------
		public static void LoadingScreen(bool show)
		{
			if (Instance != null && Instance.transitionScreen != null)
			{
				Instance.StopCoroutine("LoadingScreenRoutine");
				Instance.StartCoroutine("LoadingScreenRoutine", show);
			}
		}

		private IEnumerator LoadingScreenRoutine(bool show)
		{
			if (show)
			{
				transitionScreen.SetActive(true);
			}

			// Needs a CanvasGroup on transitionScreen; GetComponent returns null without one.
			CanvasGroup cg = transitionScreen.GetComponent<CanvasGroup>();
			float fadeTime = 0.5f;
			float time = 0;
			// Alpha moves linearly over 0.5 s of scaled time: 0.2 s into a show gives 0.4, and 0.2
			// s into a hide gives 0.6. A fade always starts from 0 or 1, not from the current
			// alpha.
			while (time < fadeTime)
			{
				float a = time / fadeTime;
				a = show ? a : 1 - a;
				cg.alpha = a;
				time += Time.deltaTime;
				yield return null;
			}
			// The loop exits with alpha short of its target, so the final value is set exactly
			// here.
			cg.alpha = show ? 1f : 0f;
			if (!show)
			{
				transitionScreen.SetActive(false);
			}
		}
	}
}
