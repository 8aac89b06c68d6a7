/*
 * Plays a one-time animation clip on a character's CommonCharController and fires End when the
 * clip exits or is stopped. The controller comes from the Character data port, and Play reads that
 * port itself if no controller is set yet. When a clipSet is assigned, its next clip is used
 * instead of the single clip. Stop ends the clip and fires End, while Abort ends it without firing
 * End.
 */
using UnityEngine;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Play clip", "AI", "0.7 0.8 1")]
    public class PlayClipNode : Node
    {
        // INPUTS
        [InputCommandPort("Play", "OnPlay")]
        CommandPort play;
        [InputCommandPort("Stop", "OnStop")]
        CommandPort stop;
        [InputCommandPort("Abort", "OnAbort")]
        CommandPort abort;

        [InputDataPort("Character", "OnChar")]
        GameObjectPort character;

        // OUTPUTS
        [OutputCommandPort("End")]
        CommandPort end;

        // VARIABLES
        public bool loop;
        public AnimationClip clip;
        public BlackTheFall.AnimationClipSet clipSet;
        public BlackTheFall.CommonCharController.EVENT_PRIORITY priority = BlackTheFall.CommonCharController.EVENT_PRIORITY.Normal;

        private BlackTheFall.CommonCharController _controller;

        protected override void _Init()
        {
            if (clip == null && clipSet == null) {
              NodeError("PlayClipNode has no clip!");
            }
        }

        protected override void _Reset()
        {
            _controller = null;
        }

        #region Play/Stop Methods

        void OnPlay()
        {
            // _Reset clears the controller, so the first Play after a reset reads the Character
            // port again.
            if(_controller == null)
                OnChar();

            // With no character or no controller on it, Play does nothing and End never fires.
            if (_controller)
            {
                AnimationClip tmpClip = clip;
                if (clipSet)
                {
                    tmpClip = clipSet.GetNextClip();
                }
                if (tmpClip)
                {
                    // The handler is removed before it is added, so repeated Play calls leave one
                    // subscription and End fires once per clip exit.
                    _controller.OnExitOneTimeEventHandler -= OnExitClip;
                    _controller.OnExitOneTimeEventHandler +=
                        new BlackTheFall.CommonCharController.OnExitOneTimeEvent(OnExitClip);
                    _controller.ApplyOneTimeEvent(tmpClip, (uint)priority, loop);
                }
            }
        }

        void OnExitClip()
        {
            if (_controller)
            {
                // The handler unsubscribes itself, so a later exit without a new Play does not
                // fire End again.
                _controller.OnExitOneTimeEventHandler -= OnExitClip;
                end.Activate();
            }
        }

        void OnStop()
        {
            if (_controller)
            {
                // The handler is detached before stopping, so End is fired only by this method and
                // not a second time through OnExitClip.
                _controller.OnExitOneTimeEventHandler -= OnExitClip;
                _controller.StopOneTimeEvent();
                end.Activate();
            }
        }

        void OnAbort()
        {
            if (_controller)
            {
                // Unlike Stop, Abort leaves End unfired.
                _controller.OnExitOneTimeEventHandler -= OnExitClip;
                _controller.StopOneTimeEvent();
            }
        }

        void OnChar()
        {
            if (character.Value)
            {
                _controller = character.Value.GetComponent<BlackTheFall.CommonCharController>();
            }
        }
        #endregion
    }
}
