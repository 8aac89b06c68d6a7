/*
 * Drives a menu panel through an Animator (IsOpen, FastOpen and fast or slow triggers) and a
 * CanvasGroup that gates input. Setting IsOpen performs the open or close side effects: pausing
 * time and the player controller, selecting the default item, switching mixer snapshots, setting
 * Rewired joystick menu sensitivity, and playing or stopping a movie texture. Update defers the
 * open message until the CanvasGroup alpha passes 0.95. While this panel is UIManager's current
 * panel and visible, Update forwards the first player's button presses to the key commands.
 */
using Rewired;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;
using System;


namespace BlackTheFall
{
    public class UIPanel : MonoBehaviour
    {
        #region Properties
        private Animator _animator;
        /// <summary>
        /// Looked up lazily, so IsOpen and Awake work in either order.
        /// </summary>
        private Animator myAnimator
        {
            get
            {
                if (this._animator == null) this._animator = base.GetComponent<Animator>();
                return this._animator;
            }
        }

        private CanvasGroup _canvasGroup;
        private CanvasGroup myCanvasGroup
        {
            get
            {
                if (this._canvasGroup == null)
                    this._canvasGroup = base.GetComponent<CanvasGroup>();
                return this._canvasGroup;
            }
        }

        public bool IsOpen
        {
            get
            {
                // Reads back the Animator bool, so it reflects the last value written, not how far
                // the fade has progressed.
                return this.myAnimator.GetBool("IsOpen");
            }
            set
            {
                // A speed trigger and FastOpen are set before IsOpen, so the animator sees them
                // when it transitions.
                if (this.noFadeInOut)
                    myAnimator.SetTrigger("FastAnimation");
                else
                    myAnimator.SetTrigger("SlowAnimation");

                this.myAnimator.SetBool("FastOpen", this.fastOpen);

                myAnimator.SetBool("IsOpen", value);

                if (value)
                {
                    _waitToActivate = true;

                    myCanvasGroup.blocksRaycasts = true;
                    myCanvasGroup.interactable = true;

                    // Opening with pauseGame stops time and disables the player controller;
                    // closing with the same flag restores both.
                    if (pauseGame)
                    {
                        GameManager.Instance.PlayerController.enabled = false;
                        Time.timeScale = 0f;
                    }


                    SelectItem(defaultSelected);
                    

                    // The message waits for Update to see the panel visible.
                    if (messageObject)
                        _runMessage = true;

                    

                    // The default screen restores the snapshot it cached when it closed, then
                    // clears the cache so later opens don't reapply it. Other panels switch to
                    // their own snapshot immediately through SoundManager, or over 0.5 s without
                    // it.
                    if (isDefaultScreen)
                    {
                        if (_cachedMixerSnapshot)
                        {
                            if (SoundManager.Instance)
                                SoundManager.Instance.SetMixerSnapshot(_cachedMixerSnapshot, 0.2f);
                            else
                                _cachedMixerSnapshot.TransitionTo(0.5f);

                            _cachedMixerSnapshot = null;
                        }
                    }
                    else if (mixerSnapshot)
                    {
                        if (SoundManager.Instance)
                            SoundManager.Instance.SetMixerSnapshot(mixerSnapshot, 0f);
                        else
                            mixerSnapshot.TransitionTo(0.5f);
                    }


                    SetSensitivity();
                    

                    RawImage movieScreen = this.GetComponent<RawImage>();

                    if (movieScreen != null)
                    {
                        MovieTexture movie = movieScreen.texture as MovieTexture;

                        if (movie)
                        {
                            movie.loop = true;
                            movie.Play();
                        }
                    }
                }
                else
                {
                    _waitToActivate = false;

                    if (pauseGame)
                    {
                        GameManager.Instance.PlayerController.enabled = true;
                        Time.timeScale = 1f;
                    }

                    RawImage movieScreen = this.GetComponent<RawImage>();

                    if (movieScreen != null)
                    {
                        MovieTexture movie = movieScreen.texture as MovieTexture;

                        if(movie && movie.isPlaying)
                            movie.Stop();
                    }

                    // Deselects the current control so its highlight doesn't remain on a hidden
                    // panel.
                    if (EventSystem.current.currentSelectedGameObject)
                    {
                        Selectable selectable = EventSystem.current.currentSelectedGameObject.GetComponent<Selectable>();
                        
                        if (selectable)
                        {
                            selectable.OnDeselect(null);
                            EventSystem.current.SetSelectedGameObject(null);
                        }
                    }

                    myCanvasGroup.blocksRaycasts = false;
                    myCanvasGroup.interactable = false;

                    // Caches the active snapshot only if none is cached, so repeated closes keep
                    // the first one until the panel reopens.
                    if (isDefaultScreen && _cachedMixerSnapshot == null && SoundManager.Instance)
                        _cachedMixerSnapshot = SoundManager.Instance.CurrentMixerSnapshot;
                }
            }
        }


