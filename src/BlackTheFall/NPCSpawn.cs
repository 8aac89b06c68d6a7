/*
 * Places an NPC prefab on a spline. Spawn clones the prefab, adds the spawner's name to the
 * clone's name, and passes the child "NPC" controller the spline data from GetSpawnData together
 * with selectID. It can also set the brain's starting state; without a spline it warns and returns
 * null.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class NPCSpawn : MonoBehaviour
	{
		public GameObject 	npcPrefab									= null;
		public int 			selectID 									= 0;
		[HideInInspector]
		public float		heightOnSpline								= 0;
		[HideInInspector]
		public string 		splineName									= string.Empty;
		public Spline 		spline 										= null;
		
		public GameObject Spawn(string state)
		{
			if(spline == null)
			{
				Debug.LogWarning("Spawner " + name + " does not have an assigned spline!");
				return null;
			}

			GameObject npcObj = Object.Instantiate(npcPrefab);
			npcObj.name += this.name;
			BaseSplineNPCController cc = npcObj.transform.Find("NPC").GetComponent<BaseSplineNPCController>();		
			if(cc)
			{
				cc.SpawnNPC(GetSpawnData(), selectID);

				if(state != string.Empty)
				{
					NPCBrain brain = cc.GetComponent<NPCBrain>();
					if(brain)
					{
						brain.State = state;
					}
				}
			}

			return npcObj;
		}
		
		// Use this for initialization
		void Start ()
		{			
			if(Application.isPlaying)
			{
				MeshRenderer renderer = GetComponent<MeshRenderer>();
				renderer.enabled = false;
			}
		}
		
		public SpawnInfoData GetSpawnData()
		{
			Spline sp = spline;
        
		    SpawnInfoData data = new SpawnInfoData();
		         
		    // Converts the closest point's parameter into a distance along the spline, clamped to
		    // 0..Length; for example, parameter 0.25 on a spline of length 40 gives 10.
		    data.Distance = spline.GetClosestPointParam(gameObject.transform.position, 5) * sp.Length;
		    if(data.Distance < 0)
		        data.Distance = 0;
		    if(data.Distance > sp.Length)
		        data.Distance = sp.Length;
		            
		    data.Height = transform.position.y;

		    data.Spline = spline;
    
		    return data;
		}                  
	}
}
