/*
 * Two test behaviours: one turns its rigidbody about Y by 10 degrees per second and draws a red
 * debug line to anything within 10 units ahead; the other counts OnWillRenderObject calls in a
 * static total cleared each Update.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class TestColliderObject : MonoBehaviour 
	{
		public GameObject testObject;
		Rigidbody _rb;

		void Awake () {
			_rb = GetComponent<Rigidbody>();
		}

		void FixedUpdate () {
			Quaternion deltaRotation = Quaternion.Euler(0.0f, 10.0f * Time.deltaTime, 0.0f);
			_rb.MoveRotation(deltaRotation * _rb.rotation); 

			RaycastHit hit;
			
			if(Physics.Raycast(transform.position,transform.forward,out hit,10.0f))
			{
				Debug.DrawLine(transform.position,hit.point,Color.red,0.1f);
			}
		}
	}

	public class TestRenderObject : MonoBehaviour 
	{

		void Update () {
			renderedObjects=0;
		}

		void OnWillRenderObject()
		{
			renderedObjects++;
		}

		public static int renderedObjects=0;
	}
}
