// Stand-in for the uSequencer package's USSequencer: a cutscene timeline whose running time advances
// by Time.deltaTime * PlaybackRate while it plays (tracks are not played back).
using UnityEngine;

public class USSequencer : MonoBehaviour
{
    public delegate void PlaybackDelegate(USSequencer sequencer);
    public delegate void UpdateDelegate(USSequencer sequencer, float newRunningTime);

    public event PlaybackDelegate PlaybackFinished;
    public event UpdateDelegate AfterUpdate;

    [SerializeField] float duration = 10f;
    [SerializeField] float playbackRate = 1f;
    [SerializeField] float runningTime;
    bool playing;

    public float PlaybackRate { get { return playbackRate; } set { playbackRate = value; } }
    public float RunningTime { get { return runningTime; } set { runningTime = Mathf.Clamp(value, 0f, duration); } }

    public void Play()
    {
        playing = true;
    }

    public void Stop()
    {
        playing = false;
        runningTime = 0f;
    }

    // Played forward it finishes at Duration, played backward (a negative rate) at 0.
    void Update()
    {
        if (!playing)
            return;
        RunningTime = runningTime + Time.deltaTime * playbackRate;
        if (AfterUpdate != null)
            AfterUpdate(this, runningTime);
        if (playing && (playbackRate >= 0f ? runningTime >= duration : runningTime <= 0f))
        {
            playing = false;
            if (PlaybackFinished != null)
                PlaybackFinished(this);
        }
    }
}
