// Stand-in for the Final IK plug-in (RootMotion.FinalIK): IK components and solvers that keep the
// targets, bones and weights set on them; nothing is solved, the bones keep their animated pose.
using System;
using UnityEngine;

namespace RootMotion
{
    [Serializable]
    public class BipedReferences
    {
        public Transform head;
        /// <summary>
        /// Only head and spine are kept here; Final IK's BipedReferences also names the root,
        /// pelvis, limb bones and eyes.
        /// </summary>
        public Transform[] spine = new Transform[0];
    }
}

namespace RootMotion.FinalIK
{
    [Serializable]
    public abstract class IKSolver
    {
        [Serializable]
        public class Bone
        {
            public Transform transform;
        }

        public float IKPositionWeight = 1f;

        public void SetIKPositionWeight(float weight) { IKPositionWeight = Mathf.Clamp01(weight); }

        // Solving is left out: the stand-in keeps the pose the bones have.
        public void Update() { }
    }

    [Serializable]
    public class IKSolverHeuristic : IKSolver
    {
        public Transform target;
        public Bone[] bones = new Bone[0];
    }

    [Serializable]
    public class IKSolverCCD : IKSolverHeuristic { }

    [Serializable]
    public class IKSolverAim : IKSolverHeuristic { }

    [Serializable]
    public class IKSolverLookAt : IKSolver
    {
        [Serializable]
        public class LookAtBone : Bone { }

        public Transform target;
        public LookAtBone head = new LookAtBone();
    }

    [Serializable]
    public class IKSolverLimb : IKSolver
    {
        public Transform target;
        public float IKRotationWeight = 1f;

        public void SetIKRotationWeight(float weight) { IKRotationWeight = Mathf.Clamp01(weight); }
    }

    [Serializable]
    public class BipedIKSolvers
    {
        public IKSolverLimb leftFoot = new IKSolverLimb();
        public IKSolverLimb rightFoot = new IKSolverLimb();
        public IKSolverLimb leftHand = new IKSolverLimb();
        public IKSolverLimb rightHand = new IKSolverLimb();
    }

    public class AimIK : MonoBehaviour { public IKSolverAim solver = new IKSolverAim(); }

    public class LookAtIK : MonoBehaviour { public IKSolverLookAt solver = new IKSolverLookAt(); }

    public class CCDIK : MonoBehaviour { public IKSolverCCD solver = new IKSolverCCD(); }

    public class BipedIK : MonoBehaviour
    {
        public BipedReferences references = new BipedReferences();
        public BipedIKSolvers solvers = new BipedIKSolvers();
    }

    [Serializable]
    public class Grounding
    {
        public LayerMask layers;
    }

    public abstract class Grounder : MonoBehaviour
    {
        public Grounding solver = new Grounding();
    }

    public class GrounderBipedIK : Grounder { }
}
