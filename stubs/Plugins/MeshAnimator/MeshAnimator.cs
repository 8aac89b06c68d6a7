// Stand-in for the Mesh Animator package (MeshAnimator, MeshAnimation, MeshAnimationEvent,
// MeshAnimatorManager): baked vertex animations are not drawn; the component plays the clip that Play
// and Crossfade set over time, looping it or holding it at its end, and sends the clip's events to
// its event receiver as playback passes them.
using UnityEngine;

// An event baked into a clip: the message sent, when (seconds into the clip) and its argument.
public class MeshAnimationEvent
{
    public string methodName;
    public float time;
    public float floatParameter;
}

// A baked clip as the host gives it: its length in seconds, whether it loops, its events.
public class MeshAnimation : ScriptableObject
{
    public float length;
    public bool loop;
    public MeshAnimationEvent[] events = new MeshAnimationEvent[0];
}

public class MeshAnimator : MonoBehaviour
{
    public MeshAnimation[] animations = new MeshAnimation[0];
    public MeshAnimation defaultAnimation;
    public MeshAnimation currentAnimation;
    public GameObject eventReciever;

    public bool Initialized { get; private set; }

    // Ready once started, playing the default clip (the first one) unless a clip was asked for.
    void Start()
    {
        Initialized = true;
        if (currentAnimation == null)
            Play(false);
    }

    public void Play(bool restart)
    {
        SetClip(defaultAnimation != null ? defaultAnimation : animations.Length > 0 ? animations[0] : null, restart);
    }

    public void Play(int index, bool restart)
    {
        SetClip(animations[index], restart);
    }

    // Blends are not drawn: the new clip plays at once.
    public void Crossfade(int index, float speed, bool restart)
    {
        SetClip(animations[index], restart);
    }

    float animTime;
    int plays;

    // Another clip starts from its beginning; the clip already playing goes on unless restarted.
    void SetClip(MeshAnimation clip, bool restart)
    {
        if (clip != currentAnimation || restart)
        {
            animTime = 0f;
            plays++;
        }
        currentAnimation = clip;
    }

    // Advances the clip and sends the events in [before, now); a clip that plays once also sends those
    // at its very end, then holds there. An event handler that starts a clip ends this frame's sending.
    void Update()
    {
        MeshAnimation clip = currentAnimation;
        if (clip == null || clip.length <= 0f || (!clip.loop && animTime >= clip.length))
            return;
        int play = plays;
        float from = animTime;
        float to = clip.loop ? from + Time.deltaTime : Mathf.Min(from + Time.deltaTime, clip.length);
        animTime = clip.loop ? to % clip.length : to;
        GameObject receiver = eventReciever != null ? eventReciever : gameObject;
        while (true)
        {
            float end = Mathf.Min(to, clip.length);
            foreach (MeshAnimationEvent e in clip.events)
                if (play == plays && e.time >= from && (e.time < end || e.time == end && end == clip.length))
                    receiver.SendMessage(e.methodName, e.floatParameter, SendMessageOptions.DontRequireReceiver);
            if (play != plays || !clip.loop || to < clip.length)
                return;
            from = 0f;
            to -= clip.length;
        }
    }
}

public class MeshAnimatorManager : MonoBehaviour
{
    static MeshAnimatorManager s_instance;

    public bool forceAnimDecompress;

    public static MeshAnimatorManager Instance
    {
        get
        {
            if (s_instance == null)
            {
                GameObject go = new GameObject("MeshAnimatorManager");
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<MeshAnimatorManager>();
            }
            return s_instance;
        }
    }
}
