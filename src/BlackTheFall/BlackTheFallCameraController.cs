/*
 * Per-cube camera setup for a character moving along a spline. A CameraTriggerCube keeps a camera
 * type and its parameters for each of two travel directions. UpdatePerFaceData turns them into
 * position and look-at biases and writes them into the child CameraTriggerFace the spline exits
 * through and into that face's neighbor, using opposite directions for the two faces. Child gizmo
 * objects mirror the fixed and static camera placements: UpdateDataFromGizmos pulls moved gizmos
 * back into the arrays and UpdateGizmos pushes the arrays out. In play mode the cube, its faces
 * and its bias gizmos hide their meshes, and all cubes share one player transform found by tag.
 */
using UnityEngine;
using System;

namespace BlackTheFall
{
    public partial class CameraTriggerCube : MonoBehaviour
    {
        #region settings lists...
        /// <summary>
        /// Direction indices for every two-slot per-direction array. ISOLATED has the same value 0
        /// as FORWARD_DIRECTION, so code that passes ISOLATED behaves exactly as forward. NO (2)
        /// serves as the array length.
        /// </summary>
        public enum CAM_CUBE_SETTINGS
        {
            ISOLATED = 0,
            FORWARD_DIRECTION = 0,
            BACKWARD_DIRECTION = 1,
            // the camera controller's names for the two directions: 0 is right and 1 is left
            RIGHT = FORWARD_DIRECTION,
            LEFT = BACKWARD_DIRECTION,

            NO = 2
        }

        /// <summary>
        /// Within this file the value is only stored and read back through Transition; the duration
        /// fields below hold the timing for the time-based and fade kinds.
        /// </summary>
        public enum CAM_TRANSITION
        {
            DISTANCE_BASED,
            TIME_BASED,
            FADE,
            NO
        }
        public GameObject eventReceiver;

        [HideInInspector]
        public CAM_TRANSITION _transition;

        /// <summary>
        /// Chosen per direction in UpdatePerFaceData. FOLLOWING builds biases from the followingCam
        /// arrays, FIXED_ON_PLAYER uses the fixedCam arrays with a world position, and STATIC uses
        /// a stored position and orientation. NO has no case there, so the faces are left
        /// untouched.
        /// </summary>
        public enum CAM_TYPE
        {
            FOLLOWING,
            FIXED_ON_PLAYER,
            STATIC,
            NO
        }

        /// <summary>
        /// Indexed by (int)CAM_CUBE_SETTINGS, so slot 0 is the forward direction and slot 1 the
        /// backward one.
        /// </summary>
        [HideInInspector]
        public CAM_TYPE[] _camTypes = new CAM_TYPE[(int)CAM_CUBE_SETTINGS.NO];

        /// <summary>
        /// When true, UpdatePerFaceData builds fixed-on-player biases with the unflipped spline
        /// forward, even for the backward slot.
        /// </summary>
        [HideInInspector]
        public bool _autoReverseCam = true;

        [HideInInspector]
        public float timeBasedTransitionEntryDuration = 2.0f;
        [HideInInspector]
        public float timeBasedTransitionExitDuration = 2.0f;

        [HideInInspector]
        public float fadeBasedTransitionDuration = 0.3f;

        // ... for following type cams, parameters from each side side of the camera TriggerCuber can be different
        [HideInInspector]
        public float[] followingCam_inFront = { 2.0f, 2.0f };      // distance the camera is in front of the player
                                                                   //  (in the spline orientation)
        [HideInInspector]
        public float[] followingCam_height = { 2.0f, 2.0f };       // camera height wrt player
        [HideInInspector]
        public float[] followingCam_fromSpline = { 5.0f, 5.0f };    // distance of camera away from spline
        [HideInInspector]
        public float[] followingCam_horizLook = new float[2];      // camera looks at player + this amount
                                                                   //  (in the spline orientation)
        [HideInInspector]
        public float[] followingCam_vertLook = new float[2];       // idem but upwards

