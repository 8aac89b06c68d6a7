/*
 * Plays and stops a particle system, and optionally scales its start speed and emission rate every
 * frame from two data ports. _Init captures baseline values, and each connected port multiplies
 * its baseline by the absolute value of its input. Reset stops the system and clears live
 * particles.
 */
using UnityEngine;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [AttachToObject(typeof(ParticleSystem))]
    [NodeDescription("Particle Sys", "Components", 1.0f, 0.82f, 0.026f)]
    public class ParticleSysNode : Node { 
        [InputCommandPort("Play","OnPlay")]
        private CommandPort play;
        [InputCommandPort("Stop", "OnStop")]
        private CommandPort stop;

        [InputDataPort("StartSpeed", "")]
        private DataPort<float> inStartSpeed;
        [InputDataPort("EmissionRate", "")]
        private DataPort<float> inEmissionRate;

        public ParticleSystem particleSys;

        /// <summary>
        /// Baselines captured once in _Init; every later frame scales from these, not from the
        /// previous frame's value, so the scaling does not compound.
        /// </summary>
        protected float _startSpeed;
        protected float _startEmissionRateConstant;

        protected override void _Init() {
            if (particleSys == null) {
                NodeError("ParticleSysNode has null particle system!");

                return;
            }

            _startSpeed = particleSys.startSpeed;
            _startEmissionRateConstant = particleSys.emission.rate.constant;
        }

        protected override void _Reset() {
            if (particleSys) {
                particleSys.Stop();
                particleSys.Clear();
            }
        }
    
        private void OnPlay() {
            if (particleSys) {
                particleSys.Play();
            }
        }
        
        private void OnStop() {    
            if (particleSys) {
                particleSys.Stop();    
            }
        }

        private void Update() {
            if (inStartSpeed.Connected) {            
                // Example: a baseline start speed of 5 and an input of -0.5 give 2.5, since the
                // sign is dropped.
                particleSys.startSpeed = _startSpeed * Mathf.Abs(inStartSpeed.Value);
            }

            if (inEmissionRate.Connected) {
                // The emission module is a struct wrapper over the system, so assigning rate on
                // this copy still changes the particle system.
                ParticleSystem.EmissionModule emissModule = particleSys.emission;
                emissModule.rate = new ParticleSystem.MinMaxCurve(_startEmissionRateConstant * Mathf.Abs(inEmissionRate.Value));
            }
        }
    }
} // namespace
