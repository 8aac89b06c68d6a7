/*
 * A BlackController variant that sets its own ledge, turn, spline-rotation and movement tuning and
 * places the character on a spline when it spawns. Awake runs only _Awake_Common, and Start calls
 * Spawn. Spawn chooses a spline and a parameter on it, drops the character onto the ground below
 * that point with a downward raycast, and seeds the base class's spline tracking, rotation and
 * platform. It then resets ragdoll and animator unless a death effect is playing. Most other
 * overrides just forward to the base, and player proximity events are ignored.
 */
using Rewired;
using UnityEngine;

namespace BlackTheFall
{
    public class SentinelPlayerController : BlackController
    {
        public Spline spawnSpline;
        public Transform spawnSplinePos;

        protected override void Awake()
		{
            _Awake_Common();
		}

        protected override void SetupPerCharTypeConsts()
        {
            #region LEDGE

            // *** LEDGE ***
            _ledgeGoDownHangingFacing_startRotInterpolation = 0.55f;
            _ledgeHangingGoUp_startRotInterpolation = 0.9f;

            // Reuses the ledgeHangingHorizInputSensitivity field as this threshold instead of a
            // fixed number.
            _ledge_startHangingGoUpCollision = ledgeHangingHorizInputSensitivity;
            _ledge_startHangingGoDownFallCollision = 0.9f;
            _ledge_startHangingGoDownStillHanging = 0.4f;
            _ledge_startHangingGoDownWallCollision = 0.65f;

            _ledge_startClimbSmallCollision = 0.85f;
            _ledge_startClimbMediumCollision = 0.85f;

            #endregion

            #region TURN

            // *** TURN ***
            c_turnOnSpotDuration = 0.40f;
            c_turnInWalkDuration = 0.40f;
            c_turnInRunDuration = 0.533f;

            // Crouch
            c_turnInCrouchIdleDuration = 1.133f;
            c_turnInCrouchWalkDuration = 1.333f;

            // Interrupt angles
            c_idleTurnInterruptAngle = 75.0f;
            c_walkTurnInterruptAngle = 75.0f;
            // Running and crouched turns are interrupted at a smaller angle (35) than idle or
            // walking turns (75).
            c_runTurnInterruptAngle = 35.0f;

            // Crouch idle / walk
            c_crouchIdleInterruptAngle = 35.0f;
            c_crouchWalkInterruptAngle = 35.0f;

            #endregion

            // *** ROTATE ON SPLINE SPEED ***
            c_defaultSplineRotCorrectionSpeed = 140.0f;
            // The custom and default spline rotation correction speeds start equal, at 140.
            _customSplineRotCorrectionSpeed = 140.0f;            

            #region LEDGE_DOWN

            // *** LEDGE_DOWN ***
            ledgeGoDownPrepareDistance = 0.4f;

            #endregion

            // *** CHAR NON SYNCED LAYERS ***
            _nonSyncedLayers = new int[] { 0 };

            // *** MOVEMENT CONSTS ***
            //      Digital SPEED_INCREASE / SPEED_DECREASE
            c_digitalControlMovementSpeedIncreaseVelocity = 5f;
            // Digital and analog input, walking and running, all speed up and slow down at 5, so
            // neither input type nor gait changes how fast speed builds or falls.
            c_digitalControlMovementSpeedDecreaseVelocity = 5f;
            c_digitalControlMovementSpeedIncreaseVelocity_Run = 5f;
            c_digitalControlMovementSpeedDecreaseVelocity_Run = 5f;

            //      Analog SPEED_INCREASE / SPEED_DECREASE
            c_analogControlMovementSpeedIncreaseVelocity = 5f;
            c_analogControlMovementSpeedDecreaseVelocity = 5f;
            c_analogControlMovementSpeedIncreaseVelocity_Run = 5f;
            c_analogControlMovementSpeedDecreaseVelocity_Run = 5f;

            //      WALK_INITIAL
            _moveBackwardInsteadOfTurn = true;
            c_moveFromWallSpeed = 0.1f;

            //      RUN_INITIAL
            c_runAnimatorSpeedIncrease = 1f;

            //      Smoothness between character animator speed and character speed
            c_horizSpeedSmoothBasedOnAnimatorSpeed = 25.0f;
        }

        protected override void ResetCharState(bool onlyAnimator = false)
        {
            base.ResetCharState(onlyAnimator);
        }

        void Start()
        {
            Spawn();
        }