        [HideInInspector]
        public float[] fixedCam_inFront = { 2.0f, 2.0f };      // distance the camera is in front of the player
                                                               //  (in the spline orientation)
        [HideInInspector]
        public float[] fixedCam_height = { 2.0f, 2.0f };       // camera height wrt player
        /// <summary>
        /// Passed unchanged as the position bias by ComputeFixedOnPlayerCamBiases, so it is
        /// absolute rather than relative to the player; kept in step with fixedCam_posGizmo by
        /// UpdateDataFromGizmos and UpdateGizmos.
        /// </summary>
        [HideInInspector]
        public Vector3[] fixedCam_pos = new Vector3[(int)CAM_CUBE_SETTINGS.NO];     // camera world position
        [HideInInspector]
        public GameObject[] fixedCam_posGizmo = new GameObject[(int)CAM_CUBE_SETTINGS.NO];   // gizmo game object

        [HideInInspector]
        public Vector3[] staticCam_pos = new Vector3[(int)CAM_CUBE_SETTINGS.NO];   // camera world position
        [HideInInspector]
        public GameObject[] staticCam_posGizmo = new GameObject[(int)CAM_CUBE_SETTINGS.NO]; // gizmo game object
        /// <summary>
        /// Only the rotated forward axis of each orientation reaches the faces, where it becomes
        /// the look-at bias of a static camera.
        /// </summary>
        [HideInInspector]
        public Quaternion[] staticCam_orientation = new Quaternion[(int)CAM_CUBE_SETTINGS.NO]; // camera world orientation

        #endregion

        /// <summary>
        /// Filled in Awake from the CameraTriggerFace components that GetComponentsInChildren finds
        /// at that moment.
        /// </summary>
        private CameraTriggerFace[] _triggerFaces;
        /// <summary>
        /// Static, so the first cube to run Start finds the player and every later cube reuses that
        /// transform.
        /// </summary>
        protected static Transform _player;

        /// <summary>
        /// Spline used by UpdatePerFaceData to pick the exit face; while it is null, that method
        /// writes nothing.
        /// </summary>
        public Spline _spline;

        [HideInInspector]
        public float splineEntryBias;
        [HideInInspector]
        public float splineExitBias;

        [HideInInspector]
        public GameObject splineEntryBiasGizmo;
        [HideInInspector]
        public GameObject splineExitBiasGizmo;

        [HideInInspector]
        public float turnChangeDistance = 2.0f; // Distance under which the camera won't make a big change in its angle.

        /// some parameters to tweak the atmospheric scattering in each cube
        public float worldRayleighDensityFactor = 1.0f;
        public float worldNearScatterPushFactor = 1.0f;
        public float heightRayleighDensityFactor = 1.0f;
        public float heightNearScatterPushFactor = 1.0f;

        #region serialized properties

        #region camera type

        /// <summary>
        /// Returns the live array, so writes through it change this cube's settings directly.
        /// </summary>
        public CAM_TYPE[] CamTypes
        {
            get
            {
                return _camTypes;
            }
        }

        /// <summary>
        /// The setting is cast straight to an index, so only FORWARD_DIRECTION (or ISOLATED) and
        /// BACKWARD_DIRECTION fit; NO (2) falls past the end of the two-slot array.
        /// </summary>
        public void SetCamType(CAM_CUBE_SETTINGS s, CAM_TYPE type)
        {
            _camTypes[(int)s] = type;
        }

        #endregion

        #region Automatic handling of cam direction
        public bool AutoReverseCam
        {
            get
            {
                return _autoReverseCam;
            }
        }

        /// <summary>
        /// Only stores the flag; the faces keep their old biases until UpdatePerFaceData runs
        /// again.
        /// </summary>
        public void SetAutoReverseCam(bool b)
        {
            _autoReverseCam = b;
        }

        #endregion

        #region transition

        public CAM_TRANSITION Transition
        {
            set
            {
                _transition = value;
            }

            get
            {
                return _transition;
            }
        }
        #endregion

        #region static functions
        /// <summary>
        /// inFrontVec is first the forward and up offset, and fromVec adds the sideways distance to
        /// it. The look offsets are added to inFrontVec only after fromVec is taken, so they move
        /// the look-at point without moving the camera. With forward (0,0,1), right (1,0,0),
        /// inFront 2, height 2, fromSpline 5 and zero looks, fromVec is (5,2,2) and inFrontVec is
        /// (0,2,2).
        /// </summary>
        public static void ComputeFollowingCamBiases(float inFront, float height, float fromSpline, float horizLook,
        float vertLook, Vector3 forwardDir, Vector3 rightDir, out Vector3 fromVec, out Vector3 inFrontVec)
        {
            // camera position bias wrt (the spline entry position of) the player
            inFrontVec = forwardDir * inFront + Vector3.up * height;
            fromVec = inFrontVec + rightDir * fromSpline;

            // camera orientation bias : we just look different point
            inFrontVec += forwardDir * horizLook + Vector3.up * vertLook;
        }

