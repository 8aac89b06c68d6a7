/*
 * Gives access to a ladder's child markers. Start indexes the active direct children whose names
 * contain root_pivot. FindLadderPointByName searches the direct children by exact name. The climb
 * loop count is read from the object's name.
 */
using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{
	public class LadderCollider : MonoBehaviour
	{
		private Dictionary<string, GameObject> RootPivots;

		[HideInInspector]
		public GameObject ladderDownSpline;
		[HideInInspector]
		public GameObject ladderUpSpline;
		[HideInInspector]
		public int numberOfClimbLoops = 1;

		void Start()
		{
			RootPivots = new Dictionary<string, GameObject> ();

			Transform rootTransform = gameObject.transform;
			// GetComponentInChildren checks the object itself first, so this returns the ladder's
			// own transform. Enumerating a transform visits direct children only.
			foreach (Transform child in rootTransform.GetComponentInChildren<Transform>()) {
				//Get all the root pivot game objects in ladder.
				if (child.gameObject.activeInHierarchy && child.name.Contains ("root_pivot")) {
					// Two active children with the same name make Add throw, and Start stops
					// there.
					RootPivots.Add (child.gameObject.name,child.gameObject);
				}
			}
		}

		//implemented this way as spline based sites cant have child positions :/
		public GameObject FindLadderPointByName(string spawnPointName)
		{
			foreach (Transform child in transform.GetComponentInChildren<Transform>())
			{
				if(child.name == spawnPointName)
				{
					return child.gameObject;
				}
			}
			return null;
		}

		void Update()
		{

		}

		public GameObject GetRootPivotForLoop(int i)
		{
			// For i = 2 the key is root_pivot2; a missing key throws KeyNotFoundException.
			return RootPivots ["root_pivot" + i.ToString()];
		}

		public int GetLadderClimbLoops()
		{
			// Takes the text after the first underscore, for example 3 from a name such as
			// Ladder_3 or Ladder_3_b. A name with no underscore or a non-numeric part throws.
			string[] split = gameObject.name.Split (char.Parse ("_"));

			return int.Parse (split [1]);
		}
	}
}
