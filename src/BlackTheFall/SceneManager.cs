/*
 * Coordinates one loaded scene: it registers itself with GameManager, collects the checkpoints,
 * splines, colliders, stub spawners and loading jobs that scene objects register, and requests the
 * next scene's loader. Start preloads neighbours, then a coroutine drains loading jobs by
 * priority, initializes pending weather anims, waits for Flux async initialization and finally
 * starts the scene, which marks the loader started, may set the current checkpoint and raises
 * StartEventHandler. RegisterLoadingJob needs Awake to have allocated the queues.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;

namespace BlackTheFall
{
	public class SceneManager : MonoBehaviour
	{
		[Header("Zone id number (1 = factory, etc.)")]
		public int zoneID;

		[Header("Scene order id")]
		public int sceneID; 
	
		[HideInInspector]
		public int globalSceneID;
		
		[Header("Previous loading scene")]
		public Object prevScene;
		public SceneConnector prevConnector;

		[Header("Next loading scene")]
		public Object nextScene;
		public SceneConnector nextConnector;

		[Header("Time of Day")]
		public float startTimeOfDay;
		public float endTimeOfDay;

		public Transform sceneEndPos;

		[HideInInspector]
		public SceneLoadTrigger loadNextTrigger;

		[HideInInspector]
		public int prevZoneID;

		[HideInInspector]
		public int prevSceneID;

		[HideInInspector]
		public int nextZoneID;

		[HideInInspector]
		public int nextSceneID;

		[HideInInspector]
		public bool loadNextScene;

		/// <summary>
		/// Kept sorted by checkpointSequence by RegisterCheckpoint, so index 0 holds the lowest
		/// sequence, used as the scene's entry point.
		/// </summary>
		private List<PlayerCheckpoint> _checkpoints;
		public List<PlayerCheckpoint> Checkpoints { get { return _checkpoints; } }

		private List<Spline> _playerSplines;
		public List<Spline> PlayerSplines { get { return _playerSplines; } }

		private List<Collider> _envColliders;
		public List<Collider> EnvColliders { get { return _envColliders; } }
		public void RegisterEnvCollider(Collider col)
		{
			if(col == null)
				return;
			if(_envColliders == null)
				_envColliders = new List<Collider>();
			_envColliders.Add(col);
		}

		[HideInInspector]
		public string sceneName;
		public string RoomName 
		{ 
			get { return sceneName; }
			set { sceneName = value; }
		}

		public delegate void StartEvent();
		public delegate void StubSpawned(GameObject stubObject);

		public event StartEvent StartEventHandler;
		public event StubSpawned StubSpawnedHandler;

		private SceneLoader _sceneLoader;

		private float _startTime;
		private float _updTime;

		private SceneLoader _nextSceneLoader;
		private bool _neighborScenesReady;

		private List<Collider> _resetColliders;

		/// <summary>
		/// Two queues indexed by job priority, each created on first use and set back to null once
		/// drained; ProcessLoadingJobs treats null as finished.
		/// </summary>
		private Queue<LoadingJob>[] _loadingJobs;
		/// <summary>
		/// Index of the queue being drained; it moves from 0 to 1 to 2, and 2 ends the loop.
		/// </summary>
		private int _currentJobPriority;

		private List<Stub_PrefabSpawner> _stubSpawners;
		private List<WeatherAnim> _weatherAnims;

		private CheckpointAdvance _checkpointAdvance;

		public bool activateNextScene = true;

		private void Awake()
		{
			_startTime = Time.realtimeSinceStartup;
			Debug.Log(" ------ Scene Manager Awake for z" + zoneID + "s" + sceneID + " : " + _startTime);

			if(GameManager.Instance == null)
				throw new System.Exception("SceneManager script cannot find the GameManager object!");
			
			// Scene manager is the first scene member to get loaded, so call this
			GameManager.Instance.RegisterScene(this);
			
			// May be null; Start, StartScene and ProcessLoadingJobs all check for that.
			_sceneLoader = GameManager.Instance.GetSceneLoader(zoneID, sceneID);

			_loadingJobs = new Queue<LoadingJob>[2];

			Flux.GraphRuntimeManager.Instance.ResetAsyncInitialization();
		}

		private void Start()
		{
			Flux.GraphRuntimeManager.Instance.RunAsyncInitializaton();

			_neighborScenesReady = true;
			
			// Preload neighbouring scenes to prevent lags
			if(_sceneLoader != null)
			{
				if(_sceneLoader.autoLoadPrevious)
					ActivateStubs();

				// A nextZoneID of -1 marks the final scene, so nothing is loaded after it.
				if(loadNextScene && nextZoneID != -1)
				{
					LoadNextScene(nextZoneID, nextSceneID, SceneLoadPriority.CRITICAL);
					_neighborScenesReady = false;
				}
			}

			StartCoroutine(ProcessLoadingJobs());
		}

		/// <summary>
		/// Runs once the next scene has loaded: points this scene's jump trigger at that scene's
		/// lowest-sequence checkpoint and its spline, with a camera warp, so sm needs at least one
		/// checkpoint.
		/// </summary>
		private void OnLoadNextScene(SceneManager sm)
		{
			if(loadNextTrigger != null && loadNextTrigger.sceneJumpTrigger != null)
			{
				PlayerCheckpoint checkpoint = sm.Checkpoints[0];
				loadNextTrigger.sceneJumpTrigger.spline = checkpoint.spline;
				loadNextTrigger.sceneJumpTrigger.target = checkpoint.gameObject;
				loadNextTrigger.sceneJumpTrigger.cameraWarp = true;
			}
		}

		private void StartScene()
		{
			if(_sceneLoader != null)
			{
				_sceneLoader.sceneHasStarted = true;
				_sceneLoader.OnSceneCompleted(this);
			}

			SpawnInfoData spawnData = GameDataManager.Instance.SpawnData;
			if(spawnData.ZoneID == zoneID && spawnData.SceneID == sceneID)
			{
				// Only the scene matching the saved spawn zone and scene sets the current
				// checkpoint, to its lowest-sequence one.
				GameManager.Instance.CurrentCheckpoint = _checkpoints[0];
				// The session log's first room is the one the player starts in.
				if(GameManager.Instance.sessionLog != null)
					GameManager.Instance.sessionLog.EnterCheckpoint(_checkpoints[0]);
			}

			if(StartEventHandler != null)
				StartEventHandler();
		}

		private IEnumerator ProcessLoadingJobs()
		{
			// Flushing runs every queued job to completion without yielding; a LOW priority loader
			// instead works within about 2 ms per frame, and switches to flushing for good once
			// its priority reads CRITICAL.
			bool flushJobs = true;

			if (_sceneLoader != null && _sceneLoader.Priority == SceneLoadPriority.LOW)
				flushJobs = false;
					
			while (_currentJobPriority < 2)
			{
				if (_sceneLoader != null)
				{
					if (_sceneLoader.Priority == SceneLoadPriority.CRITICAL)
						flushJobs = true;
				}

				Queue<LoadingJob> loadingJobs = _loadingJobs[_currentJobPriority];
				if (loadingJobs != null)
				{
					float timeQuota = flushJobs ? float.MaxValue : 0.002f;
				
					float startT = Time.realtimeSinceStartup;

					// The same job is peeked again after each yield, so an unfinished job is Run
					// every frame until IsDone; in flush mode it is dequeued and finished after a
					// single Run(true).
					while (loadingJobs.Count != 0 && timeQuota > 0f)
					{
						LoadingJob job = loadingJobs.Peek();
						if (job != null)
						{
							job.Run(flushJobs);
							timeQuota -= Time.realtimeSinceStartup - startT;
						}

						if (flushJobs || job.IsDone())
						{
							loadingJobs.Dequeue();
							job.Finish();
						}
						else
						{
							yield return null;
						}
					}

					// Nulling the emptied queue lets the next pass advance _currentJobPriority.
					if (loadingJobs.Count == 0)
						_loadingJobs[_currentJobPriority] = null;
				}
				else
				{
					_currentJobPriority++;
				}

				if(!flushJobs)
					yield return null;
			}

			// Weather anims queued in the static list are initialized only after all jobs are
			// done, and the list is cleared so none is initialized twice.
			if (WeatherAnim.weatherAnimInitList != null)
			{
				for (int i = 0, count = WeatherAnim.weatherAnimInitList.Count; i < count; i++)
					WeatherAnim.weatherAnimInitList[i].InitData();
				WeatherAnim.weatherAnimInitList.Clear();
			}

			StartCoroutine(WaitForAsyncInit());
		}

		private IEnumerator WaitForAsyncInit()
		{
			while(Flux.GraphRuntimeManager.Instance.AsyncInitPending)
			{
				yield return null;
			}

			StartScene();
		}

		public bool IsNextSceneLoaded()
		{
			// -1 means it's the final scene
			if(nextZoneID == -1)
				return true;

			if(_nextSceneLoader == null)
				return false;

			return _nextSceneLoader.sceneHasStarted;
		}

		public void FlushNextScene()
		{
			// Has no effect once the next scene has started; ProcessLoadingJobs flushes whenever
			// its loader reports CRITICAL.
			if(_nextSceneLoader != null && !_nextSceneLoader.sceneHasStarted)
			{
				_nextSceneLoader.Priority = SceneLoadPriority.CRITICAL;
				_nextSceneLoader.ActivateScene = true;
			}
		}

		public SceneLoader LoadNextScene(int zoneID, int sceneID, SceneLoadPriority priority)
		{
			// Only the first call creates the loader, sets its priority and subscribes
			// OnLoadNextScene; later calls return that loader and ignore their arguments.
			if(_nextSceneLoader == null)
			{
				_nextSceneLoader = GameManager.Instance.LoadScene(zoneID, sceneID, false, activateNextScene);
				_nextSceneLoader.Priority = priority;
				
				_nextSceneLoader.SceneLoadedHandler +=
					new SceneLoader.OnSceneLoaded(OnLoadNextScene);
			}
			
			return _nextSceneLoader;
		}

		private void OnDestroy()
		{
			if(Application.isPlaying)
			{
				Flux.GraphRuntimeManager.Instance.UnregisterResetContextOwner(gameObject);
				GameManager.Instance.UnregisterScene(this);
			}
		}

		public void SpawnObject(Object obj, Vector3 position, Quaternion rotation)
		{
			// Set before Instantiate because the new object's Awake runs inside that call and can
			// read the host.
			GameManager.Instance.SceneManagerHost = this;
			Instantiate(obj, position, rotation);
		}

		public void RegisterCheckpoint(PlayerCheckpoint checkpoint)
		{
			if(_checkpoints == null)
				_checkpoints = new List<PlayerCheckpoint>();

			var index =0;
			// Insertion keeps ascending checkpointSequence, and a new checkpoint goes before
			// existing ones of equal sequence: adding 3 to [1, 3] gives [1, new 3, old 3].
			while(index < _checkpoints.Count && checkpoint.checkpointSequence > _checkpoints[index].checkpointSequence)
				index++;
			_checkpoints.Insert(index, checkpoint);

			// Checkpoints with mainCheckpoint unset register their ResetContext under this scene's
			// object, which OnDestroy unregisters.
			if(!checkpoint.mainCheckpoint)
				Flux.GraphRuntimeManager.Instance.RegisterResetContextOwner(checkpoint.ResetContext, gameObject);
		}

		public void RegisterResetCollider(Collider collider)
		{
			if (_resetColliders == null)
				_resetColliders = new List<Collider>();
			_resetColliders.Add(collider);
		}

		public void ResetScene()
		{
			if(_resetColliders != null)
			{
				foreach(Collider col in _resetColliders)
				{
					col.enabled = false;
					col.enabled = true;
				}
			}
		}

		public void RegisterPlayerSpline(Spline spline)
		{
			if(_playerSplines == null)
				_playerSplines = new List<Spline>();
			_playerSplines.Add(spline);
		}

		public void RegisterLoadingJob(LoadingJob job)
		{
			// The cast priority is the queue index, so it must be 0 or 1.
			int priority = (int)job.GetPriority();
			if(_loadingJobs[priority] == null)
			    _loadingJobs[priority] = new Queue<LoadingJob>();

			_loadingJobs[priority].Enqueue(job);
		}

		public void RegisterStubSpawner(Stub_PrefabSpawner stubSpawner)
		{
			if(_stubSpawners == null)
				_stubSpawners = new List<Stub_PrefabSpawner>();

			_stubSpawners.Add(stubSpawner);
		}

		public void RegisterWeatherAnim(WeatherAnim wAnim)
		{
			if(_weatherAnims == null)
				_weatherAnims = new List<WeatherAnim>();

			_weatherAnims.Add(wAnim);
			wAnim.enabled = false;
		}

		public void ActivateStubs()
		{
			if(_stubSpawners != null)
			{
				// First run the spawners...
				for(int i = 0, count = _stubSpawners.Count; i < count; i++)
				{
					// Each spawner runs once; clearing the list afterwards makes later calls spawn
					// nothing.
					GameObject stubObj = _stubSpawners[i].Run();
					if(StubSpawnedHandler != null)
						StubSpawnedHandler(stubObj);
				}
				_stubSpawners.Clear();
				
				// ...then process weather anims
				if (WeatherAnim.weatherAnimInitList != null)
				{
					for (int i = 0, count = WeatherAnim.weatherAnimInitList.Count; i < count; i++)
						WeatherAnim.weatherAnimInitList[i].InitData();
					WeatherAnim.weatherAnimInitList.Clear();
				}
			}
		}

		public void RegisterCheckpointAdvance(CheckpointAdvance checkpointAdvance)
		{
			// Only one advance is kept; a later registration replaces it.
			_checkpointAdvance = checkpointAdvance;
		}

		public bool AdvanceCurrentCheckpoint()
		{
			// Advances only when the current checkpoint belongs to this scene and an advance is
			// registered; otherwise returns false and changes nothing.
			if(GameManager.Instance.CurrentCheckpoint != null && GameManager.Instance.CurrentCheckpoint.sceneManager == this && _checkpointAdvance != null)
			{
				GameManager.Instance.CurrentCheckpoint = _checkpointAdvance.Checkpoint;
				return true;
			}

			return false;
		}
	}
}
