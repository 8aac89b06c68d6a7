/*
 * Precomputes data by walking this object's spline in fixed distance steps and passing each sample
 * to a callback. The ladder pass finds tagged ladder markers whose gizmo bounds contain a sample
 * and links this spline as that ladder's up or down spline. The camera pass clears the faces of
 * this spline's camera trigger cubes, then tracks which cube each sample falls in. Entering a cube
 * records an enter face and leaving records an exit face; faces are chained to neighbours and
 * mirrors, and then each cube refreshes its per-face data. Face directions are resolved lazily
 * from the recorded arrays and cached on each face.
 */
using UnityEngine;
using Kernys.Bson;
using System;
using Utils;

namespace BlackTheFall
{
    public class PreprocessSpline : SceneObject
    {
        /// <summary>
        /// Callback for ProcessSpline, given the distance along the spline and the sampled position
        /// and orientation; returning false stops the walk.
        /// </summary>
        public delegate bool    ProcessSplineEvent(float splineDist, Vector3 pos, Quaternion rot);

        //Variables
        private Spline              currentSpline;
        private GameObject[]        _ladderSpawnPoints;

        /// <summary>
        /// Cubes this spline passes through, in walk order, each added once on entry.
        /// </summary>
        [SerializeField]
        private CameraTriggerCube[]     _cameraTriggerCubes             = new CameraTriggerCube[0];
        [SerializeField]
        private CameraTriggerFace[]     _cameraTriggerEnterFaces        = new CameraTriggerFace[0];
        [SerializeField]
        private CameraTriggerFace[]     _cameraTriggerExitFaces         = new CameraTriggerFace[0];
        private GameObject[]            _sceneCameraTriggerCubes;
        /// <summary>
        /// Cube containing the previous sample, or null when that sample lay outside every cube.
        /// </summary>
        private CameraTriggerCube       _currCameraTriggerCube;
        /// <summary>
        /// Holds the last recorded face: a cube's enter face while the walk is inside it, then its
        /// exit face, which becomes the neighbour of the next enter face.
        /// </summary>
        private CameraTriggerFace       _prevCameraTriggerExitFace;

        /// <summary>
        /// Registers the spline with the scene manager when one is available.
        /// </summary>
        protected override void			OnAwake()
        {
            currentSpline = gameObject.GetComponent<Spline>();

            //register current spline
            if(sceneManager)
                sceneManager.RegisterPlayerSpline(currentSpline);
        }

        #region ladders
        //Functions
        public void         DetectLadderSpawnPoints()
        {
            _ladderSpawnPoints = GameObject.FindGameObjectsWithTag("LadderSplinePosition");

            if(_ladderSpawnPoints.Length == 0)
                return;
            
            // A 0.1 step samples the spline every 0.1 of its length.
            ProcessSpline(_ProcessSpline_ProcessLadderSpawnPoints, 0.1f);
        }
        /// <summary>
        /// Takes the first marker whose gizmo bounds contain the sample and uses the LadderCollider
        /// on the marker's parent. A name containing "down" is checked first, so a name with both
        /// words sets the down spline. It always returns true, so the whole spline is walked and
        /// each sample inside a marker repeats the assignment.
        /// </summary>
        private bool _ProcessSpline_ProcessLadderSpawnPoints(float splineDist, Vector3 pos, Quaternion rot)
        {
            GameObject          foundSpline = null;
            LadderCollider      ladder = null;

            //find spawn point
            for(uint i = 0; i < _ladderSpawnPoints.Length; ++ i)
            {
                var gizmoBounds = Geometry.FindCombinedRendererBounds(_ladderSpawnPoints[i], "Gizmo");
                if(gizmoBounds.Contains(pos))
                {
                    foundSpline = _ladderSpawnPoints[i].gameObject;
                    //ladder collider
                    ladder = _ladderSpawnPoints[i].transform.parent.GetComponent<LadderCollider>();
                    break;
                }
            }

            if(ladder != null)
            {
                ladder.numberOfClimbLoops = ladder.GetLadderClimbLoops();
                if(foundSpline.name.Contains("down"))
                {
                    ladder.ladderDownSpline = currentSpline.gameObject;
                }
                else if(foundSpline.name.Contains("up"))
                {
                    ladder.ladderUpSpline = currentSpline.gameObject;
                }
            }

            return true;
        }
        #endregion

