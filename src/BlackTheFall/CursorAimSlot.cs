/*
 * Runs cursor-driven aiming for the player character, from the moment aiming is switched on to the
 * moment it is switched off. Update reads input to switch aiming on or off. AimCheck then builds a
 * ray, either through the cursor or, when only the player or camera moved, through the last aim
 * point. It intersects that ray with a vertical plane through the character and the scene to
 * choose an aim target and focus collider, sets AimFactor, and triggers a turn when aiming behind.
 * LateUpdate moves aimTarget toward pivot plus offset, points the item at it, and places four
 * animated cursors by validity and warning state. PrepareToActivate blends the AimIK weight in and
 * then activates the item, while the inactive branch of Update blends it out. Controller turn
 * events defer activation requested mid-turn.
 */
using UnityEngine;
using System.Collections;
using Rewired;

namespace BlackTheFall
{
    public class CursorAimSlot : AimSlot
    {
        /// <summary>
        /// Degrees between the spline facing direction and the aim direction above which AimCheck
        /// flips the character around; the default 92 means the aim must be slightly behind the
        /// character.
        /// </summary>
        public float turnAngle = 92f;
        /// <summary>
        /// Height above the character position at which the aim pivot sits; all aim offsets and the
        /// proximity check are measured from that pivot.
        /// </summary>
        public float pivotOffset = 1.5f;
        /// <summary>
        /// Lerp rate per second used in LateUpdate to pull aimTarget toward its goal during normal
        /// cursor movement.
        /// </summary>
        public float cursorFollowSpeed = 1f;
        /// <summary>
        /// Faster follow rate used when the cursor point is inside proximityThreshsold or a cursor
        /// reset is pending.
        /// </summary>
        public float proximityFollowSpeed = 5f;
        /// <summary>
        /// Minimum distance from the pivot for the aim point; closer points are pushed out to 95
        /// percent of it, so the default 2 yields 1.9.
        /// </summary>
        public float proximityThreshsold = 2f;
        /// <summary>
        /// Cursor-position distance the cursor must travel from the stored sticky point before a
        /// sticky slot updates its aim again.
        /// </summary>
        public float stickyThreshold = 5f;
        /// <summary>
        /// When set, a joystick axis can start aiming and the Deactivate button can end it.
        /// </summary>
        public bool activateOnAxis = true;
        /// <summary>
        /// Cursor prefabs; Start instantiates each one that is assigned and keeps its
        /// AnimatedCursor component.
        /// </summary>
        public GameObject invalidCursor;
        public GameObject validCursor;
        public GameObject selectedCursor;
        public GameObject warningCursor;
        public float deactivateTime = 1.5f;
        public float targetStickSpeed = 5f;
        public float clickZoomDuration = 0.2f;
        public float clickZoomScale = 1.5f;

