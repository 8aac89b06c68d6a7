/*
 * Gives this NavNPCController subtype its per-character constants: only layer 0 is listed as
 * non-synced, the run speed increase is zero, and the smoothing value is 25.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class WorkerController : NavNPCController
    {
        protected override void SetupPerCharTypeConsts()
        {
            _nonSyncedLayers = new int[1];
            _nonSyncedLayers[0] = 0;
            c_runAnimatorSpeedIncrease = 0;
            c_horizSpeedSmoothBasedOnAnimatorSpeed = 25; 
        }

    }
}