        /// <summary>
        /// Unlike the following case, fromVec is the absolute camera position rather than an
        /// offset, and there are no look offsets; the look-at bias is inFront along forward plus
        /// height upward.
        /// </summary>
        public static void ComputeFixedOnPlayerCamBiases(float inFront, float height, Vector3 camPos,
        Vector3 forwardDir, out Vector3 fromVec, out Vector3 inFrontVec)
        {
            inFrontVec = forwardDir * inFront + Vector3.up * height;
            fromVec = camPos;
        }
        #endregion
        #endregion

        /// <summary>
        /// Null until Awake has run.
        /// </summary>
        public CameraTriggerFace[] TriggerFaces
        {
            get
            {
                return _triggerFaces;
            }
        }

        /// <summary>
        /// Caches the child faces into a new array of the same length, then deactivates the spline
        /// bias gizmo objects so they never render.
        /// </summary>
        void Awake()
        {
            // core of the serialization : the _faces attribute is the true attribute.
            CameraTriggerFace[] faces = GetComponentsInChildren<CameraTriggerFace>();
            _triggerFaces = new CameraTriggerFace[faces.Length];
            for (int i = 0; i < faces.Length; i++)
            {
                _triggerFaces[i] = faces[i];
            }

            // avoid gizmos to be rendered at all
            if (splineEntryBiasGizmo)
            {
                splineEntryBiasGizmo.SetActive(false);
            }
            if (splineExitBiasGizmo)
            {
                splineExitBiasGizmo.SetActive(false);
            }
        }

        /// <summary>
        /// In play mode, hides the meshes of the cube and its bias gizmos while leaving the objects
        /// active; outside play mode the meshes stay visible. It then resolves the shared player
        /// transform.
        /// </summary>
        void Start()
        {
            if (Application.isPlaying)
            {
                {
                    // The cube is expected to carry a MeshRenderer, since the result is used
                    // without a check.
                    MeshRenderer r = GetComponent<MeshRenderer>();        // no mesh renderer to avoid rendering
                    r.enabled = false;
                }

                if (splineEntryBiasGizmo)
                {
                    MeshRenderer r = splineEntryBiasGizmo.GetComponent<MeshRenderer>();        // no mesh renderer to avoid rendering
                    r.enabled = false;
                }
                if (splineExitBiasGizmo)
                {
                    MeshRenderer r = splineExitBiasGizmo.GetComponent<MeshRenderer>();        // no mesh renderer to avoid rendering
                    r.enabled = false;
                }
            }
            // Only the first cube to start does the lookup, which needs an object tagged "Player".
            if (_player == null)
            {
                _player = GameObject.FindWithTag("Player").transform;
                if (_player == null)
					throw new Exception("Player not found!");
            
            }
        }

