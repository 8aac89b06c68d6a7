// Stand-in for the Mesh Animator package (MeshAnimator, MeshAnimation, MeshAnimatorManager): baked
// vertex animations are not drawn; the component keeps which clip plays, as Play and Crossfade set.
using UnityEngine;

public class MeshAnimation : ScriptableObject
{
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
        currentAnimation = defaultAnimation != null ? defaultAnimation : animations.Length > 0 ? animations[0] : null;
    }

    public void Play(int index, bool restart)
    {
        currentAnimation = animations[index];
    }

    // Blends are not drawn: the new clip plays at once.
    public void Crossfade(int index, float speed, bool restart)
    {
        currentAnimation = animations[index];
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
