/*
 * Static geometry helpers: merging the world bounds of a hierarchy's renderers, measuring the
 * distance to the ground straight below a point, and intersecting a ray with a sphere
 * analytically. The two ground checks build the same layer mask, cast downward through
 * BlackTheFall.Utils, and fall back to float.MaxValue when no hit counts.
 */
using UnityEngine;
using BlackTheFall;

namespace Utils
{
	public static class Geometry
	{
		public static Bounds FindCombinedRendererBounds(GameObject gameObject, string ignoreTag = "")
		{
			Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>();

			// With no renderers, returns a default Bounds at the origin with zero size.
			if(renderers.Length == 0)
			{
				return new Bounds();
			}

			// The first renderer's bounds seed the result and are always kept, even if that
			// renderer carries ignoreTag; an empty ignoreTag includes every renderer.
			Renderer stRenderer = renderers[0];
			Bounds stBounds = stRenderer.bounds;

			foreach(Renderer renderer in renderers)
			{
				// if exclude by this tag, don't encapsulate this bound
				if(renderer != stRenderer && 
				   (ignoreTag.Length == 0 || renderer.CompareTag(ignoreTag) == false))
				{
					stBounds.Encapsulate(renderer.bounds);
				}
			}

			return stBounds;
		}

		public static float CheckGroundDistance(Vector3 checkPos, bool excludePlayer, bool excludeTriggers)
		{
			Ray ray = new Ray(checkPos, -Vector3.up);
			// -5 has every bit set except bit 2, Unity's Ignore Raycast layer; non-collidable
			// layers, and Player if asked, are cleared next.
			int layersMask = -5;
			// exclude lights and triggers
			layersMask &= ~(BlackTheFall.Utils.GetNonCollidableLayersMask());
			// exclude player, if necessary
			if(excludePlayer)
			{
				layersMask &= ~(1 << LayerMask.NameToLayer("Player"));
			}

			RaycastHit rch = BlackTheFall.Utils.GetIntersectionPointRay(ray, layersMask, excludeTriggers);
			
			if(rch.distance >= 0)
			{
				return rch.distance;
			}
			
			return float.MaxValue;
		}

		public static float CheckGroundDistance(Vector3 checkPos, bool excludePlayer, bool excludeTriggers, out Collider collider)
		{
			Ray ray = new Ray(checkPos, -Vector3.up);
			int layersMask = -5;
			// exclude lights and triggers
			layersMask &= ~(BlackTheFall.Utils.GetNonCollidableLayersMask());
			// exclude player, if necessary
			if(excludePlayer)
			{
				layersMask &= ~(1 << LayerMask.NameToLayer("Player"));
			}
			
			RaycastHit rch = BlackTheFall.Utils.GetIntersectionPointRay(ray, layersMask, excludeTriggers);
			// Here a hit is judged by the returned collider rather than by the distance.
			collider = rch.collider;
			if(rch.collider)
			{
				return rch.distance;
			}
			
			return float.MaxValue;
		}

		public static float RaySphereIntersect( Vector3 sphereCenter, float sphereRadius, Ray ray)
		{
			Vector3 v = ray.origin - sphereCenter;
			// a is 1 because Unity's Ray keeps its direction normalised.
			float a = 1.0f;
			float b = 2.0f * Vector3.Dot(v, ray.direction);
			float c = Vector3.Dot(v,v) - (sphereRadius*sphereRadius);

			// An origin outside the sphere (c > 0) that points away from it (b > 0) cannot hit.
			if(c > 0.0f && b > 0.0f)
			{
				return -1;
			}
			
			float disc = b*b - 4.0f*c;	// the "discriminant"
			
			if(disc < 0)
			{
				return -1;
			}
			else if(disc == 0)
			{
				return -b/(2*a);
			}
			else
			{
				float t0 = (-b - Mathf.Sqrt(disc))/(2*a);
				float t1 = (-b + Mathf.Sqrt(disc))/(2*a);
				// Example: a unit sphere at the origin and a ray from (-3,0,0) along +x give b=-6,
				// c=8, disc=4, t0=2 and t1=4, so 4 is returned.
				return Mathf.Max(t0,t1);			// return the far hit
			}
		}
	}
}