        /// <summary>
        /// AimIK on the controller; its weight is blended in by PrepareToActivate and back out by
        /// the inactive branch of Update.
        /// </summary>
        private RootMotion.FinalIK.AimIK _aimIK = null;
        /// <summary>
        /// Authored full AimIK weight read in Start, used as the blend target because
        /// PrepareToActivate zeroes the live value.
        /// </summary>
        private float _aimIKWeight = 0f;
        private bool _pickTarget = false;
        private bool _pickTargetCheck;
        private bool _blendActivate = false;
        private float _startTime = 0f;
        /// <summary>
        /// Set when AimCheck starts a turn itself; while set, the end-turn event does not fire a
        /// deferred activation.
        /// </summary>
        private bool _playerTurning = false;
        /// <summary>
        /// Signed elevation of the aim direction in degrees, normalised to 0 to 360 and fed to
        /// AimFactor.
        /// </summary>
        private float _angle = 0f;
        private float _originHeight = 0f;
        /// <summary>
        /// Aim pivot, facing and right vectors; _aimRight is the normal of the vertical aim plane
        /// through the character.
        /// </summary>
        private Vector3 _aimPivot = Vector3.zero;
        private Vector3 _aimForward;
        private Vector3 _aimRight;
        private Vector3 _currentAimTarget = Vector3.zero;
        private float _targetFollowSpeed;
        /// <summary>
        /// Aim target relative to the pivot; LateUpdate rebuilds the goal as pivot plus offset so
        /// the aim moves with the character.
        /// </summary>
        private Vector3 _currentAimOffset = Vector3.zero;
        /// <summary>
        /// Character position when aiming last ended; _Activate resets the cursor if the character
        /// has since moved more than 0.5.
        /// </summary>
        private Vector3 _lastPlayerPos = Vector3.zero;
        /// <summary>
        /// Player and camera positions at the last movement snapshot, compared by DetectMovement.
        /// </summary>
        private Vector3 _lastCursorPlayerPos = Vector3.zero;
        private Vector3 _lastCursorCameraPos = Vector3.zero;
        /// <summary>
        /// True between the controller's begin-turn and end-turn events; activation requested in
        /// that window is deferred.
        /// </summary>
        private bool _turnActive = false;
        /// <summary>
        /// Activation requested during a turn, consumed by _OnCharacterEndTurn.
        /// </summary>
        private bool _activateAfterTurn = false;
        /// <summary>
        /// IsActive at the end of the previous Update, used to run cleanup once on the frame aiming
        /// drops.
        /// </summary>
        private bool _lastActive = false;
        private bool _trackAimTarget = false;
        private float _sensScale = 0f;
        /// <summary>
        /// Cursor position that sticky mode measures stickyThreshold against.
        /// </summary>
        private Vector3 _stickyCursorPos = Vector3.zero;
        /// <summary>
        /// Per-frame flag in AimCheck; cleared when neither the cursor nor the player or camera
        /// moved enough to recompute the aim.
        /// </summary>
        private bool _updateAngle;
        private LineRenderer _dottedLine = null;
        private Vector3 _cursorPos = Vector3.zero;
        /// <summary>
        /// Screen projection of aimTarget computed in LateUpdate, with z zeroed.
        /// </summary>
        private Vector3 _idleCursorPos = Vector3.zero;
        private Vector3 _validCursorPos = Vector3.zero;
        private Collider _lastValidCollider = null;
        private bool _interpolateCursor = false;
        private AnimatedCursor _invalidCursor = null;
        private AnimatedCursor _validCursor = null;
        private AnimatedCursor _selectedCursor = null;
        private AnimatedCursor _warningCursor = null;
        /// <summary>
        /// Colours read from the instantiated prefabs so tinting with the warning colour can be
        /// undone.
        /// </summary>
        private Color _warningColor;
        private Color _validColor;
        private Color _invalidColor;
        /// <summary>
        /// One-shot request from Select, consumed by LateUpdate to zoom all cursors once.
        /// </summary>
        private bool _zoomCursors = false;
        /// <summary>
        /// Forces the next activation or aim update to recentre the cursor in front of the
        /// character.
        /// </summary>
        private bool _resetCursor = false;
        /// <summary>
        /// Makes the hide-all-cursors pass in LateUpdate run once per inactive period instead of
        /// every frame.
        /// </summary>
        private bool _cursorUpdated = false;
        /// <summary>
        /// True when this frame's aim came from player or camera movement rather than cursor input;
        /// it changes how the ray is built, how aimTarget moves and whether off-screen ends aiming.
        /// </summary>
        private bool _cursorChangedFromMovement = false;
        private Rect _screenCheckRect;

