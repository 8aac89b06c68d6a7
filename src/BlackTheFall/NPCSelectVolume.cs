using UnityEngine;
using System.Linq;

namespace BlackTheFall
{
	public class NPCSelectVolume : MonoBehaviour
	{
		private static int _npcSelectLayer = 0;

		public Transform		controllerTransform										= null;
		public Spline 			spline													= null;
		public bool				switchLayers											= false;
		private Transform		_transform												= null;


		// Use this for initialization
		void Awake ()
		{				
			// The layer is looked up once and shared; 0 marks it as not yet looked up.
			if(_npcSelectLayer == 0)
			{
				_npcSelectLayer = LayerMask.NameToLayer("NPCSelect");
			}
			if(switchLayers)
				gameObject.layer = _npcSelectLayer;
			_transform = transform;
		}
		
		// Update is called once per frame
		void Update ()
		{
			if(switchLayers)
				gameObject.layer = _npcSelectLayer;
			else if(spline != null)
			{
				Vector3 closestPoint = Vector3.zero;
				Vector3 vel = Vector3.zero;
				
				// First pass gives the spline point and direction nearest the NPC.
				Utils.GetLinearSplinePos(spline, controllerTransform.position, ref closestPoint, ref vel);
				
				//Now create an outgoing ray from camera to the NPC and find its intersection with the down looking plane
				Ray ray = new Ray(Camera.main.transform.position, (controllerTransform.position-Camera.main.transform.position).normalized);
				
				// A plane across the spline at that point. The camera ray through the NPC meets it
				// where the volume should sit from the camera's view.
				Plane plane = new Plane(vel, closestPoint);
				float distance = 0;
				plane.Raycast(ray, out distance);
				
				//Now that we have the distance - find the position in the spline
				Utils.GetLinearSplinePos(spline, ray.GetPoint(distance), ref closestPoint, ref vel);
				
				// The volume keeps the NPC's height, takes the spline's x and z, and faces the
				// camera horizontally.
				_transform.position = new Vector3(closestPoint.x, controllerTransform.position.y, closestPoint.z);
				
				closestPoint = Camera.main.transform.position;
				closestPoint.y = _transform.position.y;
				_transform.LookAt(closestPoint);
			}
			else
			{
				//Spin billboard to player's camera
				Vector3 pos = Camera.main.transform.position;
				pos.y = _transform.position.y; //Clamp to proper height
				_transform.LookAt(pos);
			}
		}
	}
}