        /// <summary>
        /// Restores default contents to any parameter array that is null or empty. Then, for both
        /// directions, it binds each fixed and static gizmo slot to a child named with its index,
        /// creating an inactive child if none exists. Only a slot that was empty gets its transform
        /// set from the stored data. A gizmo that is already bound keeps its transform, and that is
        /// what lets UpdateDataFromGizmos read moves made to it.
        /// </summary>
        protected void _CreateGizmos()
        {
            if (staticCam_pos == null || staticCam_pos.Length == 0)
                staticCam_pos = new Vector3[(int)CAM_CUBE_SETTINGS.NO];
            if (staticCam_posGizmo == null || staticCam_posGizmo.Length == 0)
                staticCam_posGizmo = new GameObject[(int)CAM_CUBE_SETTINGS.NO];
            if (staticCam_orientation == null || staticCam_orientation.Length == 0)
                staticCam_orientation = new Quaternion[(int)CAM_CUBE_SETTINGS.NO];

            // These defaults match the field initialisers: 2 in front, 2 high, 5 from the spline
            // and zero look offsets.
            if (followingCam_inFront == null || followingCam_inFront.Length == 0)
                followingCam_inFront = new float[] { 2.0f, 2.0f };
            if (followingCam_height == null || followingCam_height.Length == 0)
                followingCam_height = new float[] { 2.0f, 2.0f };
            if (followingCam_fromSpline == null || followingCam_fromSpline.Length == 0)
                followingCam_fromSpline = new float[] { 5.0f, 5.0f };
            if (followingCam_horizLook == null || followingCam_horizLook.Length == 0)
                followingCam_horizLook = new float[(int)CAM_CUBE_SETTINGS.NO];
            if (followingCam_vertLook == null || followingCam_vertLook.Length == 0)
                followingCam_vertLook = new float[(int)CAM_CUBE_SETTINGS.NO];

            // create or update flags in the scene
            for (uint i = 0; i < (int)CAM_CUBE_SETTINGS.NO; i++)
            {
                // The index gives names such as "FixedCamPosGizmo 0" and "FixedCamPosGizmo 1",
                // which is how an existing child is found again on later calls.
                if (fixedCam_posGizmo[i] == null)
                {
                    fixedCam_posGizmo[i] = Utils.GetChildWithName(transform, "FixedCamPosGizmo " + i);

                    if (fixedCam_posGizmo[i] == null)
                    {
                        // will create only one gizmo, even if the value matches both settings
                        fixedCam_posGizmo[i] = new GameObject("FixedCamPosGizmo " + i);
                        fixedCam_posGizmo[i].transform.parent = transform;

                        // Created inactive, so the new object does not render.
                        fixedCam_posGizmo[i].SetActive(false);
                    }

                    fixedCam_posGizmo[i].transform.position = fixedCam_pos[i];
                }
                // The tag is reapplied on every call, including to gizmos that were found or
                // already bound.
                fixedCam_posGizmo[i].tag = "Gizmo";

                if (staticCam_posGizmo[i] == null)
                {
                    staticCam_posGizmo[i] = Utils.GetChildWithName(transform, "StaticCamPosGizmo " + i);

                    if (staticCam_posGizmo[i] == null)
                    {
                        // will create only one gizmo, even if the value matches both settings
                        staticCam_posGizmo[i] = new GameObject("StaticCamPosGizmo " + i);
                        staticCam_posGizmo[i].transform.parent = transform;

                        staticCam_posGizmo[i].SetActive(false);
                    }

                    staticCam_posGizmo[i].transform.position = staticCam_pos[i];
                    staticCam_posGizmo[i].transform.rotation = staticCam_orientation[i];
                }
                staticCam_posGizmo[i].tag = "Gizmo";
            }
        }

