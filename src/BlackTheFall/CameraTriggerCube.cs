using UnityEngine;

namespace BlackTheFall
{
    public partial class CameraTriggerCube
    {
        /// <summary>
        /// The view of an isolated cube for a player at playerPos, from the ISOLATED settings of its
        /// camera type. The spline vectors come from the exit face of the cube's spline, or from the
        /// cube's own heading when it has none. pos stays zero when the cube has no view to give.
        /// </summary>
        public void ComputeIsolatedCubeView(Vector3 playerPos, out Vector3 pos, out Vector3 lookat)
        {
            const int s = (int)CAM_CUBE_SETTINGS.ISOLATED;
            Vector3 forward, right;
            CameraTriggerFace face = _spline != null && _spline.GetComponent<PreprocessSpline>() ? GetExitFace(_spline) : null;
            if (face)
            {
                ComputeSplineVectors(face, CAM_CUBE_SETTINGS.ISOLATED, out forward, out right);
            }
            else
            {
                forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
                right = Vector3.Cross(Vector3.up, forward);
            }

            Vector3 posBias, lookBias;
            switch (_camTypes[s])
            {
                case CAM_TYPE.FOLLOWING:
                    ComputeFollowingCamBiases(followingCam_inFront[s], followingCam_height[s], followingCam_fromSpline[s],
                        followingCam_horizLook[s], followingCam_vertLook[s], forward, right, out posBias, out lookBias);
                    pos = playerPos + posBias;
                    lookat = playerPos + lookBias;
                    break;

                case CAM_TYPE.FIXED_ON_PLAYER:
                    ComputeFixedOnPlayerCamBiases(fixedCam_inFront[s], fixedCam_height[s], fixedCam_pos[s], forward, out posBias, out lookBias);
                    pos = posBias;
                    lookat = playerPos + lookBias;
                    break;

                case CAM_TYPE.STATIC:
                    pos = staticCam_pos[s];
                    lookat = pos + staticCam_orientation[s] * Vector3.forward;
                    break;

                default:
                    pos = Vector3.zero;
                    lookat = playerPos;
                    break;
            }
        }
    }
}
