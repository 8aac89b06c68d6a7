/*
 * Marks a spot that is usable only while the player is not standing on it. Start adds a trigger
 * capsule. When the player's trigger enters, the anchor becomes unusable and raises the
 * deactivated event; when it leaves, the anchor becomes usable and raises the activated event.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class NavLinkAnchor : MonoBehaviour
	{
		public delegate void OnAnchorActivated(NavLinkAnchor anchor);
		public delegate void OnAnchorDeactivated(NavLinkAnchor anchor);
		
		[HideInInspector]
		public bool usable = true;
		
		public event OnAnchorActivated OnAnchorActivatedHandler = null;
		public event OnAnchorDeactivated OnAnchorDeactivatedHandler = null;
		
		public bool IsUsable
		{
			get { return usable && gameObject.activeInHierarchy; }
		}
		
		void Start()
		{
			CapsuleCollider collider = gameObject.AddComponent<CapsuleCollider>();
			// Sizes are divided by world scale so the capsule ends up about 0.7 in radius and 1.5
			// high in world units; scale 2 gives a local radius of 0.35. With uniform scale, the
			// inverse rotation keeps the 0.75 centre offset pointing world up.
			collider.radius = 0.7f / Mathf.Max(transform.lossyScale.x, transform.lossyScale.z);
			collider.height = 1.5f / transform.lossyScale.y;
			Quaternion inverse = Quaternion.Inverse(transform.rotation);			
			collider.center = inverse * new Vector3(0, 0.75f / transform.lossyScale.y, 0);
			
			collider.isTrigger = true;
			gameObject.layer = LayerMask.NameToLayer("Triggers");       
		}													
			
		public static NavLinkAnchor AddAnchor(Transform t, OnAnchorActivated activateEvent = null, OnAnchorDeactivated deactivateEvent = null)
		{
			// Reuses an existing anchor, but each call adds the given handlers again, so passing
			// the same handler twice makes it fire twice.
			NavLinkAnchor link = t.GetComponent<NavLinkAnchor>();
			if(link == null)
			{
				link = t.gameObject.AddComponent<NavLinkAnchor>();
			}
			
			if(activateEvent != null)
				link.OnAnchorActivatedHandler += activateEvent;
			
			if(deactivateEvent != null)
				link.OnAnchorDeactivatedHandler += deactivateEvent;
			
			return link;
		}
		
		public void OnPetArrived()
		{
		}
			
		public void OnTriggerEnter(Collider other)
		{
			if(other.CompareTag("PlayerTrigger"))
			{
				usable = false;
				if(OnAnchorDeactivatedHandler != null)
					OnAnchorDeactivatedHandler(this);
			}
		}			
		
		public void OnTriggerExit(Collider other)
		{
			if(other.CompareTag("PlayerTrigger"))
			{       		     	
				usable = true;
				if(OnAnchorActivatedHandler != null)
					OnAnchorActivatedHandler(this);
			}
		}
	}
}
