// Stand-in for the engine's audio: clips with a length, sources that keep what is set and play in time
// (a non-looping clip stops once its length has passed), the listener's global volume, and
// mixers whose snapshots record the one last transitioned to. Nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        int m_Samples;
        int m_Frequency = 44100;

        // how the host makes a clip of a given length (lengthSamples / frequency seconds)
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, m_Samples = lengthSamples, m_Frequency = frequency };
        }

        public float length { get { return m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f; } }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        static readonly Action s_tick = Tick;

        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        float m_Time;
        bool m_Playing;
        bool m_Paused;
        float m_OneShots;

        public AudioSource()
        {
            if (!Runtime.frameHooks.Contains(s_tick))
                Runtime.frameHooks.Add(s_tick);
        }

        void OnEnable()
        {
            if (playOnAwake && clip != null)
                Play();
        }

        void OnDisable()
        {
            m_Playing = m_Paused = false;
            m_OneShots = 0f;
        }

        public bool isPlaying { get { return m_Playing || m_OneShots > 0f; } }

        public float time
        {
            get { return m_Time; }
            set { m_Time = clip != null ? Mathf.Clamp(value, 0f, clip.length) : 0f; }
        }

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled)
                return;
            m_Playing = true;
            m_Paused = false;
            m_Time = 0f;
        }

        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null && isActiveAndEnabled)
                m_OneShots = Math.Max(m_OneShots, clip.length / Math.Max(Math.Abs(pitch), 0.01f));
        }

        public void Stop()
        {
            m_Playing = m_Paused = false;
            m_Time = 0f;
            m_OneShots = 0f;
        }

        public void Pause()
        {
            if (!m_Playing)
                return;
            m_Playing = false;
            m_Paused = true;
        }

        public void UnPause()
        {
            if (!m_Paused)
                return;
            m_Paused = false;
            m_Playing = true;
        }

        // audio runs in real time at its pitch
        void Advance(float dt)
        {
            m_OneShots = Math.Max(0f, m_OneShots - dt);
            if (!m_Playing)
                return;
            if (clip == null)
            {
                m_Playing = false;
                return;
            }
            m_Time += dt * Math.Abs(pitch);
            if (m_Time < clip.length)
                return;
            if (loop && clip.length > 0f)
                m_Time %= clip.length;
            else
            {
                m_Playing = false;
                m_Time = 0f;
            }
        }

        static void Tick()
        {
            foreach (Object o in Runtime.FindObjects(typeof(AudioSource), false))
            {
                AudioSource s = (AudioSource)o;
                if (s.isActiveAndEnabled)
                    s.Advance(Time.unscaledDeltaTime);
            }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerSnapshot : Object
    {
        public AudioMixer audioMixer { get; internal set; }

        public void TransitionTo(float timeToReach)
        {
            // The snapshot becomes active at once and timeToReach is ignored. Unity blends the
            // mixer toward the snapshot over that many seconds.
            audioMixer.m_Active = this;
        }
    }

    public class AudioMixer : Object
    {
        List<AudioMixerSnapshot> m_Snapshots = new List<AudioMixerSnapshot>();
        internal AudioMixerSnapshot m_Active;

        // a snapshot the code names is one of the mixer's: made the first time it is asked for
        public AudioMixerSnapshot FindSnapshot(string name)
        {
            foreach (AudioMixerSnapshot s in m_Snapshots)
                if (s.name == name)
                    return s;
            // Unity returns null for a name the mixer has no snapshot for. This stub adds a new,
            // empty snapshot instead.
            AudioMixerSnapshot n = new AudioMixerSnapshot { name = name, audioMixer = this };
            m_Snapshots.Add(n);
            return n;
        }
    }
}
