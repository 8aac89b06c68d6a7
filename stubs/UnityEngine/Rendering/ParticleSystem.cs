// Stand-in for the engine's ParticleSystem: play state (playing for its duration plus particle lifetime unless
// looping), emitted counts, and the modules' values kept; no particles are simulated or drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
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
            public int maxParticles = 1000;
            public MinMaxCurve rateOverTime = 10f;
            public bool forceEnabled;
            public MinMaxCurve forceX, forceY, forceZ;
            public ParticleSystemSimulationSpace forceSpace;
        }

        internal Data data = new Data();
        bool _playing, _paused, _emitting;
        float _playStart;
        int _particles;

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
            if (!_playing || _paused || data.loop)
                return;
            if (Elapsed >= data.duration)
                _emitting = false;
            if (Elapsed >= data.duration + data.startLifetime.constantMax)
            {
                _playing = false;
                _particles = 0;
            }
        }

        public bool isPlaying { get { Settle(); return _playing && !_paused; } }
        public bool isStopped { get { Settle(); return !_playing && !_paused; } }

        public int particleCount
        {
            get
            {
                Settle();
                int n = _particles;
                if (_emitting && !_paused)
                    n += (int)(Math.Min(Elapsed, data.startLifetime.constantMax) * data.rateOverTime.constantMax);
                return Math.Min(n, data.maxParticles);
            }
        }

        ParticleSystem[] Family(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public void Play() { Play(true); }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                if (ps._paused)
                {
                    ps._paused = false;
                    continue;
                }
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
                ps._playing = ps._emitting = ps._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                    ps._particles = 0;
            }
        }

        public void Pause() { Pause(true); }

        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren))
                if (ps._playing)
                    ps._paused = true;
        }

        public void Clear() { Clear(true); }

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren))
                ps._particles = 0;
        }

        public void Emit(int count)
        {
            _particles = Math.Min(_particles + count, data.maxParticles);
        }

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

            public float duration { get { return _ps.data.duration; } set { _ps.data.duration = value; } }
            public bool loop { get { return _ps.data.loop; } set { _ps.data.loop = value; } }
            public bool playOnAwake { get { return _ps.data.playOnAwake; } set { _ps.data.playOnAwake = value; } }
            public MinMaxCurve startLifetime { get { return _ps.data.startLifetime; } set { _ps.data.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return _ps.data.startSpeed; } set { _ps.data.startSpeed = value; } }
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
            public MinMaxCurve y { get { return _ps.data.forceY; } set { _ps.data.forceY = value; } }
            public MinMaxCurve z { get { return _ps.data.forceZ; } set { _ps.data.forceZ = value; } }
            public ParticleSystemSimulationSpace space { get { return _ps.data.forceSpace; } set { _ps.data.forceSpace = value; } }
        }
    }
}
