/*
 * A trigger volume that saves and restores game state as the player passes it. When the player
 * trigger enters, it becomes the current checkpoint only if it lies further along by zone, then
 * scene, then sequence. ResetGameState later runs the registered reset objects, the reset context
 * and the registered characters, as the flags select, and then raises OnAfterResetHandler. A
 * checkpoint with mainCheckpoint set hands its reset context and pet teleport to that main
 * checkpoint. It also keeps the pet spawned with its selection master set, and fills spawn data
 * from its place on the spline.
 */
using UnityEngine;
using System.Collections.Generic;
using Kernys.Bson;

namespace BlackTheFall {
	public class CheckpointResetContext : Flux.ResetContext {
		public CheckpointResetContext()
		{
			// Graph reset starts enabled, and ResetGameState overrides it on every run from the
			// Scripts flag.
			skipGraphReset = false;
		}

		public override void Run(object data)
		{
			base.Run(data);
		}
	}

  public class PlayerCheckpoint : MonoBehaviour {
		public delegate void OnAfterReset();
		public event OnAfterReset OnAfterResetHandler;

    [HideInInspector]
    public SceneManager sceneManager;
		public PlayerCheckpoint mainCheckpoint;
    //spline distance tracking
    public Spline spline;
		public int checkpointSequence;
		public List<GameObject> playerItems;
		public GameObject petPrefab;
		public Transform petSpawn;
		public Transform petTeleportSpawn;
		public CommonCharController selectionMaster;
		bool _petSpawned = false;
    [HideInInspector]
    public float heightOnSpline;
		
		List<ResetObject> _resetObjects;
		List<ResetCharacter> _resetCharacters;
		CheckpointResetContext _graphResetContext;

		public bool active = true;
    public string checkpointName = "Checkpoint";
		public bool petSelected = true;
		bool _resetDirty = true;

		public Flux.ResetContext ResetContext
		{
			get { 
				// Sub-checkpoints share the main checkpoint's context. Otherwise a context is
				// created on first use and reused after that.
				if(mainCheckpoint) {
					return mainCheckpoint.ResetContext;
				}
				if(_graphResetContext == null) {
					_graphResetContext = new CheckpointResetContext();
				}
				return _graphResetContext;
			}
		}


    public bool IsActive {
      get { return active; }
      // Setting true re-enables the collider so trigger entry can fire again; setting false clears
      // active unless this is the current checkpoint.
      set {
        if (value) {
          active = value;
          GetComponent<Collider>().enabled = false;
          GetComponent<Collider>().enabled = true;
        }
        else if (GameManager.Instance.CurrentCheckpoint == this) {
          return;
        }
        else {
          active = value;
        }
      }
    }

		public void ResetGameState(ResetFlags flags)
		{
			// The pet is spawned only when none exists, so repeated resets do not duplicate it.
			if(petPrefab != null && petSpawn != null && GameManager.Instance.PetController == null) {
				sceneManager.SpawnObject(petPrefab, petSpawn.position, petSpawn.rotation);
				if(GameManager.Instance.PetController != null) {
					GameManager.Instance.PetController.Spawn();
				}
			}

			if((flags & ResetFlags.Objects) != 0 && _resetObjects != null) {
				foreach(ResetObject ro in _resetObjects) {
					ro.Run();
				}
			}

			// Order matters here. Objects run first, then the context, with graph reset skipped
			// unless Scripts is set, then characters, then the scene and reset system when Objects
			// is set. With flags 0, as passed from OnTriggerEnter, only the pet check, the context
			// and the event run.
			CheckpointResetContext context = (ResetContext as CheckpointResetContext);
			if(context != null) {
				context.skipGraphReset = (flags & ResetFlags.Scripts) == 0;
				context.Run(this);
			}

			if((flags & ResetFlags.Characters) != 0 && _resetCharacters != null) {
				foreach(ResetCharacter rc in _resetCharacters) {
					rc.Run();
				}
			}

			if((flags & ResetFlags.Objects) != 0) {
				sceneManager.ResetScene();

				GameManager.Instance.ResetSystem.Run(this);
			}

			if(OnAfterResetHandler != null) {
				OnAfterResetHandler();
			}

			_resetDirty = false;
		}

		void _SetPetMaster()
		{
			if(petSelected) {
				GameManager.Instance.PetController.SelectionMaster = GameManager.Instance.PlayerController;
			}
			else if(selectionMaster != null)
				GameManager.Instance.PetController.SelectionMaster = selectionMaster;
		}

		public void PlayerSpawned()
		{
			if(GameManager.Instance.PetController != null && petPrefab != null) {
				_SetPetMaster();
			}
		}