        void Start()
        {
            // Turn events feed _turnActive and the deferred-activation path.
            controller.OnBeginTurnHandler += _OnCharacterStartTurn;
            controller.OnEndTurnHandler += _OnCharacterEndTurn;
            _aimIK = controller.GetComponent<RootMotion.FinalIK.AimIK>();
            // Captured before PrepareToActivate sets the weight to zero.
            _aimIKWeight = _aimIK.solver.IKPositionWeight;

            _angle = 0f;
            _useMouse = true;
            _pickTarget = false;
            _pickTargetCheck = true;
            _blendActivate = false;
            _playerTurning = false;
            _turnActive = false;
            _activateAfterTurn = false;
            _targetFollowSpeed = cursorFollowSpeed;
            _stickyCursorPos = Vector3.zero;
            _updateAngle = true;
            _lastValidCollider = null;
            _interpolateCursor = false;

            _dottedLine = GetComponent<LineRenderer>();
            // Detaching makes aimTarget a free world-space point, so only LateUpdate and the
            // activation code move it.
            aimTarget.parent = null;
            _lastPlayerPos = controller.GetCharPos();

            // Each cursor prefab is optional here, and a colour is stored only for the invalid,
            // valid and warning cursors.
            if (invalidCursor)
            {
                _invalidCursor = (Instantiate(invalidCursor) as GameObject).GetComponent<AnimatedCursor>();
                _invalidColor = _invalidCursor.color;
            }
            if (validCursor)
            {
                _validCursor = (Instantiate(validCursor) as GameObject).GetComponent<AnimatedCursor>();
                _validColor = _validCursor.color;
            }
            if (selectedCursor)
            {
                _selectedCursor = (Instantiate(selectedCursor) as GameObject).GetComponent<AnimatedCursor>();
            }
            if (warningCursor)
            {
                _warningCursor = (Instantiate(warningCursor) as GameObject).GetComponent<AnimatedCursor>();
                _warningColor = _warningCursor.color;
            }

            // In this class the item is activated at the end of PrepareToActivate.
            autoActivateItem = false;
            _screenCheckRect = BTFCamera.pixelRect;
        }

        public override bool Sticky
        {
            get
            {
                return base.Sticky;
            }
            set
            {
                // The anchor is recorded only on a false-to-true change, so setting true again
                // keeps the original reference point.
                if (value)
                {
                    if (!_sticky)
                    {
                        _stickyCursorPos = InputController.Instance.CursorPos;
                    }
                }

                _sticky = value;
            }
        }

        /// <summary>
        /// Public activation path; unlike _Activate it takes the facing from the controller
        /// transform and always recentres the aim target when input is in use.
        /// </summary>
        public override void Activate(bool value)
        {
            IsActive = value;
            _cursorUpdated = false;

            if (IsActive)
            {
                CancelInvoke("_Deactivate");
                controller.UpdateAnimator();
                _aimPivot = controller.GetCharPos() + Vector3.up * pivotOffset;
                _aimForward = controller.transform.forward;
                // The negated cross product of forward and up gives the right vector: forward
                // (0,0,1) yields Cross = (-1,0,0), negated to (1,0,0).
                _aimRight = -Vector3.Cross(_aimForward, Vector3.up).normalized;
                _lastCursorPlayerPos = controller.GetCharPos();
                _lastCursorCameraPos = GameManager.Instance.PlayerCamera.transform.position;

                if (_useInput)
                {
                    //reset aim target
                    aimTarget.transform.position = _aimPivot + _aimForward * 2f;

                    Vector3 aimTargetScreenPoint;
                    BTFCamera.WorldToScreenPoint(aimTarget.transform.position, out aimTargetScreenPoint);

                    InputController.Instance.CursorPos = aimTargetScreenPoint;
                }

                // Stopping first restarts the blend instead of running two blends side by side.
                StopCoroutine("PrepareToActivate");
                StartCoroutine("PrepareToActivate");
            }
            else
            {
                // Hides the cursor and records the position used by the 0.5 distance check in
                // _Activate.
                InputController.Instance.CursorActive = false;
                _lastPlayerPos = controller.GetCharPos();
            }
        }

        public override void Reset(CharacterItemSlot.E_ITEM_RESET_MODES mode)
        {
            base.Reset(mode);
            // The next activation recentres the cursor, and clearing the turn flag stops a pending
            // turn from deferring activation.
            _resetCursor = true;
            _turnActive = false;
        }

        private void _OnCharacterStartTurn()
        {
            _turnActive = true;
        }

        private void _OnCharacterEndTurn()
        {
            // Deferred activation fires only when aiming was requested during a turn that AimCheck
            // did not start itself.
            if (!_playerTurning && !IsActive && _activateAfterTurn)
            {
                _activateAfterTurn = false;
                IsActive = true;
                _Activate();
            }

            _playerTurning = false;
            _turnActive = false;
        }

