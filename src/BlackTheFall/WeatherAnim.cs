/*
 * Produces wind sway and character-brushing shake on vegetation by writing shader properties into
 * one MaterialPropertyBlock shared by all child mesh renderers, and by rebuilding force curves for
 * child particle systems. Each instance registers in a static list on Awake, and Update does
 * nothing until InitData caches renderers and particle systems and creates the block. Each frame,
 * Update eases local wind values toward WeatherSettings, advances a wrapped shake phase and pushes
 * everything to the renderers. FixedUpdate advances per-actor shake state, which Update then
 * uploads as fixed-size arrays. ActorInteractData records are added on trigger enter and removed
 * on exit.
 */
using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{
	// Intended to be attached to anything with vegetation for making wind sway animation work.
	public class WeatherAnim : MonoBehaviour
	{
		// Max actors to have interact with grass.
		const int _maxActorsInteractNo = 4;
		
		// Statics.
		
		public static List<WeatherAnim> weatherAnimInitList;
		
		// References and cached data.
		
		protected List<Renderer> _meshes;
		/// <summary>
		/// A single block is applied to every cached renderer, so all child meshes share identical
		/// wind and actor values.
		/// </summary>
		protected MaterialPropertyBlock _materialProps;
		protected List<ParticleSystem> _psys;
		
		/// <summary>
		/// Every actor currently inside the trigger; only the first _maxActorsInteractNo are
		/// simulated and uploaded.
		/// </summary>
		private List<ActorInteractData> _actors;
		
		// Parameters.
		
		public float windBend = 1.0f;
		public float windShakeSpeed = 1.0f;
		public float windShakeTurbulenceX = 1.0f;
		public float windShakeTurbulenceZ = 1.0f;
		public float windShakeNoise = 1.0f;
		public float windShakeScaling = 0.2f;
		public float windBendHeight = 1.0f;
		public float windParticleForce = 100.0f;
		public float windParticleFullForceLifetime = 0.5f;
		public float windParticleTurbulenceForce = 0.2f;
		
		// Dynamic parameters.
		
		private Vector3 _currWindDir = new Vector3(1,0,0);
		/// <summary>
		/// float.MaxValue means "not yet synced": the first _UpdateGlobalWindChange copies
		/// WeatherSettings outright instead of easing toward it.
		/// </summary>
		private float _currWindStrength = float.MaxValue;
		private float _currWindShakeSpeed;
		private Vector2 _currWindTurbulence = new Vector2(0,0);
		public float windDirChange = 5.0f;
		public float windStrengthChange = 5.0f;
		public float windShakeSpeedChange = 1000.0f;
		public float windTurbulenceChange = 5.0f;
		
		protected float windShakeTime = 0.0f;
		
		// Actor interaction parameters.
		
		public float actorShakeAmplitude = 0.5f;
		public float actorShakeSpeed = 1.0f;
		public float actorShakeDuration = 2.0f;
		
		private Vector4[] _actorsPos = new Vector4[_maxActorsInteractNo];
		private float[] _actorsShakePower = new float[_maxActorsInteractNo];
		
		void Awake()
		{
			// Created by the first instance to wake; this class only adds entries.
			if( weatherAnimInitList == null )
			{
				weatherAnimInitList = new List<WeatherAnim>();
			}
			
			weatherAnimInitList.Add( this );
			
			// Created here rather than in InitData, so trigger callbacks and FixedUpdate work
			// before initialization.
			_actors = new List<ActorInteractData>();
		}
		
		public void InitData()
		{
			// Renable because we're deferring init until the weather manager is ready to update it.
			enabled = true;
			
			// Cache renderers and our material properties.
			
			_meshes = new List<Renderer>();
			// GetComponentsInChildren includes this GameObject itself; only MeshRenderers are
			// collected, not other renderer types.
			MeshRenderer[] allRenderers = GetComponentsInChildren<MeshRenderer>();
			foreach( MeshRenderer r in allRenderers )
			{
				_meshes.Add( r );
			}
			
			_materialProps = new MaterialPropertyBlock();
		
			// Cache particle systems with wind forces, if any, and their force modules.
			
			_psys = new List<ParticleSystem>();
			ParticleSystem[] allParticles = GetComponentsInChildren<ParticleSystem>();
			foreach( ParticleSystem p in allParticles )
			{
				_psys.Add( p );
				
				// The module is a handle onto the system, so setting its fields changes the
				// particle system. World space keeps the wind force independent of the object's
				// rotation.
				ParticleSystem.ForceOverLifetimeModule force = p.forceOverLifetime;
				force.enabled = true;
				force.space = ParticleSystemSimulationSpace.World;
			}
		
			// Push these properties to all renders.
			
			_UpdateProps();
			
			foreach( Renderer r in _meshes )
			{
				r.SetPropertyBlock( _materialProps );
			}
		}

		/// <summary>
		/// Refreshes every parameter and is used by InitData and UpdateParameters; Update refreshes
		/// only the time-varying subset.
		/// </summary>
		protected void _UpdateProps()
		{
			_UpdateGlobalWindChange();
		
			// Pull from globals.
			
			_UpdateGlobalProps();
			
			_materialProps.SetFloat( "WindBendFactor", windBend );
			_materialProps.SetFloat( "WindShakeTurbulenceFactorX", windShakeTurbulenceX );
			_materialProps.SetFloat( "WindShakeTurbulenceFactorZ", windShakeTurbulenceZ );
			_materialProps.SetFloat( "WindShakeNoiseFactor", windShakeNoise );
			_materialProps.SetFloat( "WindShakeScaling", windShakeScaling );
			_materialProps.SetFloat( "WindBendHeight", windBendHeight );
			_materialProps.SetFloat( "WindShakeTime", windShakeTime );
			
			_UpdateActorInteractionParams();
		}
		
		protected void _UpdateGlobalProps()
		{
			// Pull from globals.
			
			Vector4 windDir = new Vector4( _currWindDir.x, _currWindDir.y, _currWindDir.z );
			// Uses the eased copies, not WeatherSettings directly; turbulence y is sent as the
			// vector's z.
			_materialProps.SetVector( "WindDir", windDir );
			_materialProps.SetFloat( "WindStrength", _currWindStrength );
			Vector4 turbulence = new Vector4( _currWindTurbulence.x, 0, _currWindTurbulence.y );
			_materialProps.SetVector( "WindTurbulence", turbulence );
		}
		
		/// <summary>
		/// Moves param toward target by speed·deltaTime without overshooting. Example: 0 toward 1
		/// at speed 5 with deltaTime 0.02 steps 0.1 per frame and lands exactly on 1 after ten
		/// frames.
		/// </summary>
		protected void _UpdateGlobalWindParam( ref float param, float target, float speed )
		{
			if( param < target )
			{
                param += speed * Time.deltaTime;
				
				if( param > target )
				{
					param = target;
				}
			}
			else if( param > target )
			{
                param -= speed * Time.deltaTime;
				
				if( param < target )
				{
					param = target;
				}
			}
		}
		
		protected void _UpdateGlobalWindChange()
		{
			// Evolve global wind parameters.
			
			if( _currWindStrength == float.MaxValue )
			{
				_currWindDir = WeatherSettings.windDir;
				_currWindStrength = WeatherSettings.windStrength;
				_currWindShakeSpeed = WeatherSettings.windShakeSpeed;
				_currWindTurbulence = WeatherSettings.windTurbulence;
			}
			else
			{
				// Each component eases on its own, so the direction vector is not renormalised
				// during a change.
				_UpdateGlobalWindParam( ref _currWindDir.x, WeatherSettings.windDir.x, windDirChange );
				_UpdateGlobalWindParam( ref _currWindDir.y, WeatherSettings.windDir.y, windDirChange );
				_UpdateGlobalWindParam( ref _currWindDir.z, WeatherSettings.windDir.z, windDirChange );
				_UpdateGlobalWindParam( ref _currWindStrength, WeatherSettings.windStrength, windStrengthChange );
				_UpdateGlobalWindParam( ref _currWindShakeSpeed, WeatherSettings.windShakeSpeed, windShakeSpeedChange );
				_UpdateGlobalWindParam( ref _currWindTurbulence.x, WeatherSettings.windTurbulence.x, windTurbulenceChange );
				_UpdateGlobalWindParam( ref _currWindTurbulence.y, WeatherSettings.windTurbulence.y, windTurbulenceChange );
			}
		}
		
		public void Update()
		{
			if( _materialProps == null )
				return;

			_UpdateGlobalWindChange();
			
			// Example: windShakeSpeed 1, global shake speed 100 and deltaTime 0.02 advance the
			// phase by 0.02 radians.
			windShakeTime += Time.deltaTime * windShakeSpeed * _currWindShakeSpeed/100.0f;
			
			// A loop rather than a single subtraction, so even a large jump ends within one 2π
			// cycle.
			while( windShakeTime > Mathf.PI*2.0f )
			{
				windShakeTime -= Mathf.PI*2.0f;
			}
			
			_materialProps.SetFloat( "WindShakeTime", windShakeTime );
			
			_UpdateGlobalProps();
			
			_UpdateActorInteractionParams();
			
			if( EnvManager.IsUsingTimeOfDay() )
			{
				_materialProps.SetFloat( "_ApplyScattering", 1.0f );
			}
			else
			{
				_materialProps.SetFloat( "_ApplyScattering", 0.0f );
			}
			
			for( int r = 0, rCount = _meshes.Count; r < rCount; r++ )
			{
				_meshes[r].SetPropertyBlock( _materialProps );
			}
			
			// The curves are rebuilt every frame, and the random turbulence is drawn once and
			// shared by all child systems.
			if( _psys.Count > 0 )
			{
				float randomForceX = Random.Range( -1.0f, 1.0f ) * windParticleTurbulenceForce;
				float randomForceZ = Random.Range( -1.0f, 1.0f ) * windParticleTurbulenceForce;
				AnimationCurve forceX = new AnimationCurve();
				AnimationCurve forceZ = new AnimationCurve();
				// A ramp length of zero gives one key, a constant force for the whole lifetime.
				// Otherwise the force ramps from 0 at birth to full at
				// windParticleFullForceLifetime of normalised lifetime. Example: direction x 1,
				// random 0.1, force 100, strength 0.5 give (1+0.1)·100·0.5 = 55.
				if( windParticleFullForceLifetime == 0.0f )
				{
					forceX.AddKey( 0.0f, (_currWindDir.x + randomForceX) * windParticleForce * _currWindStrength );
					forceZ.AddKey( 0.0f, (_currWindDir.z + randomForceZ) * windParticleForce * _currWindStrength );
				}
				else
				{
					forceX.AddKey( 0.0f, 0.0f );
					forceX.AddKey( windParticleFullForceLifetime, (_currWindDir.x + randomForceX) * windParticleForce * _currWindStrength );
					forceZ.AddKey( 0.0f, 0.0f );
					forceZ.AddKey( windParticleFullForceLifetime, (_currWindDir.z + randomForceZ) * windParticleForce * _currWindStrength );
				}
				
				for( int ps = 0, psCount = _psys.Count; ps < psCount; ps++ )
				{
					ParticleSystem.ForceOverLifetimeModule force = _psys[ps].forceOverLifetime;
					force.x = new ParticleSystem.MinMaxCurve( 1.0f, forceX );
					force.z = new ParticleSystem.MinMaxCurve( 1.0f, forceZ );
				}
			}
		}
		
		public void FixedUpdate()
		{
			_UpdateActorInteractions();
		}
		
		public void UpdateParameters()
		{
			if( _meshes == null || _materialProps == null )
				return;
			
			_UpdateProps();
		
			for( int r = 0, rCount = _meshes.Count; r < rCount; r++ )
			{
				_meshes[r].SetPropertyBlock( _materialProps );
			}
		}
		
		private int _ActorInteractPresent( CommonCharController c )
		{
			for( int a = 0; a < _actors.Count; a++ )
			{
				if( _actors[a].actor == c )
				{
					return a;
				}
			}
			
			// Not-found sentinel tested by both trigger handlers.
			return int.MaxValue; // Unused index.
		}
		
		private void OnTriggerEnter( Collider other )
		{
			PlayerTrigger player = other.GetComponent<PlayerTrigger>();
			
			if( player )
			{
				CommonCharController actor = player.controller;
				
				if( actor )
				{
					// Only actors flagged to shake grass are tracked, and an actor already listed
					// is not added again.
					if( actor.actorShakesGrass && _ActorInteractPresent(actor) == int.MaxValue )
					{
						Debug.Log( "Interact with actor " + actor.name );
						
						ActorInteractData interactor = new ActorInteractData();
						interactor.Init( actor );
						
						_actors.Add( interactor );
					}
				}
			}
		}
		
		private void OnTriggerExit( Collider other )
		{
			PlayerTrigger player = other.GetComponent<PlayerTrigger>();
			
			if( player )
			{
				CommonCharController actor = player.controller;
				int actorIndex = _ActorInteractPresent(actor);
				
				if( actorIndex != int.MaxValue )
				{
					Debug.Log( "No longer interacting with actor " + actor.name );
					_actors.RemoveAt( actorIndex );
				}
			}
		}
	
		protected void _UpdateActorInteractions()
		{
			// Actors past the fourth stay listed but are skipped until earlier ones leave.
			int num = (_actors.Count > _maxActorsInteractNo)?_maxActorsInteractNo:_actors.Count;
			
			for( int i = 0; i < num; i++ )
			{
				float travelDist = Vector3.Distance( _actors[i].actor.transform.position, _actors[i].priorActorPos );
				bool justStopped = false;
				
				// Determine stoppage and start/end phases thereof.
				
				if( travelDist <= _actors[i].actor.actorStopSpeed * Time.deltaTime )
				{
					if( !_actors[i].actorStopped )
					{
						// Entering the stopped state stamps the stop time and resets the travel
						// statistics, so the decay below starts from here.
						justStopped = true;
						_actors[i].actorStopped = true;
						_actors[i].actorStopTime = Time.time;
						
						_actors[i].actorLastTravelDistance = 0.0f;
						_actors[i].actorLastTravelVelocity = 0.0f;
						_actors[i].actorDistanceSinceStop = 0.0f;
					}
				}
				else
				{
					if( _actors[i].actorStopped )
					{
						// justStopped is also set when movement resumes, so it marks any change of
						// state.
						_actors[i].actorStopped = false;
						justStopped = true;
					}
					
					_actors[i].actorLastTravelDistance = travelDist;
					_actors[i].actorDistanceSinceStop += travelDist;
					
					// Skips the velocity update on a zero-length step instead of dividing by zero.
					if( Time.deltaTime != 0.0f )
					{
						_actors[i].actorLastTravelVelocity = travelDist/Time.deltaTime;
					}
				}
				
				_actors[i].priorActorPos = _actors[i].actor.transform.position;
				
				// Stopped or not, figure amount of shake interp.
				
				if( _actors[i].actorStopped )
				{
					// While stopped, shake fades linearly from shakePercentage over
					// actorShakeDuration, shaped by a 0..1 cosine. Example: shakePercentage 1,
					// duration 2, speed 1, 0.5 s after stopping give 0.75·0.94 ≈ 0.70 power and
					// settle ≈ 0.30.
					float shakeEndTime = actorShakeDuration * _actors[i].shakePercentage;
					float stopEndTime = _actors[i].actorStopTime + shakeEndTime;
					
					if( Time.time >= stopEndTime )
					{
						_actors[i].settlePercentage = 1.0f;
						_actors[i].currShakePower = 0.0f;
						_actors[i].shakePercentage = 0.0f;
					}
					else
					{
						float currShakeTime = Time.time - _actors[i].actorStopTime;
						_actors[i].currShakePower = _actors[i].shakePercentage - (currShakeTime/actorShakeDuration);
						
						if( _actors[i].currShakePower < 0.0f )
							_actors[i].currShakePower = 0.0f;
						
						float currShakeSin = Mathf.Cos( currShakeTime * actorShakeSpeed ) * 0.5f + 0.5f;
						_actors[i].currShakePower *= currShakeSin;
						
						_actors[i].settlePercentage = 1.0f - _actors[i].currShakePower;
					}
				}
				else
				{
					// While moving, within the first settle·travelToShakeGrass units, shake is
					// 1−settle plus the fraction of that distance covered. Past it, shake grows by
					// 2 per second, restarting from 1−settle on the step that movement resumes.
					// With settle 0 the limit is 0, so only the time branch runs and the division
					// never sees zero.
					float shakeTraveLimit = _actors[i].settlePercentage * _actors[i].actor.travelToShakeGrass;
					
					if( _actors[i].actorDistanceSinceStop < shakeTraveLimit )
					{
						_actors[i].shakePercentage = 1.0f - _actors[i].settlePercentage;
						_actors[i].shakePercentage += _actors[i].actorDistanceSinceStop/shakeTraveLimit;
					}
					else
					{
						if( justStopped )
						{
							_actors[i].shakePercentage = 1.0f - _actors[i].settlePercentage;
						}
						
						_actors[i].shakePercentage += 2.0f*Time.deltaTime;
					}
					
					if( _actors[i].shakePercentage > 1.0f )
					{
						_actors[i].shakePercentage = 1.0f;
					}
					
					// Account for speed.
					
					if( _actors[i].actorLastTravelVelocity < _actors[i].actor.speedToShakeGrass )
					{
						_actors[i].shakePercentage *= _actors[i].actorLastTravelVelocity/_actors[i].actor.speedToShakeGrass;
					}
					
					_actors[i].currShakePower = _actors[i].shakePercentage;
				}
			
				// Finally, add in actor's built in actor shaking.
				
				_actors[i].currShakePower *= actorShakeAmplitude * _actors[i].actor.actorShakeAmplitude;
			}
		}
		
		/// <summary>
		/// The w component holds 1/actorShakeRadius. Unused slots get zero power but keep their
		/// last position, and both arrays are uploaded in full.
		/// </summary>
		private void _UpdateActorInteractionParams()
		{
			for( int i = 0; i < _maxActorsInteractNo; i++ )
			{
				if( i < _actors.Count )
				{
					_actorsPos[i].x = _actors[i].actor.transform.position.x;
					_actorsPos[i].y = _actors[i].actor.transform.position.y;
					_actorsPos[i].z = _actors[i].actor.transform.position.z;
					_actorsPos[i].w = 1.0f/_actors[i].actor.actorShakeRadius;
					_actorsShakePower[i] = _actors[i].currShakePower;
				}
				else
				{
					_actorsShakePower[i] = 0.0f;
				}
			}
			
			_materialProps.SetVectorArray( "ActorPos", _actorsPos );
			_materialProps.SetFloatArray( "ActorShakePower", _actorsShakePower );
		}
	}
	
	internal class ActorInteractData
	{
		public CommonCharController actor;
		
		public bool actorStopped;
		
		public Vector3 priorActorPos;
		public float actorStopTime;
		
		public float actorDistanceSinceStop;
		public float actorLastTravelDistance;
		public float actorLastTravelVelocity;
		
		public float shakePercentage;
		public float settlePercentage;
		
		public float currShakePower;
		
		public void Init( CommonCharController a )
		{
			actor = a;
			// Starts stopped with settle 0, so the first moving step sets justStopped and jumps
			// shake to 1 before speed scaling.
			actorStopped = true;
			priorActorPos = actor.transform.position; // start where you are and allow movement after init
			actorStopTime = 0.0f;
			actorDistanceSinceStop = 0.0f;
			actorLastTravelDistance = 0.0f;
			actorLastTravelVelocity = 0.0f;
			shakePercentage = 0.0f;
			settlePercentage = 0.0f;
			currShakePower = 0.0f;
		}
	}
}