        #region camera cubes
        public CameraTriggerCube[]      CameraTriggerCubes
        {
            get {return _cameraTriggerCubes;}
        }
        public void                     AddCameraTriggerCube(CameraTriggerCube c)
        {
            int     length = _cameraTriggerCubes.Length;
            // Grows by one on each call, copying the array.
            Array.Resize(ref _cameraTriggerCubes, length + 1);
            _cameraTriggerCubes[length] = c;
        }
        public void                     AddCameraTriggerEnterFace(CameraTriggerCube c, CameraTriggerFace f)
        {
            // The face is appended only when the cube is already registered.
            int     idx = Array.IndexOf(_cameraTriggerCubes, c);
            if(idx != -1)
            {
                int     faces_length = _cameraTriggerEnterFaces.Length;
                Array.Resize(ref _cameraTriggerEnterFaces, faces_length + 1);
                _cameraTriggerEnterFaces[faces_length] = f;
            }
        }
        public void                     AddCameraTriggerExitFace(CameraTriggerCube c, CameraTriggerFace f)
        {
            int     idx = Array.IndexOf(_cameraTriggerCubes, c);
            if(idx != -1)
            {
                int     faces_length = _cameraTriggerExitFaces.Length;
                Array.Resize(ref _cameraTriggerExitFaces, faces_length + 1);
                _cameraTriggerExitFaces[faces_length] = f;
            }
        }
        public bool                     ContainsCameraTriggerCube(CameraTriggerCube c)
        {
            return (Array.IndexOf(_cameraTriggerCubes, c) == -1) ? false : true;
        }
        /// <summary>
        /// Resolves only while Direction is -1 and then caches the result. Faces must therefore be
        /// reset, as DetectCameraTriggerCubes does, before the arrays are rebuilt, or they keep the
        /// old answer.
        /// </summary>
        protected void          _FindDirection(CameraTriggerFace f)
        {
            //-1 unresolved, 0 enter, 1 exit, 2 none
            if(f.Direction == -1)
            {
                if(Array.IndexOf(_cameraTriggerEnterFaces, f) != -1)
                    f.Direction = 0;
                else if(Array.IndexOf(_cameraTriggerExitFaces, f) != -1)
                    f.Direction = 1;
                else
                    f.Direction = 2;
            }
        }
        public bool                     IsSplineEntering(CameraTriggerFace f)
        {
            _FindDirection(f);

            return (f.Direction == 0) ? true : false;
        }
        public bool                     IsSplineExiting(CameraTriggerFace f)
        {
            _FindDirection(f);

            return (f.Direction == 1) ? true : false;
        }
        /// <summary>
        /// Rebuilds all camera-cube data for this spline. Faces of cubes bound to this spline are
        /// reset first so _FindDirection resolves them again, and the arrays and walk state are
        /// cleared. The spline is then walked at a 0.05 step, and each bound cube updates its
        /// per-face data for CAM_CUBE_SETTINGS values 0 and 1.
        /// </summary>
        public void                     DetectCameraTriggerCubes()
        {
            //no camera triggers for NPC splines
            if (gameObject.layer == LayerMask.NameToLayer("NPCSpline"))
                return;

            _sceneCameraTriggerCubes = GameObject.FindGameObjectsWithTag("CameraTrigger");

            if(_sceneCameraTriggerCubes.Length == 0)
            {
                // Only non-NPC splines reach this point, and they require at least one cube in the
                // scene.
                throw new Exception("No camera trigger cubes to control the player camera!");
            }

            for(uint i = 0; i < _sceneCameraTriggerCubes.Length; ++ i)
            {
                CameraTriggerCube cube = _sceneCameraTriggerCubes[i].GetComponent<CameraTriggerCube>();
                if(cube && cube.Spline == currentSpline)
                {
                    foreach(Transform tr in cube.transform)
                    {
                        var triggerFace = tr.GetComponent<CameraTriggerFace>();
                        if(triggerFace)
                        {
                            triggerFace.Spline = null;
                            triggerFace.SplineDistance = 0.0f;
                            triggerFace.Direction = -1;
                            triggerFace.MirrorFace = null;
                            triggerFace.NeightborCubeFace = null;
                        }
                    }
                }
            }

            Array.Resize(ref _cameraTriggerCubes, 0);
            Array.Resize(ref _cameraTriggerEnterFaces, 0);
            Array.Resize(ref _cameraTriggerExitFaces, 0);
            _currCameraTriggerCube = null;
            _prevCameraTriggerExitFace = null;
            ProcessSpline(_ProcessSpline_DetectCameraTriggerCubes, 0.05f);

            for(uint i = 0; i < _sceneCameraTriggerCubes.Length; ++ i)
            {
                CameraTriggerCube cube = _sceneCameraTriggerCubes[i].GetComponent<CameraTriggerCube>();
                if(cube && cube.Spline == currentSpline)
                {
                    for(uint j = 0; j < 2u; ++j)
                        cube.UpdatePerFaceData((CameraTriggerCube.CAM_CUBE_SETTINGS)j);
                }
            }
        }
        /// <summary>
        /// Compares the cube containing this sample with the cube containing the previous one.
        /// Going from outside into a cube records its enter face, and going from a cube to outside
        /// records the exit face of the cube just left. A sample that moves straight from one cube
        /// into another with no gap records neither.
        /// </summary>
        private bool            _ProcessSpline_DetectCameraTriggerCubes(float splineDist, Vector3 pos, Quaternion rot)
        {
            CameraTriggerCube       foundCube = null;
            //find the cube containing the point
            for(uint i = 0; i < _sceneCameraTriggerCubes.Length; ++ i)
            {
                // The first cube in scene order whose bounds contain the sample and that is bound
                // to this spline wins; cubes bound to other splines are skipped.
                var gizmoBounds = Geometry.FindCombinedRendererBounds(_sceneCameraTriggerCubes[i], "Gizmo");
                if(gizmoBounds.Contains(pos))
                {
                    foundCube = _sceneCameraTriggerCubes[i].GetComponent<CameraTriggerCube>();
                    if(foundCube.Spline != currentSpline)
                    {
                        foundCube = null;
                        continue;
                    }
                    break;
                }
                    
            }

            if(foundCube)
            {
                if(_currCameraTriggerCube == null)//enter
                {
                    GameObject  detectedFace = foundCube.DetectCollideFace(pos, false);
                    if(detectedFace != null)
                    {
                        var enterFace = detectedFace.GetComponent<CameraTriggerFace>();
                        AddCameraTriggerCube(foundCube);
                        AddCameraTriggerEnterFace(foundCube, enterFace);
                        enterFace.Spline = GetComponent<Spline>();
                        // The distance is the closest-point parameter scaled by the spline length;
                        // for example, a parameter of 0.25 on a 40-unit spline gives 10.
                        enterFace.SplineDistance = (enterFace.Spline.GetClosestPointParam(enterFace.transform.position)) * currentSpline.Length;
                        // Links this enter face with the previous cube's exit face in both
                        // directions.
                        enterFace.NeightborCubeFace = _prevCameraTriggerExitFace;
                        if(_prevCameraTriggerExitFace != null)
                            _prevCameraTriggerExitFace.NeightborCubeFace = enterFace;
                        _prevCameraTriggerExitFace = enterFace;
                    }
                    else
                        throw new Exception("Invalid camera trigge cube " + foundCube.name + ": no face or with face that is not setup!");
                }
            }
            else if(_currCameraTriggerCube != null)//exit
            {
                GameObject  detectedFace = _currCameraTriggerCube.DetectCollideFace(pos, false);
                if(detectedFace != null)
                {
                    var exitFace = detectedFace.GetComponent<CameraTriggerFace>();
                    exitFace.Spline = GetComponent<Spline>();
                    exitFace.SplineDistance = (exitFace.Spline.GetClosestPointParam(exitFace.transform.position)) * currentSpline.Length;
                    // This check only logs, naming the cube and up to two ancestors, when the
                    // mirror face lies more than 5 units ahead of this sample; processing
                    // continues.
                    if(exitFace.MirrorFace && (exitFace.MirrorFace.SplineDistance - splineDist) > 5.0f)
                    {
                        Debug.Log("Invalid camera trigger cube " + _currCameraTriggerCube.name);
                        if(_currCameraTriggerCube.transform.parent)
                        {
                            Debug.Log(" parent " + _currCameraTriggerCube.transform.parent.name);
                            if(_currCameraTriggerCube.transform.parent.parent)
                            {
                                Debug.Log(" grandpa " + _currCameraTriggerCube.transform.parent.parent.name);
                            }
                        }
                        Debug.Log(": invalid faces distances!");
                    }

                    // At this point the previous face is this cube's enter face, so the enter and
                    // exit faces become each other's mirror.
                    if(_prevCameraTriggerExitFace)
                    {
                        _prevCameraTriggerExitFace.MirrorFace = exitFace;
                        exitFace.MirrorFace = _prevCameraTriggerExitFace;
                    }

                    AddCameraTriggerExitFace(_currCameraTriggerCube, exitFace);
                    _prevCameraTriggerExitFace = exitFace;
                }
                else
                    throw new Exception("Invalid camera trigger cube (with no face)!");
            }
            // Updated on every sample, so the next call compares against this one.
            _currCameraTriggerCube = foundCube;

            return true;
        }