        private void _Activate()
        {
            CancelInvoke("_Deactivate");
            SplineCharController charController = controller as SplineCharController;
            _aimPivot = controller.GetCharPos() + Vector3.up * pivotOffset;
            // Facing comes from the spline orientation, which is the same direction AimCheck
            // compares against when deciding to turn.
            _aimForward = charController.GetCharOrientation() * Vector3.forward;
            _aimRight = -Vector3.Cross(_aimForward, Vector3.up).normalized;

            // Moving more than 0.5 units since aiming ended makes the old cursor position stale,
            // so a recentre is forced.
            if (Vector3.Distance(_lastPlayerPos, controller.GetCharPos()) > 0.5f)
            {
                _resetCursor = true;
            }

            _lastCursorPlayerPos = controller.GetCharPos();
            _lastCursorCameraPos = GameManager.Instance.PlayerCamera.transform.position;

            if (_useInput)
            {
                // Also recentres when the old aim target lies behind this slot relative to the new
                // facing, for example after the character turned around.
                if (_resetCursor || Vector3.Dot((aimTarget.transform.position - transform.position).normalized, _aimForward) < 0f)
                {
                    //reset aim target
                    aimTarget.transform.position = _aimPivot + _aimForward * 2f;
                    // The offset is reset together with the target, or LateUpdate would pull
                    // aimTarget back toward the old offset.
                    _currentAimOffset = _aimForward * 2f;

                    Vector3 aimTargetScreenPoint;
                    BTFCamera.WorldToScreenPoint(aimTarget.transform.position, out aimTargetScreenPoint);

                    InputController.Instance.CursorPos = aimTargetScreenPoint;
                    _idleCursorPos = aimTargetScreenPoint;
                    _resetCursor = false;
                }
            }

            StopCoroutine("PrepareToActivate");
            StartCoroutine("PrepareToActivate");
            // Lets LateUpdate run its hide pass again after this activation ends.
            _cursorUpdated = false;
        }

        private void _Deactivate()
        {
            IsActive = false;
            InputController.Instance.CursorActive = false;
            _lastValidCollider = null;
            _interpolateCursor = false;
            _cursorUpdated = false;
            _lastPlayerPos = controller.GetCharPos();
            _cursorChangedFromMovement = false;
        }

