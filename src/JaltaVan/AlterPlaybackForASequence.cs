/*
 * For the first five seconds of running time, lowers the sequence's playback rate by one per
 * second.
 */
using UnityEngine;

namespace JaltaVan
{
    public class AlterPlaybackForASequence : MonoBehaviour
    {
        public USSequencer sequence;

        float runningTime = 0;
        void Update()
        {
            runningTime += Time.deltaTime;
            if (sequence == null || runningTime > 5)
                return;

            sequence.PlaybackRate -= Time.deltaTime * 1;
        }
    }

}