        /// <summary>
        /// Faces recorded as enter or exit get their distance along this spline; every other face
        /// is set to 0 and is cached as Direction 2.
        /// </summary>
        public void                     RecomputeFaceDistancesOnSpline(CameraTriggerCube cube)
        {
            if(currentSpline == null)
            {
                currentSpline = gameObject.GetComponent<Spline>();
                if(currentSpline == null)
                    throw new Exception("PreprocessSpline not attached to a spline!");
            }

            foreach(Transform tr in cube.transform)
            {
                var cam_face = tr.GetComponent<CameraTriggerFace>();
                if(cam_face)
                {
                    if(IsSplineEntering(cam_face) || IsSplineExiting(cam_face))
                        cam_face.SplineDistance = (currentSpline.GetClosestPointParam(cam_face.transform.position)) * currentSpline.Length;
                    else
                        cam_face.SplineDistance = 0.0f;
                }
            }
        }

        void    OnDestroy()
        {
        }
        #endregion
        /// <summary>
        /// Samples at distances 0, step, 2·step and so on while below the spline length. If at
        /// least one sample was taken, it samples once more at the spline's end, passing the last
        /// sampled distance rather than the length. Example: length 0.25 and step 0.1 give samples
        /// at 0, 0.1 and 0.2, then the end point reported at 0.2. A zero length produces no call,
        /// and a callback returning false stops before the end sample.
        /// </summary>
        public void                     ProcessSpline(ProcessSplineEvent proc, float step)
        {
            float   current = 0.0f;
            float   last = 0.0f;

            if(currentSpline == null)
            {
                currentSpline = gameObject.GetComponent<Spline>();
                if(currentSpline == null)
                    throw new Exception("PreprocessSpline not attached to a spline!");

                // The spline is refreshed only here, when it is first looked up.
                currentSpline.UpdateSpline();
            }
            while(current < currentSpline.Length)
            {
                Vector3     pos = currentSpline.GetPositionOnSpline(current / currentSpline.Length);
                Quaternion  rot = currentSpline.GetOrientationOnSpline(current / currentSpline.Length);
                if(!proc(current, pos, rot))
                    return;

                last = current;
                current += step;
            }

            if(last < currentSpline.Length)
            {
                Vector3     pos = currentSpline.GetPositionOnSpline(1.0f);
                Quaternion  rot = currentSpline.GetOrientationOnSpline(1.0f);
                // The return value of this final call is ignored.
                proc(last, pos, rot);
            }
        }
    }
}