        /// <summary>
        /// Returns true when the player or camera moved more than 0.1 since the last snapshot. The
        /// snapshot updates only then, so slow drift builds up until it passes the threshold.
        /// </summary>
        private bool DetectMovement()
        {
            Vector3 playerPos = controller.GetCharPos();
            Vector3 cameraPos = GameManager.Instance.PlayerCamera.transform.position;
            
            if (Vector3.Distance(_lastCursorPlayerPos, playerPos) > 0.1f || Vector3.Distance(_lastCursorCameraPos, cameraPos) > 0.1f)
            {
                _lastCursorPlayerPos = playerPos;
                _lastCursorCameraPos = cameraPos;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Per-frame aim solve, called at the end of Update after activation state has settled for
        /// the frame.
        /// </summary>
        private void AimCheck()
        {
            if (_currentItem == null)
            {
                return;
            }

            if (controller.IsDead())
            {
                IsActive = false;
                return;
            }

            if (IsActive)
            {
                _aimPivot = controller.GetCharPos() + Vector3.up * pivotOffset;
                _updateAngle = true;
                _cursorChangedFromMovement = false;
                Camera.main.ResetProjectionMatrix();

                // In sticky mode, cursor moves within stickyThreshold of the anchor freeze the
                // aim, and a larger move sets a new anchor and lets the update through.
                if (Sticky)
                {
                    if (Vector3.Magnitude(InputController.Instance.CursorPos - _stickyCursorPos) > stickyThreshold)
                    {
                        _stickyCursorPos = InputController.Instance.CursorPos;
                    }
                    else
                    {
                        _updateAngle = false;
                    }
                }

                // With no cursor input, the aim is recomputed only if the player or camera moved;
                // in that case the ray is aimed at the previous world aim point.
                if (!InputController.Instance.CursorPosChanged)
                {
                    if (DetectMovement())
                    {
                        _cursorChangedFromMovement = true;
                    }
                    else
                    {
                        _updateAngle = false;
                    }
                }

                if (_updateAngle)
                {
                    Vector3 cameraPos = Camera.main.transform.position;
                    // Default ray from the camera through pivot plus offset, so the aim holds its
                    // place relative to the character when only movement changed.
                    Ray mouseRay = new Ray(cameraPos, (_aimPivot + _currentAimOffset) - cameraPos);

                    if (!_cursorChangedFromMovement)
                    {
                        BTFCamera.ScreenPointToRay(InputController.Instance.CursorPos, out mouseRay);
                    }

                    // Vertical plane through the character containing its facing direction; the
                    // cursor ray is projected onto it to get an aim point when nothing better is
                    // hit.
                    Plane aimPlane = new Plane(_aimRight, controller.GetCharPos());
                    float distance = 0f;
                    Vector3 aimTargetPos = Vector3.zero;
                    Vector3 planePoint = Vector3.zero;
                    float followSpeed = cursorFollowSpeed;

                    // If the ray misses the plane, planePoint stays at the world origin, and the
                    // distance check below uses that.
                    if (aimPlane.Raycast(mouseRay, out distance))
                    {
                        planePoint = mouseRay.GetPoint(distance);

                        // An aim point exactly at pivot height is lifted by 0.1.
                        if (planePoint.y == _aimPivot.y)
                        {
                            planePoint.y += 0.1f;
                        }
                        aimTargetPos = planePoint;
                    }

                    distance = Vector3.Distance(planePoint, _aimPivot);

                    //converge to desired angle
                    if (distance < proximityThreshsold || _resetCursor) //reduce jitter around point
                    {
                        _resetCursor = false;
                        _targetFollowSpeed = proximityFollowSpeed;
                        aimTargetPos = _aimPivot + (planePoint - _aimPivot).normalized * (proximityThreshsold * 0.95f);

                        Vector3 aimTargetScreenPoint;
                        BTFCamera.WorldToScreenPoint(aimTargetPos, out aimTargetScreenPoint);
                        InputController.Instance.CursorPos = aimTargetScreenPoint;
                        BTFCamera.ScreenPointToRay(InputController.Instance.CursorPos, out mouseRay);
                        followSpeed = proximityFollowSpeed;
                    }

                    // Focus is cleared every update and set again only when the hit below
                    // qualifies.
                    _currentItem.FocusCollider = null;
                    int layerMask = (1 << Utils.c_layer_DesignatorTargets) | (1 << Utils.c_layer_DesignatorFocus) | (1 << Utils.c_layer_NPCSelect) | (1 << Utils.c_layer_Floor) | (1 << Utils.c_layer_CharPhysics);
                    // Paired with OnEndIgnore after the raycast; no return lies between the two
                    // calls.
                    DesignatorTarget.OnBeginIgnore(GameManager.Instance.PlayerController);

                    //raycast with cursor ray
                    RaycastHit hitInfo;
                    if (Physics.Raycast(mouseRay, out hitInfo, Camera.main.farClipPlane, layerMask) == true)
                    {
                        //ray hit something, now set aim target position
                        aimTargetPos = hitInfo.point;
                        Collider coll = hitInfo.collider;

                        // Floor and character-physics hits count only on surfaces within 45
                        // degrees of up; steeper hits keep the raw point but no focus.
                        if (hitInfo.collider.gameObject.layer == Utils.c_layer_Floor || hitInfo.collider.gameObject.layer == Utils.c_layer_CharPhysics)
                        {
                            //floor
                            if (Vector3.Angle(hitInfo.normal, Vector3.up) < 45f)
                            {
                                if (DynamicNavSurface.GetComponent(hitInfo.collider.gameObject) != null)
                                {
                                    //dynamic floor, only move on top of area
                                    if (Physics.CheckSphere(hitInfo.point, 1f, 1 << Utils.c_layer_DesignatorArea))
                                    {
                                        aimTargetPos = hitInfo.point;
                                        _currentItem.FocusCollider = coll;
                                    }
                                }
                                else
                                {
                                    UnityEngine.AI.NavMeshHit navHit = new UnityEngine.AI.NavMeshHit();
                                    // Elsewhere, the nearest NavMesh point within 1 unit is
                                    // compared with the hit horizontally, since its y is replaced,
                                    // and must lie within 0.5.
                                    if (UnityEngine.AI.NavMesh.SamplePosition(hitInfo.point, out navHit, 1f, UnityEngine.AI.NavMesh.AllAreas))
                                    {
                                        Vector3 navPoint = navHit.position;
                                        navPoint.y = hitInfo.point.y;

                                        if (Vector3.Magnitude(navPoint - hitInfo.point) < 0.5)
                                        {
                                            aimTargetPos = hitInfo.point;
                                            _currentItem.FocusCollider = coll;
                                        }
                                    }
                                }
                            }
                        }
                        else if (hitInfo.collider.gameObject.layer == Utils.c_layer_DesignatorTargets || hitInfo.collider.gameObject.layer == Utils.c_layer_DesignatorFocus || hitInfo.collider.gameObject.layer == Utils.c_layer_NPCSelect)
                        {
                            // When the hit face points back along the ray, within 45 degrees, the
                            // point is shifted along the ray by its distance from the bounds
                            // centre along the normal.
                            if (Vector3.Angle(hitInfo.normal, -mouseRay.direction) < 45f)
                            {
                                //recalculate hit point so that it is on top of target, since the collider may be slightly behind
                                //this is mostly for small targets
                                float offset = Vector3.Dot(hitInfo.point - hitInfo.collider.bounds.center, hitInfo.normal);
                                aimTargetPos = hitInfo.point + offset * mouseRay.direction;
                            }
                            // Designator and NPC hits always set focus, whatever the angle.
                            _currentItem.FocusCollider = coll;
                        }
                    }

                    DesignatorTarget.OnEndIgnore();
                    _currentAimTarget = aimTargetPos;
                    _targetFollowSpeed = followSpeed;
                    // Horizontal component of the aim direction; the angle between it and the full
                    // direction is the elevation.
                    Vector3 currentAimDir = _currentAimTarget - _aimPivot;
                    currentAimDir.y = 0f;
                    currentAimDir.Normalize();

                    _currentAimOffset = _currentAimTarget - _aimPivot;
                    Vector3 currentAimTargetDir = _currentAimOffset.normalized;
                    _angle = Vector3.Angle(currentAimTargetDir, currentAimDir);
                    // The elevation is signed by the vertical component and then wrapped, because
                    // C# % keeps the sign: -30 becomes 330.
                    _angle = _angle * Mathf.Sign(Vector3.Dot(currentAimTargetDir.normalized, Vector3.up));
                    _angle = ((_angle % 360.0f) + 360.0f) % 360.0f;

                    // Maps the sine of the elevation to 0 through 1: horizontal gives 0.5,
                    // straight up 1, and 30 degrees down (330) gives sin = -0.5, so 0.25.
                    controller.AimFactor = Mathf.Clamp((Mathf.Sin(_angle * Mathf.Deg2Rad) + 1f)/2f,0f,1f);

                    SplineCharController charController = controller as SplineCharController;
                    Vector3 facingDir = charController.GetCharOrientation() * Vector3.forward;
                    float forwardToAimAngle = Vector3.Angle(_currentAimTarget - _aimPivot, facingDir);

                    // The character is flipped only when no turn is already running and the aim
                    // lies beyond turnAngle from the spline facing.
                    if (!_turnActive && forwardToAimAngle > turnAngle)
                    {
                        _playerTurning = true;

                        if (fastTurn)
                        {
                            // Fast turns set the reversed facing directly; otherwise Move with
                            // zero speed and the reversed direction is used.
                            charController.SetFacingDirection(-charController.FacingDirection, 700f, 10000f);
                        }
                        else
                        {
                            charController.Move(-charController.FacingDirection, 0f, false);
                        }
                    }
                }
                else
                {
                    // Without an update the current aim target is taken from where aimTarget
                    // already is.
                    _currentAimTarget = aimTarget.transform.position;
                    controller.AimFactor = controller.AimFactor;
                }
            }
        }

        void Update()
        {
            // With no item, or when dead, every cursor is hidden and the rest of the frame is
            // skipped, including AimCheck.
            if (_currentItem == null)
            {
                _validCursor.Show(false);
                _invalidCursor.Show(false);
                _selectedCursor.Show(false);
                _warningCursor.Show(false);
                return;
            }

            if (controller.IsDead())
            {
                IsActive = false;
                _validCursor.Show(false);
                _invalidCursor.Show(false);
                _selectedCursor.Show(false);
                _warningCursor.Show(false);
                return;
            }

            if (!IsActive)
            {
                // While inactive, the AimIK weight fades out over activateTime from _startTime,
                // and the component is disabled once it reaches zero.
                if (_aimIK)
                {
                    if (_aimIK.solver.IKPositionWeight != 0f)
                    {
                        float lerpAmount = Mathf.Lerp(0f, 1f, (Time.time - _startTime) / activateTime);
                        _aimIK.solver.IKPositionWeight = (1f - lerpAmount) * _aimIKWeight;
                    }
                    else
                    {
                        _aimIK.enabled = false;
                    }

                    // Releases the look-at only if it still points at this slot's aim target.
                    if (controller.GetLookAtTarget() == aimTarget.gameObject)
                    {
                        controller.SetLookAtTarget(null, 5f, 180f, (uint)CommonCharController.LOOKAT_PRIORITY.High, false, true, 0f, false, false);
                    }
                }

                bool activate = false;

                // Resuming after an interrupt reactivates straight away, without any button press.
                if (_resumeAfterInterrupt)
                {
                    IsActive = true;
                    _resumeAfterInterrupt = false;
                }
                else if (InputController.IsInputEnabled() && GameManager.Instance.PlayerController.InputFlags != CommonCharController.E_INPUT_FLAGS.NONE)
                {
                    if (InputController.Instance.PlayerInput.GetButtonDown("Activate"))
                    {
                        activate = true;
                        _useMouse = true;
                    }

                    // Axis activation counts only when the joystick was the last active controller
                    // type, and it switches the slot off mouse mode.
                    if (activateOnAxis && InputController.Instance.JoyAxis != Vector2.zero && ReInput.controllers.GetLastActiveControllerType() == ControllerType.Joystick)
                    {
                        activate = true;
                        _useMouse = false;
                    }
                }

                // Activation is blocked while interrupted; during a turn it is stored in
                // _activateAfterTurn for the end-turn event instead.
                if (!_interrupted && (IsActive || activate))
                {
                    if (_turnActive)
                    {
                        _activateAfterTurn = true;
                    }
                    else
                    {
                        if (activate)
                        {
                            IsActive = true;
                        }

                        _Activate();
                    }
                }
                else if (_lastActive)
                {
                    InputController.Instance.CursorActive = false;
                    _lastValidCollider = null;
                    _interpolateCursor = false;
                    _cursorUpdated = false;
                    _lastPlayerPos = controller.GetCharPos();
                }
            }
            else
            {
                // Select uses the item and asks LateUpdate to zoom the cursors.
                if (InputController.Instance.PlayerInput.GetButtonDown("Select"))
                {
                    _currentItem.Use();
                    _zoomCursors = true;
                }

                // Activate toggles aiming off; the Deactivate button also ends it, but only when
                // activateOnAxis is set.
                if (InputController.Instance.PlayerInput.GetButtonDown("Activate") || ( activateOnAxis && InputController.Instance.PlayerInput.GetButtonDown("Deactivate") ) )
                {
                    _Deactivate();
                }
            }

            // Recorded before AimCheck, so a slot activated this frame solves its aim in the same
            // frame.
            _lastActive = IsActive;
            AimCheck();
        }

        void LateUpdate()
        {
            // The dotted line is switched off at the start of every LateUpdate.
            if (_dottedLine != null)
            {
                _dottedLine.enabled = false;
            }

            if (_currentItem == null)
            {
                return;
            }

            // Cursor visuals run only once PrepareToActivate has finished and turned the cursor
            // on.
            if (IsActive && InputController.Instance.CursorActive)
            {
                Vector3 currentTargetPos = _aimPivot + _currentAimOffset;

                // Movement-driven aim snaps so the target stays locked to the character;
                // cursor-driven aim eases in at _targetFollowSpeed times deltaTime, about 1.6
                // percent per frame at speed 1 and 60 fps.
                if (_cursorChangedFromMovement)
                {
                    aimTarget.position = currentTargetPos;
                }
                else
                {
                    aimTarget.position = Vector3.Lerp(aimTarget.position, currentTargetPos, _targetFollowSpeed * Time.deltaTime);
                }

                Camera.main.ResetProjectionMatrix();
                BTFCamera.WorldToScreenPoint(aimTarget.position, out _idleCursorPos);
                _idleCursorPos.z = 0f;
                _screenCheckRect = BTFCamera.pixelRect;

                // deactivate aiming if the pos is off screen
                if (_cursorChangedFromMovement && !_screenCheckRect.Contains(_idleCursorPos))
                {
                    _Deactivate();
                    _resetCursor = true;
                    return;
                }

                _currentItem.transform.LookAt(aimTarget);

                _cursorPos = _idleCursorPos;

                // After movement, the input cursor is moved onto the target's projection so the
                // two stay together.
                if (_cursorChangedFromMovement)
                {
                    InputController.Instance.CursorPos = _cursorPos;
                }

                bool isValid = false;
                Vector3 hitPos;
                // The aim is valid only when the item has a valid collider and reports a hit
                // target.
                if (_currentItem.ValidCollider && _currentItem.GetHitTarget(out hitPos))
                {
                    isValid = true;
                }

                // A warning replaces the valid colour on both the valid and selected cursors.
                Color validColor = _validColor;

                if (_currentItem.HasWarning)
                {
                    validColor = _warningColor;
                }

                _validCursor.color = validColor;
                _validCursor.SetPosition(_cursorPos, true);
                // Exactly one of the valid and invalid cursors is shown while active.
                _validCursor.Show(IsActive && isValid);

                _invalidCursor.color = _currentItem.HasWarning ? _warningColor : _invalidColor;
                _invalidCursor.SetPosition(_cursorPos, true);
                _invalidCursor.Show(IsActive && !isValid);

                _selectedCursor.color = validColor;
                _selectedCursor.SetPosition(_cursorPos, true);
                _selectedCursor.Show(IsActive && controller.SelectionChild != null);

                _warningCursor.SetPosition(_cursorPos, true);
                _warningCursor.Show(IsActive && _currentItem.HasWarning);

                // The zoom request is consumed on the first frame that cursors are drawn.
                if (_zoomCursors)
                {
                    _validCursor.Zoom(clickZoomDuration, clickZoomScale);
                    _invalidCursor.Zoom(clickZoomDuration, clickZoomScale);
                    _selectedCursor.Zoom(clickZoomDuration, clickZoomScale);
                    _warningCursor.Zoom(clickZoomDuration, clickZoomScale);
                    _zoomCursors = false;
                }
            }
            else if (!_cursorUpdated)
            {
                _cursorUpdated = true;

                if (_validCursor.Visible)
                {
                    _validCursor.Show(false);
                }

                if (_invalidCursor.Visible)
                {
                    _invalidCursor.Show(false);
                }

                if (_selectedCursor.Visible)
                {
                    _selectedCursor.Show(false);
                }

                if (_warningCursor.Visible)
                {
                    _warningCursor.Show(false);
                }
            }
        }

        IEnumerator PrepareToActivate()
        {
            // AimIK is enabled at zero weight so the blend below starts from no influence.
            if (_aimIK)
            {
                _aimIK.enabled = true;
                _aimIK.solver.IKPositionWeight = 0f;
            }

            float startTime = Time.time;
            float lerpAmount = 0f;

            // The character looks at the aim target at high priority for the whole aiming session.
            controller.SetLookAtTarget(aimTarget.gameObject, 5f, 180f, (uint)CommonCharController.LOOKAT_PRIORITY.High, false, true, 0f, true, false);

            //wait for turn before activating, check active before
            bool activated = false;
            // The blend reruns if IsActive is still true but activation has not yet happened; if
            // IsActive turns false, the loop ends without activating the item.
            while (IsActive && !activated)
            {
                lerpAmount = 0f;

                while (lerpAmount < 1f)
                {
                    // Mathf.Lerp clamps its t, so the weight reaches full once activateTime has
                    // passed; with activateTime 0.5, at 0.25 s the weight is half of _aimIKWeight.
                    lerpAmount = Mathf.Lerp(0f, 1f, (Time.time - startTime) / activateTime);
                    _aimIK.solver.IKPositionWeight = lerpAmount * _aimIKWeight;
                    yield return null;
                }

                if (IsActive)
                {
                    activated = true;
                    // The item is activated and its action planes are disabled only after the
                    // blend completes, and only then is the cursor shown, which enables the
                    // LateUpdate visuals.
                    _currentItem.Activate(true, false);
                    _currentItem.UseActionPlanes(false);
                    InputController.Instance.CursorActive = true;
                }
            }
        }
    }
}
