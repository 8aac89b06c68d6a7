// Stand-in for Steamworks.NET's SteamManager component: connects to the Steam client when it wakes
// (only when the host says one runs) and delivers Steam callbacks every frame.
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    static SteamManager s_instance;
    bool m_bInitialized;

    public static bool Initialized
    {
        get { return s_instance != null && s_instance.m_bInitialized && StandIn.Host.SteamRunning; }
    }

    void Awake()
    {
        if (s_instance != null)
        {
            Destroy(this);
            return;
        }
        s_instance = this;
        m_bInitialized = SteamAPI.Init();
        if (!m_bInitialized)
            Debug.Log("[Steamworks.NET] SteamAPI.Init() failed: no Steam client is running.");
    }

    void OnDestroy()
    {
        if (s_instance != this)
            return;
        s_instance = null;
        if (m_bInitialized)
            SteamAPI.Shutdown();
    }

    void Update()
    {
        if (m_bInitialized)
            SteamAPI.RunCallbacks();
    }
}