		public void CheckPetTeleport()
		{
			if(mainCheckpoint) {
				mainCheckpoint.CheckPetTeleport();
				return;
			}

			if(GameManager.Instance.PetController && petTeleportSpawn) {
				Transform platform = GameManager.Instance.PetController.CurrentPlatform;
				if(platform) {
					// The zone and scene come from the platform's scene name. For example, "z2s3"
					// splits into "", "2" and "3", giving zone 2 and scene 3. The pet is
					// teleported only when these differ from this checkpoint's scene.
					string[] pathParams = platform.gameObject.scene.name.Split('z', 's', '_');
					if(pathParams != null && pathParams.Length >= 3) {
						int zone = System.Convert.ToInt32(pathParams[1]);
						int scene = System.Convert.ToInt32(pathParams[2]);
						if(zone != sceneManager.zoneID || scene != sceneManager.sceneID) {
							ResetCharacter resetChar = GameManager.Instance.PetController.GetComponent<ResetCharacter>();
							if(resetChar) {
								GameManager.Instance.PetController.ResetSpawn();
                                resetChar.ResetPosition = petTeleportSpawn.position;
                                resetChar.ResetRotation = petTeleportSpawn.rotation;
                                resetChar.RunFast();
                                _SetPetMaster();
							}
						}
					}
				}
			}
		}

		void _RegisterResetObjectHierarchy(GameObject obj)
		{
			// Recursing first registers ancestors before descendants. On each object, at most one
			// unregistered ResetObject that names this checkpoint is added, and its registered
			// flag keeps it from being added again.
			if(obj.transform.parent != null) {
				_RegisterResetObjectHierarchy(obj.transform.parent.gameObject);
			}
			ResetObject[] reset_objs = obj.GetComponents<ResetObject>();
			if(reset_objs != null && reset_objs.Length > 0) {
				foreach(ResetObject ro in reset_objs) {
					if(ro.checkpoint == this && ro.registered == false) {
						_resetObjects.Add(ro);
						ro.registered = true;
						break;
					}
				}
			}
		}
		public void RegisterResetObject(ResetObject resetObject)
		{
			if(_resetObjects == null) {
				_resetObjects = new List<ResetObject>();
			}
			_RegisterResetObjectHierarchy(resetObject.gameObject);
		}
		public void RegisterResetCharacter(ResetCharacter resetChar)
		{
			if(_resetCharacters == null) {
				_resetCharacters = new List<ResetCharacter>();
			}
			_resetCharacters.Add(resetChar);
		}

		void Awake()
		{
			gameObject.layer = LayerMask.NameToLayer("ZoneTrigger");

			_resetDirty = true;
			if (sceneManager != null)
				sceneManager.RegisterCheckpoint(this);
		}

    void Start()
    {
      if( Application.isPlaying )
      {
        MeshRenderer mr = GetComponent<MeshRenderer>();
        if( mr != null )
          mr.enabled = false;
      }
    }

    bool ChangeCurrentCheckpoint()
    {
      // Assumes a current checkpoint is already set, since its sceneManager is read directly.
      // Zone, then scene, then sequence are compared, so only a later checkpoint wins. Current
      // zone 1 scene 4 against this zone 2 scene 0 gives true, while equal zone, scene and
      // sequence gives false.
      PlayerCheckpoint cpCurr = GameManager.Instance.CurrentCheckpoint;
      
      if(cpCurr == this) {
        return false;
      }

      if (cpCurr.sceneManager.zoneID < sceneManager.zoneID)
        return true;
      if (cpCurr.sceneManager.zoneID > sceneManager.zoneID)
        return false;
 
      if (cpCurr.sceneManager.sceneID < sceneManager.sceneID)
        return true;
      if (cpCurr.sceneManager.sceneID > sceneManager.sceneID)
				return false;
      
      if (cpCurr.checkpointSequence < checkpointSequence)
        return true;
 
      return false;
    }

    void OnTriggerEnter(Collider other)
    {
			if (!active)
				return;
			
      if(other.gameObject.CompareTag("PlayerTrigger")) {
				if(Debug.isDebugBuild) { Debug.Log("Player Entered:" + checkpointName + " Seq: " + checkpointSequence); }
				if(ChangeCurrentCheckpoint() == true) {
					if(Debug.isDebugBuild) { Debug.Log("Saving checkpoint state!"); }
					// A sub-checkpoint skips the reset because its main checkpoint holds the
					// shared context.
					if(mainCheckpoint == null) {
						ResetGameState(0);
					}

					GameManager.Instance.CurrentCheckpoint = this;
					if(GameManager.Instance.sessionLog != null)
						GameManager.Instance.sessionLog.EnterCheckpoint(this);
				}
			}
    }

    public void FillSpawnData(SpawnInfoData spawnData)
    {
      Spline spl = spline;
      if (spl != null)
      {
        // The closest-point parameter, searched from 0 to 1, times the spline length gives the
        // distance along the spline, clamped to the spline. For example, parameter 0.25 on a
        // spline of length 40 gives 10.
        spawnData.Distance = spline.GetClosestPointParam(transform.position, 5, 0f, 1f, 0.01f) * spl.Length;
        if (spawnData.Distance < 0.0f) spawnData.Distance = 0.0f;
        if (spawnData.Distance > spl.Length) spawnData.Distance = spl.Length;
      }
      spawnData.SetLocationID(sceneManager.zoneID, sceneManager.sceneID);
      spawnData.Spline = spline;
      spawnData.Height = transform.position.y;
    }
  }
}