        /// <summary>
        /// Copies a gizmo's placement back into the arrays only for a direction whose camera type
        /// uses it, and only when it moved. Each change calls UpdatePerFaceData for that direction
        /// so the faces stay in step. A position counts as moved when any axis differs by more than
        /// 0.01: an x of 3.000 against 3.005 is ignored, but 3.000 against 3.02 is taken.
        /// </summary>
        public void UpdateDataFromGizmos()
        {
            _CreateGizmos();
            for (uint i = 0; i < (int)CAM_CUBE_SETTINGS.NO; i++)
            {
                if (_camTypes[i] == CAM_TYPE.FIXED_ON_PLAYER)
                {
                    if (Math.Abs(fixedCam_pos[i].x - fixedCam_posGizmo[i].transform.position.x) > 0.01f
                    || Math.Abs(fixedCam_pos[i].y - fixedCam_posGizmo[i].transform.position.y) > 0.01f
                    || Math.Abs(fixedCam_pos[i].z - fixedCam_posGizmo[i].transform.position.z) > 0.01f)
                    {
                        fixedCam_pos[i] = fixedCam_posGizmo[i].transform.position;

                        UpdatePerFaceData((CAM_CUBE_SETTINGS)i);
                    }
                }
                else if (_camTypes[i] == CAM_TYPE.STATIC)
                {
                    // The static case also compares rotations with Quaternion.Equals, which is
                    // exact, so any change in orientation triggers an update.
                    if (Math.Abs(staticCam_pos[i].x - staticCam_posGizmo[i].transform.position.x) > 0.01f
                    || Math.Abs(staticCam_pos[i].y - staticCam_posGizmo[i].transform.position.y) > 0.01f
                    || Math.Abs(staticCam_pos[i].z - staticCam_posGizmo[i].transform.position.z) > 0.01f
                    || !staticCam_posGizmo[i].transform.rotation.Equals(staticCam_orientation[i]))
                    {
                        staticCam_pos[i] = staticCam_posGizmo[i].transform.position;
                        staticCam_orientation[i] = staticCam_posGizmo[i].transform.rotation;

                        UpdatePerFaceData((CAM_CUBE_SETTINGS)i);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites both directions' gizmo transforms from the stored arrays, whatever the camera
        /// types, after making sure the gizmos exist.
        /// </summary>
        public void UpdateGizmos()
        {
            _CreateGizmos();
            for (uint i = 0; i < (int)CAM_CUBE_SETTINGS.NO; i++)
            {
                fixedCam_posGizmo[i].transform.position = fixedCam_pos[i];
                staticCam_posGizmo[i].transform.position = staticCam_pos[i];
                staticCam_posGizmo[i].transform.rotation = staticCam_orientation[i];
            }
        }

        /// <summary>
        /// Projects the cube's center straight down onto the ground to stand in for the player's
        /// position. The ray starts 0.1 above the center so that a surface at center level is still
        /// hit, and the result subtracts that offset again. With the cube at y 5 and the ground at
        /// y 2, the hit distance is 3.1 and the result lies at y 5 - 3.0 = 2.
        /// </summary>
        public Vector3 GetPlayerImpersonatedPos()
        {
            float height = 0.1f;
            Ray rB = new Ray(transform.position + Vector3.up * height, -Vector3.up);

            int collLayers = Physics.DefaultRaycastLayers;		// we compute the shadow on the ground
            collLayers &= ~Utils.GetCharNonCollidableLayersMask();		// and not on other characters
            // The Player layer is removed as well, so the player's own collider cannot stop the
            // ray.
            collLayers &= ~(1 << LayerMask.NameToLayer("Player"));

            RaycastHit hit = Utils.GetIntersectionPointRay(rB, collLayers,
            true, Mathf.Infinity, false, 0xff0000);

            // A negative distance is treated as no ground found.
            if (hit.distance < 0)
            {
                return transform.position;		// keep to its default position
            }

            // get the shadow's position using the collider's hit (hit)
            return transform.position - Vector3.up * (hit.distance - height);
        }

        /// <summary>
        /// Moves the object tagged MainCamera at once to pos and turns it toward lookat with world
        /// up; if no such object exists, nothing happens.
        /// </summary>
        public static void UpdateCameraView(Vector3 pos, Vector3 lookat, bool animate)
        {
            GameObject obj = GameObject.FindGameObjectWithTag("MainCamera");
            if (obj)
            {
                obj.transform.position = pos;
                obj.transform.LookAt(lookat, new Vector3(0, 1, 0));
            }
        }

        public Spline Spline
        {
            get
            {
                return _spline;
            }
            set
            {
                _spline = value;
            }
        }

        /// <summary>
        /// Scans only the direct children and returns the first face that the spline's
        /// PreprocessSpline reports as an entry, or null when none matches; the spline must carry a
        /// PreprocessSpline.
        /// </summary>
        public CameraTriggerFace GetEnterFace(Spline s)
        {
            PreprocessSpline ps = s.GetComponent<PreprocessSpline>();
            foreach (Transform t in transform)
            {
                CameraTriggerFace face = t.GetComponent<CameraTriggerFace>();
                if (face && ps.IsSplineEntering(face))
                {
                    return face;
                }
            }

            return null;
        }

        /// <summary>
        /// Same scan as GetEnterFace, but it matches the face the spline leaves through;
        /// UpdatePerFaceData relies on this face.
        /// </summary>
        public CameraTriggerFace GetExitFace(Spline s)
        {
            PreprocessSpline ps = s.GetComponent<PreprocessSpline>();
            foreach (Transform t in transform)
            {
                CameraTriggerFace face = t.GetComponent<CameraTriggerFace>();
                if (face && ps.IsSplineExiting(face))
                {
                    return face;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses only the collider's transform position, not its bounds.
        /// </summary>
        public GameObject DetectCollideFace(Collider other, bool only_if_setup)
        {
            return DetectCollideFace(other.transform.position, only_if_setup);
        }

        /// <summary>
        /// Returns the child face object nearest to position. With only_if_setup, faces whose
        /// EnterCameraPosBias is still the zero vector are skipped. A skipped face leaves bestDist
        /// unchanged, so a farther face that is set up can still win. Returns null when no child
        /// has a face or, with the flag, when none is set up.
        /// </summary>
        public GameObject DetectCollideFace(Vector3 position, bool only_if_setup)
        {
            GameObject best = null;
            float bestDist = float.MaxValue;
            foreach (Transform t in transform)
            {
                CameraTriggerFace face = t.GetComponent<CameraTriggerFace>();
                if (face)
                {
                    float dist = (position - t.position).magnitude;

                    if (dist < bestDist)
                    {
                        if (only_if_setup)
                        {
                            if (face.EnterCameraPosBias.x == 0.0f && face.EnterCameraPosBias.y == 0.0f && face.EnterCameraPosBias.z == 0.0f)
                                continue;
                        }
                        bestDist = dist;
                        best = t.gameObject;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Follows player, SplineCharController, current spline and PreprocessSpline, throwing if
        /// any link is missing, and asks that spline whether it lists this cube; Start must already
        /// have set _player.
        /// </summary>
        private bool IsCubeOnPlayerSpline()
        {
            SplineCharController cc = _player.GetComponent<SplineCharController>();
            if (!cc)
                 throw new Exception("No character controller on the player!");
                       
            if (!cc.CurrentSpline)
                throw new Exception("No spline attached to the character controller!");

            PreprocessSpline ps = cc.CurrentSpline.GetComponent<PreprocessSpline>();
            if (!ps)
                 throw new Exception("No preprocess script attached to the spline!");

            return ps.ContainsCameraTriggerCube(this);
        }

        /// <summary>
        /// Forward is the face's flattened spline orientation applied to Vector3.forward, and right
        /// is up × forward; for an identity orientation that gives (0,0,1) and (1,0,0). The
        /// backward direction negates forward only after right is computed, so right points the
        /// same way for both directions. ISOLATED counts as forward.
        /// </summary>
        public static void ComputeSplineVectors(
            CameraTriggerFace face, CAM_CUBE_SETTINGS direction,
            out Vector3 splineForward, out Vector3 splineRight)
        {
            splineForward = face.SplineOrientation * Vector3.forward;
            splineRight = Vector3.Cross(Vector3.up, splineForward);
            if (direction == CAM_CUBE_SETTINGS.BACKWARD_DIRECTION)
            {
                splineForward = -splineForward;
            }
        }

        /// <summary>
        /// Writes one direction's settings into the exit face, and the same kind of biases into
        /// that face's neighbor under the opposite direction. It does nothing when no spline is set
        /// or no exit face is found. Through SetDirectionParams, BACKWARD settings land in the exit
        /// face's Enter fields and the neighbor's Exit fields, and forward settings do the reverse.
        /// Following cameras get a follow factor of 1; fixed and static cameras get 0.
        /// </summary>
        public void UpdatePerFaceData(CAM_CUBE_SETTINGS settings)
        {
            if (_spline == null)
                return;

            CameraTriggerFace face = GetExitFace(_spline);
            if (!face)
                return;

            CAM_CUBE_SETTINGS oppositeSettings =
                settings == CAM_CUBE_SETTINGS.BACKWARD_DIRECTION ? CAM_CUBE_SETTINGS.FORWARD_DIRECTION : CAM_CUBE_SETTINGS.BACKWARD_DIRECTION;

            switch (_camTypes[(int)settings])
            {
                case (CAM_TYPE.FOLLOWING):
                    {
                        Vector3 forward, right;

                        // center face
                        float inFront = followingCam_inFront[(int)settings];
                        float height = followingCam_height[(int)settings];
                        float splineDist = followingCam_fromSpline[(int)settings];
                        float horizLook = followingCam_horizLook[(int)settings];
                        float vertLook = followingCam_vertLook[(int)settings];

                        ComputeSplineVectors(face, settings, out forward, out right);
                        Vector3 posBias, lookBias;
                        ComputeFollowingCamBiases(inFront, height, splineDist,
                            horizLook, vertLook,
                            forward, right, out posBias, out lookBias);

                        face.SetDirectionParams(settings, posBias, lookBias, 1.0f);

                        // right face
                        CameraTriggerFace rightFace = face.NeightborCubeFace;
                        if (rightFace)
                        {
                            // The neighbor uses its own spline orientation, so its biases can
                            // differ from the exit face's even though the parameters are the same.
                            ComputeSplineVectors(rightFace, settings, out forward, out right);
                            ComputeFollowingCamBiases(inFront, height, splineDist,
                                horizLook, vertLook,
                                forward, right, out posBias, out lookBias);
                            rightFace.SetDirectionParams(oppositeSettings, posBias, lookBias, 1.0f);
                        }
                    }
                    break;

                case (CAM_TYPE.FIXED_ON_PLAYER):
                    {
                        Vector3 forward, right;

                        // center face
                        float inFront = fixedCam_inFront[(int)settings];
                        float height = fixedCam_height[(int)settings];

						// check the direction used to build the preview
						Vector3 camPos = fixedCam_pos[(int)settings];
                        CAM_CUBE_SETTINGS s = settings;
                        // ISOLATED equals FORWARD_DIRECTION, so with auto reverse the spline
                        // forward is never negated here, even for the backward slot.
                        if (_autoReverseCam)
                        {
                            s = CAM_CUBE_SETTINGS.ISOLATED;
                        }

                        ComputeSplineVectors(face, s, out forward, out right);
                        Vector3 posBias, lookBias;
                        ComputeFixedOnPlayerCamBiases(inFront, height, camPos,
                            forward, out posBias, out lookBias);

                        face.SetDirectionParams(settings, posBias, lookBias, 0.0f);

                        // right face
                        CameraTriggerFace rightFace = face.NeightborCubeFace;
                        if (rightFace)
                        {
                            ComputeSplineVectors(rightFace, s, out forward, out right);
                            ComputeFixedOnPlayerCamBiases(inFront, height, camPos,
                                forward, out posBias, out lookBias);
                            rightFace.SetDirectionParams(oppositeSettings, posBias, lookBias, 0.0f);
                        }
                    }
                    break;

                case (CAM_TYPE.STATIC):
                    {
                        // The look-at bias of a static camera is the unit forward axis of its
                        // stored orientation, a direction rather than a point; the neighbor face
                        // receives identical values.
                        Vector3 newForward = staticCam_orientation[(int)settings] * new Vector3(0.0f, 0.0f, 1.0f);

                        face.SetDirectionParams(settings, staticCam_pos[(int)settings], newForward, 0.0f);

                        // right face
                        CameraTriggerFace right = face.NeightborCubeFace;
                        if (right)
                        {
                            right.SetDirectionParams(oppositeSettings, staticCam_pos[(int)settings], newForward, 0.0f); ;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Computes a view from the ground point below the cube and applies it to the main camera.
        /// A zero position from ComputeIsolatedCubeView is taken as no view and leaves the camera
        /// where it is.
        /// </summary>
        public void PreviewIsolatedCube(bool animate = false)
        {
            Vector3 pos, lookat;

            ComputeIsolatedCubeView(GetPlayerImpersonatedPos(), out pos, out lookat);

            if (pos.x != 0 || pos.y != 0 || pos.z != 0)
            {
                UpdateCameraView(pos, lookat, animate);
            }
        }
    };

    // A cube face
    public class CameraTriggerFace : MonoBehaviour
    {
        /// <summary>
        /// The bias fields are written by SetDirectionParams: the Enter pair holds
        /// backward-direction values and the Exit pair holds the rest.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private Vector3 enterCameraPosBias;			// position of the entry camera
        [SerializeField]
        [HideInInspector]
        private Vector3 enterCameraLookatBias;		// lookat point of the entry camera
        [SerializeField]
		[HideInInspector]
		private Vector3 exitCameraPosBias;			// position of the exit camera
		[SerializeField]
		[HideInInspector]
		private Vector3 exitCameraLookatBias;		// lookat point of the exit camera

        /// <summary>
        /// Written together with the biases: 1 for following cameras, 0 for fixed and static ones.
        /// </summary>
        [SerializeField]
        public float EnterFollowSplineOrientation = 1.0f;   // how much the camera should follow the
        [SerializeField]
        public float ExitFollowSplineOrientation = 1.0f; // spline orientation (when following)

        /// <summary>
        /// UpdatePerFaceData writes the opposite direction's values into this neighbor.
        /// </summary>
        [SerializeField]
        private CameraTriggerFace _neighborCubeFace;	// neighbor face in the trigger cube
        [SerializeField]
        private CameraTriggerFace _mirrorFace;		    // opposite face in the trigger cube

        /// <summary>
        /// Starts at -1; in this file it is only stored and returned by Direction.
        /// </summary>
        int _direction = -1;
        [SerializeField]
        [HideInInspector]
        float turnChangeDistance = 2.0f; // Distance under which the camera won't make a big change in its angle.

        /// <summary>
        /// Not serialized; resolved lazily by GetCube.
        /// </summary>
        private CameraTriggerCube _triggerCube;
        [SerializeField]
        private Spline _spline;
        [SerializeField]
        private float _splineDistance;
        [SerializeField]
        private Quaternion _splineOrientation;

        public Vector3 EnterCameraPosBias
        {
            set
            {
                enterCameraPosBias = value;
            }
            get
            {
                return enterCameraPosBias;
            }
        }

        public Vector3 EnterCameraLookatBias
        {
            set
            {
                enterCameraLookatBias = value;
            }
            get
            {
                return enterCameraLookatBias;
            }
        }

		public Vector3 ExitCameraPosBias
		{
			set
			{
                exitCameraPosBias = value;
			}
			get
			{
                return exitCameraPosBias;
			}
		}

		public Vector3 ExitCameraLookatBias
        {
            set
            {
                exitCameraLookatBias = value;
            }
            get
            {
                return exitCameraLookatBias;
            }
        }

        public float TurnChangeDistance
        {
            set
            {
                turnChangeDistance = value;
            }
            get
            {
                return turnChangeDistance;
            }
        }

        public CameraTriggerFace NeightborCubeFace
        {
            set
            {
                _neighborCubeFace = value;
            }
            get
            {
                return _neighborCubeFace;
            }
        }

        public CameraTriggerFace MirrorFace
        {
            set
            {
                _mirrorFace = value;
            }
            get
            {
                return _mirrorFace;
            }
        }

        /// <summary>
        /// Caches the parent's CameraTriggerCube on the first successful lookup. It returns null
        /// for a face with no parent or whose parent has no cube, and retries on the next call in
        /// that case.
        /// </summary>
        public CameraTriggerCube GetCube()
        {
            if (_triggerCube == null && transform.parent)
            {
                _triggerCube = transform.parent.GetComponent<CameraTriggerCube>();
            }
            return _triggerCube;
        }

        public Spline Spline
        {
            get
            {
                return _spline;
            }
            set
            {
                _spline = value;
            }
        }

        public float SplineDistance
        {
            get
            {
                return _splineDistance;
            }
            // Setting the distance also recomputes the orientation from the fraction distance /
            // length, so Spline must be set first; with no spline, only the distance is stored.
            // For example, a distance of 5 on a spline of length 20 samples the spline at 0.25.
            set
            {
                _splineDistance = value;
                if (_spline)
                {
                    _splineOrientation = _spline.GetOrientationOnSpline(_splineDistance / _spline.Length);

                    // project the spline orientation on the XZ plane, so that the camera doesn't tilt
                    Vector3 dir = _splineOrientation * Vector3.forward;
                    // The vertical part is dropped and the rest renormalised, so a slope of (0,
                    // 0.6, 0.8) becomes (0, 0, 1) and the camera never pitches with the spline.
                    dir.y = 0.0f;
                    dir.Normalize();
                    _splineOrientation = Quaternion.LookRotation(dir);
                }
            }
        }

        public Quaternion SplineOrientation
        {
            get
            {
                return _splineOrientation;
            }
        }

        /// <summary>
        /// BACKWARD_DIRECTION writes the Enter fields. FORWARD_DIRECTION and ISOLATED, which share
        /// value 0, and any other value write the Exit fields.
        /// </summary>
        public void SetDirectionParams(
            CameraTriggerCube.CAM_CUBE_SETTINGS dir,
            Vector3 posBias,
            Vector3 lookatBias, float followSpline)
        {
            if (dir == CameraTriggerCube.CAM_CUBE_SETTINGS.BACKWARD_DIRECTION)
            {
                this.EnterCameraPosBias = posBias;
                this.EnterCameraLookatBias = lookatBias;
                this.EnterFollowSplineOrientation = followSpline;
            }
            else
            {
                this.ExitCameraPosBias = posBias;
                this.ExitCameraLookatBias = lookatBias;
                this.ExitFollowSplineOrientation = followSpline;
            }
        }

        public int Direction
        {
            get
            {
                return _direction;
            }
            set
            {
                _direction = value;
            }
        }

        /// <summary>
        /// In play mode, hides the face's mesh; every face is expected to carry a MeshRenderer.
        /// </summary>
        void Start()
        {
            if (Application.isPlaying)
            {
                MeshRenderer r = GetComponent<MeshRenderer>();        // no mesh renderer to avoid rendering
                r.enabled = false;
            }
        }
    }
}
