/*
 * Scene-object nodes. The test nodes read their object ports only when their Check command arrives
 * and answer through True or False. Object track holds a single object, firing Start when it
 * begins tracking and End when that same object is untracked. Prefab spawner instantiates either
 * directly or through a pool manager and publishes the new instance.
 */
namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Destroy Object", "Operators/Objects", "0.45 1 1")]
	public class DestroyObjectNode : Node
	{
		[InputCommandPort("Destroy", "OnDestroyObject")]
		CommandPort	run;

		[InputDataPort("Object", "")]
		GameObjectPort	obj;

		void OnDestroyObject()
		{
			// Unity's Destroy defers the actual removal to the end of the frame.
			UnityEngine.Object.Destroy(obj.Value);
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Has tag", "Operators/Objects", "0.45 1 1")]
	public class HasTagNode : Node
	{
		[InputCommandPort("Check", "OnCheckCondition")]
		CommandPort	check;

		[InputDataPort("Object", "")]
		GameObjectPort objTarget;

		[OutputCommandPort("True")]
		CommandPort	isTrue;

		[OutputCommandPort("False")]
		CommandPort	isFalse;

		public string tag;

		void OnCheckCondition()
		{
			// A Unity object converts to false when it is null or destroyed, so such objects take
			// the False path without calling CompareTag.
			if (objTarget.Value && objTarget.Value.CompareTag(tag))
			{
				isTrue.Activate();
			}
			else
			{
				isFalse.Activate();
			}
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Is Object", "Operators/Objects", "0.45 1 1")]
	public class IsObjectNode : Node
	{
		[InputCommandPort("Check", "OnCheckCondition")]
		CommandPort	check;

		[InputDataPort("Object", "")]
		GameObjectPort	objTarget;

		[OutputCommandPort("True")]
		CommandPort	isTrue;

		[OutputCommandPort("False")]
		CommandPort	isFalse;

		[InputDataPort("Target", "")]
		GameObjectPort	objParam;

		public UnityEngine.GameObject obj;

		void OnCheckCondition()
		{
			UnityEngine.GameObject cmpObject = obj;
			// A live object on the Target port overrides the inspector obj. Otherwise obj is what
			// gets compared.
			if (objParam.Value)
			{
				cmpObject = objParam.Value;
			}

			// A missing or destroyed Object gives False, even when the comparison object is also
			// null.
			if (objTarget.Value && (objTarget.Value == cmpObject))
			{
				isTrue.Activate();
			}
			else
			{
				isFalse.Activate();
			}
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Object Enable", "Operators/Objects", "0.45 1 1")]
	public class ObjectEnableNode : Node
	{
		[InputCommandPort("Enable", "OnEnableNode")]
		CommandPort	on;

		[InputCommandPort("Disable", "OnDisableNode")]
		CommandPort	off;

		[InputDataPort("Object", "")]
		GameObjectPort	objTarget;

		void OnEnableNode()
		{
			// SetActive is skipped when no live object is connected.
			if (objTarget.Value)
			{
				objTarget.Value.SetActive(true);
			}
		}

		void OnDisableNode()
		{
			if (objTarget.Value)
			{
				objTarget.Value.SetActive(false);
			}
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Object track", "Operators/Objects", "0.45 1 1")]
	public class ObjectTrackNode : Node
	{
		[OutputCommandPort("Start")]
		CommandPort	start;
		[OutputCommandPort("End")]
		CommandPort	end;

		[OutputDataPort("Object", "")]
		GameObjectPort obj;

		[InputDataPort("Track", "OnTrack")]
		GameObjectPort track;
		[InputDataPort("Untrack", "OnUntrack")]
		GameObjectPort untrack;

		UnityEngine.GameObject _trackedObject = null;

		protected override void _Reset()
		{
			_trackedObject = null;
		}

		/// <summary>
		/// While one object is tracked, further Track values are ignored until it is untracked.
		/// Start is activated before the Object port is updated.
		/// </summary>
		void OnTrack()
		{
			if (_trackedObject == null)
			{
				_trackedObject = track.Value;

				start.Activate();

				obj.Value = track.Value;
				return;
			}
		}

		void OnUntrack()
		{
			// Untrack acts only for the object currently tracked. End is likewise activated before
			// Object is cleared.
			if (_trackedObject != null && _trackedObject == untrack.Value)
			{
				end.Activate();

				_trackedObject = null;

				obj.Value = null;
			}
		}
	}

	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Prefab spawner", "Operators/Objects", "0.45 1 1")]
	public class PrefabSpawnerNode : Node
	{
		[InputCommandPort("Spawn", "OnSpawnPrefab")]
		CommandPort	spawn;

		[InputDataPort("Position", "")]
		DataPort<UnityEngine.Vector3>	position;

		[OutputDataPort("Instance", "")]
		GameObjectPort	instance;

		[InputDataPort("Rotation", "")]
		DataPort<UnityEngine.Quaternion>	rotation;

		public UnityEngine.GameObject prefab;

		public bool pooled = false;

		/// <summary>
		/// A missing prefab is only reported through NodeError; the node stays in place.
		/// </summary>
		protected override void _Init()
		{
			if (prefab == null)
			{
				NodeError("PrefabSpawnerNode has null prefab object!");
			}
		}

		void OnSpawnPrefab()
		{
			UnityEngine.GameObject newInstance = null;

			// pooled selects the pool manager's Instantiate instead of Object.Instantiate. Both
			// paths use the Position and Rotation port values.
			if (pooled)
			{
				newInstance = BlackTheFall.PrefabPoolManager.Instantiate(prefab, position.Value, rotation.Value);
			}
			else
			{
				newInstance = UnityEngine.Object.Instantiate(prefab, position.Value, rotation.Value) as UnityEngine.GameObject;
			}
			instance.Value = newInstance;
		}
	}
}
