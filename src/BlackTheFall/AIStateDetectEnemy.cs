/*
 * Lets a pet take the first live character seen on one sensor as its enemy, as long as that
 * character is not its selection master. It stores the enemy in the brain's "Enemy" marker and
 * starts a countdown that switches the brain to annoyedState. The enemy is dropped when its marker
 * leaves the sensor before annoyance, when it dies, when the pet is selected or when it folds. The
 * last three also end annoyance, and selection or unfolding then rescans the sensor. Most members
 * rely on the controller and marker list set in OnEnter.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace BlackTheFall
{
    //  This action  starts a timer when a marker is detected by a sensor. If the marker is still there when
    //  the timer run off then the animal gets annoyed
    public class AIStateDetectEnemy : AIState
    {
        public AISensor         detectSensor;                       // What sensor use to detect the enemy
        public AIState          annoyedState;                       // Annoyed state of the animal

        /// <summary>
        /// Seconds from setting an enemy until annoyance; with the default 4, an enemy still held
        /// after 4 s switches the brain to annoyedState.
        /// </summary>
        public float			detectTimer			= 4.0f;			//	Delay before getting annoyed when enemy detected on sensor	

        PetController           _controller;                        //  The animal
        Coroutine               _getAnnoyed;                        //  Timer before getting annoyed
        List<AIMarker>          _markers;                           //  Helper array for all markers on detectSensor
        CommonCharController    _enemyController;                   //  Enemy controller class
        /// <summary>
        /// Last fold state seen by CheckFoldState; each poll compares against it so work only
        /// happens on a change.
        /// </summary>
        bool                    _foldState;                         //  Track fold state  

        public override bool OnAddMarker(AIMarker marker, AISensor sensor)
        {
            // A folded or already annoyed pet takes no new enemy.
            if(_controller.IsFolded() || brain.State == annoyedState)
                return false;

            // Only one enemy at a time: a marker is considered only while no "Enemy" marker is
            // set.
            if (sensor == detectSensor && brain.GetMarker("Enemy") == null
                    && marker.owner != null)
            {
                CommonCharController controller = marker.owner.GetComponent<CommonCharController>();

                // The selection master and dead characters never become enemies.
                if (controller != null && controller != _controller.SelectionMaster && !controller.IsDead())
                {
                    SetEnemy(marker);
                    return true;
                }
            }

            return false;
        }

        // Mark as removed
        public override void OnRemoveMarker(AIMarker marker, AISensor sensor)
        {
            if (sensor == detectSensor)
            {
                AIMarker enemyMarker = brain.GetMarker("Enemy");

                // Once annoyed, the enemy is kept even after leaving the sensor; then only death,
                // selection or folding clear it.
                if (enemyMarker != null && marker == enemyMarker && brain.State != annoyedState)
                {
                    SetEnemy(null);
                }
            }
        }

        // Change enemy (marker == null to unset enemy)
        void SetEnemy(AIMarker marker)
        {
            // Unsubscribing from the previous enemy first keeps death events of an old enemy from
            // reaching this state.
            if(_enemyController != null)
            {
                _enemyController.OnCharacterDeathHandler -= OnCharacterDeath;
            }

            if (marker != null)
            {
                brain.Signal("EnemySet");
                _enemyController = marker.owner.GetComponent<CommonCharController>();
                _enemyController.OnCharacterDeathHandler += OnCharacterDeath;

                // A running timer is kept, so switching from one enemy to another does not restart
                // the countdown.
                if (_getAnnoyed == null)
                {
                    _getAnnoyed = StartCoroutine(GetAnnoyed());
                }
                
                brain.SetMarker(marker, "Enemy");
                _controller.SetEnemy(marker.WaypointTransform);
            }
            else
            {
                brain.Signal("EnemyLost");
                _enemyController = null;
                // Stopping the timer here is what prevents annoyance when the enemy leaves in
                // time.
                if (_getAnnoyed != null)
                {
                    StopCoroutine(_getAnnoyed);
                    _getAnnoyed = null;
                }
                

                brain.SetMarker(null, "Enemy");
                _controller.SetEnemy(null);
            }
        }

        IEnumerator GetAnnoyed()
        {
            yield return new WaitForSeconds(detectTimer);

            // Cleared before changing state so a later SetEnemy can start a fresh timer.
            _getAnnoyed = null;
            brain.State = annoyedState;
        }

        void OnCharacterDeath(CommonCharController controller)
        {
            // Annoyance ends with the enemy's death; any other brain state is left as it is.
            if(brain.State == annoyedState)
            {
                brain.State = null;
            }

            SetEnemy(null);
        }

        void CharEventCallback(CommonCharController.E_CHAR_EVENT_CALLBACK callback)
        {
            // Break if enemy selected
            if(callback == CommonCharController.E_CHAR_EVENT_CALLBACK.Selected)
            {
                if(brain.State == annoyedState)
                {
                    brain.State = null;
                }
                SetEnemy(null);
                CheckForEnemies();
            }
        }

        void CheckForEnemies()
        {
            // An existing enemy is kept; a rescan only happens when none is set.
            if (_enemyController != null)
                    return;

            if (_controller.SelectionMaster != null)
            {
                // The list is reused across scans and refilled from the sensor's current markers;
                // the first qualifying one wins.
                _markers.Clear();
                _markers.AddRange(brain.GetMarkers(detectSensor));

                for (int i = 0, c = _markers.Count; i < c; ++i)
                {
                    AIMarker marker = _markers[i];

                    if (marker.owner != null)
                    {
                        CommonCharController charController = marker.owner.GetComponent<CommonCharController>();

                        // Dead characters are skipped here, as in OnAddMarker.
                        if (charController != null && charController != _controller.SelectionMaster && !charController.IsDead())
                        {
                            SetEnemy(marker);
                            break;
                        }
                    }
                }
            }
        }

        void CheckFoldState()
        {
            // Polled every 0.1 s from OnEnter; folding drops annoyance and the enemy, unfolding
            // looks for one among markers already on the sensor.
            if(_controller.IsFolded() != _foldState)
            {
                _foldState = _controller.IsFolded();
                    
                if(_foldState)
                {
                    if(brain.State == annoyedState)
                    {
                        brain.State = null;
                    }
                    SetEnemy(null);
                }
                else
                {
                    CheckForEnemies();
                }
                
            }
        }

        // Init values
        public override void OnEnter()
        {
            _markers = new List<AIMarker>();
            _controller = brain.controller as PetController;
            _controller.CharEventCallbackHandler += CharEventCallback;
            // Invoked by name, so this string must match the CheckFoldState method name.
            InvokeRepeating("CheckFoldState", 0.1f, 0.1f);
        }

        // Reset state values
        // Needed because this state is cached by the animal
        public override void ResetState(bool force)
        {
            // force is ignored and true passed on; clearing the enemy also stops the timer and
            // removes the death handler.
            base.ResetState(true);
            _foldState = false;
            SetEnemy(null);
        }
    }
}