        public override void Spawn()
        {
            ResetCharState();

            // COMPUTE SPAWN POSITION ON CLOSEST SPLINE
			float spawnParam = 0.0f;

            // No spawn spline given, spawn character on the closest spline to its current position
            if (spawnSpline == null || spawnSplinePos == null)
            {
                // Without both spawnSpline and spawnSplinePos, every object tagged Spline is
                // tried, and the one whose closest point lies nearest the current position wins.
                // Tagged objects without a Spline component are skipped.
                GameObject[] spawnSplines = GameObject.FindGameObjectsWithTag("Spline");

                float closestDistance = float.MaxValue;

                foreach (var spawnSplineGO in spawnSplines)
                {
                    var currSpawnSpline = spawnSplineGO.GetComponent<Spline>();
                    if (!currSpawnSpline)
                    {
                        continue;
                    }

                    // The parameter is later multiplied by Length, so it is a 0–1 fraction along
                    // the spline; GetPositionOnSpline turns it back into a world point for the
                    // distance test.
                    float currSpawnParam = currSpawnSpline.GetClosestPointParam(transform.position, 5, 0.0f, 1.0f, c_fallingGroundCheckHeight);
                    Vector3 currSpawnSplinePoint = currSpawnSpline.GetPositionOnSpline(currSpawnParam);

                    float dist = Vector3.Distance(currSpawnSplinePoint, transform.position);
                    if (dist < closestDistance)
                    {
                        closestDistance = dist;
                        _currentSpline = currSpawnSpline;
                        spawnParam = currSpawnParam;
                    }
                }
            }
            else
            {
                _currentSpline = spawnSpline;
                // With an explicit spline, spawnSplinePos only chooses the point on it; the
                // character still lands on the spline, not at spawnSplinePos.
                spawnParam = _currentSpline.GetClosestPointParam(spawnSplinePos.position, 5, 0.0f, 1.0f, c_fallingGroundCheckHeight);
            }

            Vector3 spawnPoint = Vector3.zero;
            Quaternion spawnRot = Quaternion.identity;

            // If no spline was found, spawnPoint stays at the origin and the ground ray starts
            // from (0, 1, 0).
            if (_currentSpline)
            {
                spawnPoint = _currentSpline.GetPositionOnSpline(spawnParam);
                spawnRot = _currentSpline.GetOrientationOnSpline(spawnParam);

                _currentPreprocessSpline = (_currentSpline.GetComponent<PreprocessSpline>());
            }
            else
            {
                _charPos = Vector3.zero;
            }

            // COMPUTE HEIGHT
            _charPos = spawnPoint;

            // Casts straight down from one unit above the spline point, so ground lying slightly
            // above the spline is still found.
            Ray ray = new Ray(_charPos + Vector3.up, -Vector3.up);

            int layerMask = Physics.DefaultRaycastLayers;

            layerMask &= ~Utils.GetCharNonCollidableLayersMask();

            // Player, NPC, Pet and Debris layers are removed from the mask, so a body or debris
            // under the spawn point cannot be the hit.
            layerMask &= ~((1 << LayerMask.NameToLayer("Player")) |
                            (1 << LayerMask.NameToLayer("NPC")) |
                            (1 << LayerMask.NameToLayer("Pet")) |
                            (1 << LayerMask.NameToLayer("Debris")));

            RaycastHit hit = Utils.GetIntersectionPointRay(ray, layerMask, true, float.PositiveInfinity, false, 0x00FF0000);

            // *** MOVE CHARACTER TO SPAWN POSITION ***
            _MoveCharacter(hit.point + Vector3.up * c_fallingGroundCheckHeight);

            if (_currentSpline)
            {
                // Distance along the spline is the parameter times Length; for example, 0.25 on a
                // 40-unit spline gives 10. The same value seeds slot 0 of the previous and closest
                // distance arrays, so tracking starts from this spot.
                OnSetDistanceOnSpline(spawnParam * _currentSpline.Length, _charPos);

                _prevDistanceOnSplineSpline[0] = _currentSpline;
                _closestDistanceOnSpline[0] = (spawnParam * _currentSpline.Length);
                _prevPosOnSpline[0] = spawnParam;
            }

            //       ROT
			_RotateCharacter(GetCorrectedRotOnSpline(spawnRot));
			
			// ** MOVE THE CHARACTER **
            transform.position = _charPos;
            transform.rotation = _charRotation;

            // CURRENT PLATFORM
            _currPlatform = null;
            _currPlatformRigidbody = null;
            // Cleared first, so the platform comes only from the spawn ray's hit.
            _SetCurrentPlatform(hit);

			// DEATH STUFF
			bool deathEffectPlaying = false;
			// ActivateEffect with ALIVE returns whether an effect is playing. Only when none is
			// playing are the ragdoll switched off and the animator speed reset to 1 here.
			if (deathEffect)
			{
				deathEffectPlaying = deathEffect.ActivateEffect(CommonCharController.ANIM_DEATH.ALIVE, new Vector3(0.0f, 0.0f, 0.0f));
			}

			if (!deathEffectPlaying)
			{
				EnableRagdoll(false);

				// RESET ANIMATOR
				animator.speed = 1.0f;
			}
			
			_usePlayerInputFlags = 0x0;
        }

        protected override void RegisterEvents()
        {
            base.RegisterEvents();
        }

        protected override void UnregisterEvents()
        {
            base.UnregisterEvents();
        }

        protected override void Update()
        {
            base.Update();
        }

        protected override void OnRegisterInteraction()
        {
            base.OnRegisterInteraction();
        }

        protected override void OnUnregisterInteraction()
        {
            base.OnUnregisterInteraction();
        }

        /// <summary>
        /// Left empty, so proximity events do nothing for this character.
        /// </summary>
        protected override void PlayerProximityEventHandler(TRIGGER_TYPE trigger, PLAYER_PROXIMITY_COLLIDER colliderType, Transform collider)
        {
        }
    }
}
