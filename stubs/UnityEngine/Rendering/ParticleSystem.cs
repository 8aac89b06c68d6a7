// Stand-in for the engine's ParticleSystem: play state (playing for its duration plus particle lifetime unless
// looping) and the modules' values kept; no particles are simulated or drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemCurveMode { Curve = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        // the values of all modules, copied with the component
        [Serializable]
        internal class Data
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve rateOverTime = 10f;
            public bool forceEnabled;
            public MinMaxCurve forceX, forceZ;
            /// <summary>
            /// A new system's force space is 0, which Unity calls Local. This stub's enum has no
            /// member for that value.
            /// </summary>
            public ParticleSystemSimulationSpace forceSpace;
        }

        internal Data data = new Data();
        bool _playing, _emitting;
        float _playStart;

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ForceOverLifetimeModule forceOverLifetime { get { return new ForceOverLifetimeModule(this); } }

        // the old direct settings
        public float startLifetime { get { return data.startLifetime.constantMax; } set { data.startLifetime = value; } }
        public float startSpeed { get { return data.startSpeed.constantMax; } set { data.startSpeed = value; } }
        public Color startColor { get { return data.startColor.color; } set { data.startColor = value; } }

        float Elapsed { get { return Time.time - _playStart; } }

        // A system that does not loop stops emitting after its duration and ends once its last particles die.
        void Settle()
        {
            if (!_playing || data.loop)
                return;
            if (Elapsed >= data.duration)
                _emitting = false;
            if (Elapsed >= data.duration + data.startLifetime.constantMax)
                _playing = false;
        }

        public bool isPlaying { get { Settle(); return _playing; } }

        ParticleSystem[] Family(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public void Play() { Play(true); }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                if (ps._playing && ps._emitting)
                    continue;
                ps._playing = ps._emitting = true;
                ps._playStart = Time.time;
            }
        }

        public void Stop() { Stop(true); }
        public void Stop(bool withChildren) { Stop(withChildren, ParticleSystemStopBehavior.StopEmitting); }

        // particles already out are not simulated, so the system counts as stopped at once
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps._playing = ps._emitting = false;
            }
        }

        // there are no particles to clear
        public void Clear() { }

        // play on awake: the system starts whenever its object becomes active, and stops when it goes
        void OnEnable()
        {
            if (data.playOnAwake)
                Play(false);
        }

        void OnDisable()
        {
            Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        public struct MinMaxCurve
        {
            /// <summary>
            /// The default mode, 0, is the value Unity calls Constant. This stub's enum has no
            /// member for it.
            /// </summary>
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this()
            {
                constantMin = constantMax = constant;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = constantMax = multiplier;
                this.curve = curve;
            }

            public float constant { get { return constantMax; } set { constantMin = constantMax = value; } }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            public Color color;

            public MinMaxGradient(Color color) { this.color = color; }

            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
        }

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }

            public MinMaxCurve startLifetime { get { return _ps.data.startLifetime; } set { _ps.data.startLifetime = value; } }
            public float startSpeedMultiplier { get { return _ps.data.startSpeed.constantMax; } set { _ps.data.startSpeed.constantMax = value; } }
            public MinMaxGradient startColor { get { return _ps.data.startColor; } set { _ps.data.startColor = value; } }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }

            public MinMaxCurve rateOverTime { get { return _ps.data.rateOverTime; } set { _ps.data.rateOverTime = value; } }
            public MinMaxCurve rate { get { return rateOverTime; } set { rateOverTime = value; } }
        }

        public struct ForceOverLifetimeModule
        {
            readonly ParticleSystem _ps;
            internal ForceOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get { return _ps.data.forceEnabled; } set { _ps.data.forceEnabled = value; } }
            public MinMaxCurve x { get { return _ps.data.forceX; } set { _ps.data.forceX = value; } }
            public MinMaxCurve z { get { return _ps.data.forceZ; } set { _ps.data.forceZ = value; } }
            public ParticleSystemSimulationSpace space { get { return _ps.data.forceSpace; } set { _ps.data.forceSpace = value; } }
        }
    }
}