        public void SelectItem(GameObject item)
        {
            // A null defaultSelected leaves the current selection unchanged.
            if (item == null) return;

            EventSystem.current.SetSelectedGameObject(item, null);
        }

        /// <summary>
        /// These must match the Input Behavior names in Rewired, or SetSensitivity logs an error.
        /// </summary>
        private const string horizInputBehaviour = "Axis Key Menu Horizontal";
        private const string vertInputBehaviour = "Axis Key Menu Vertical";

        [Range(0.3f, 1f)]
        public float joystickSensitivityHorizontal = 1f;

        [Range(0.3f, 1f)]
        public float joystickSensitivityVertical = 1f;
        #endregion

        #region Fields

        public float speed = 1f;

        public bool noFadeInOut;
        public bool fastOpen;
        public bool pauseGame;
        public bool hideCursor;

        public GameObject defaultSelected;

        public UIPanel nextPanel;

        public GameObject messageObject;

        public string messageName;

        public List<PanelKeyCommand> commands;

        public AudioMixerSnapshot mixerSnapshot;

        [Space]
        public bool isDefaultScreen;

        private AudioMixerSnapshot _cachedMixerSnapshot;
        #endregion

        #region MonoBehaviour

        private bool _runMessage;
        private bool _waitToActivate;

        private void Awake()
        {
            // The panel starts non-interactive and ignores raycasts until opened.
            myCanvasGroup.blocksRaycasts = myCanvasGroup.interactable = false;

            RectTransform childRT = base.GetComponent<RectTransform>();
            childRT.anchoredPosition = Vector2.zero;

            this.myAnimator.speed = this.speed;

            _runMessage = false;
        }

        private void Update()
        {
            if (_runMessage && IsVisible())
            {
                messageObject.SendMessage(messageName, SendMessageOptions.DontRequireReceiver);
                _runMessage = false;
            }

            if (UIManager.Instance.currentPanel == this && commands.Count > 0 && IsVisible())
            {
                // Only player 0 is polled, and every command whose button went down this frame
                // fires, in list order.
                for (int i = 0, l = commands.Count; i < l; ++i)
                {
                    PanelKeyCommand command = commands[i];

                    if (ReInput.players.Players[0].GetButtonDown(command.buttonName))
                        {
                            command.messageObject.SendMessage(command.messageName, SendMessageOptions.DontRequireReceiver);
                        }
                }
            }

            if (_waitToActivate && IsVisible()) _waitToActivate = false;
        }

        /// <summary>
        /// Alpha above 0.95 counts as fully faded in.
        /// </summary>
        public bool IsVisible()
        {
            return myCanvasGroup.alpha > 0.95f;
        }

        /// <summary>
        /// Applies both sensitivities to every player that has both behaviors, and logs an error
        /// only when no player has them.
        /// </summary>
        private void SetSensitivity()
        {
            bool success = false;
            for (int i = 0; i < ReInput.players.allPlayerCount; ++i)
            {
                if (ReInput.mapping.GetInputBehavior(i, horizInputBehaviour) != null 
                    && ReInput.mapping.GetInputBehavior(i, vertInputBehaviour) != null)
                {
                    ReInput.mapping.GetInputBehavior(i, horizInputBehaviour).joystickAxisSensitivity = joystickSensitivityHorizontal;
                    ReInput.mapping.GetInputBehavior(i, vertInputBehaviour).joystickAxisSensitivity = joystickSensitivityVertical;

                    success = true;
                }
            }

            if (!success)
                Debug.LogError("UIPanel ERROR : Sensitivity could not be set! Check ReInput Behavours names in Rewired Editor vs const strings in UIPanel.cs");
        }

        #endregion
    }
}
