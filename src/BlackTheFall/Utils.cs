/*
 * Static helpers for layer lookups, raycast queries, transform hierarchy searches, wave functions
 * and projection onto linear splines. Layer indices and two layer masks are resolved once when the
 * class is first used. Most raycast helpers write into one static RaycastHit and return it by
 * value, marking no hit with distance −1, so each call overwrites that shared buffer. Hierarchy
 * searches walk descendants through GetComponentsInChildren or climb parents recursively.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BlackTheFall {

	public class Utils {
		
		/// <summary>
		/// Static initializers run when Utils is first touched; NameToLayer gives −1 for a layer
		/// name the project does not define.
		/// </summary>
		public static int c_layer_Floor 				= LayerMask.NameToLayer("Floor");
		public static int c_layer_CharNoCol 			= LayerMask.NameToLayer("CharNoCol");
		public static int c_layer_CharColTrigger		= LayerMask.NameToLayer("CharColTrigger");	
		public static int c_layer_CharPhysics 			= LayerMask.NameToLayer("CharPhysics");	
		public static int c_layer_Triggers	 			= LayerMask.NameToLayer("Triggers");
		public static int c_layer_Player 				= LayerMask.NameToLayer("Player");
		public static int c_layer_NPC 					= LayerMask.NameToLayer("NPC");
		public static int c_layer_Pet 					= LayerMask.NameToLayer("Pet");
		public static int c_layer_NPCSelect	 			= LayerMask.NameToLayer("NPCSelect");
		public static int c_layer_Occluders				= LayerMask.NameToLayer("Occluders");
		public static int c_layer_Props 				= LayerMask.NameToLayer("Props");
		public static int c_layer_ZoneTrigger 			= LayerMask.NameToLayer("ZoneTrigger");
		public static int c_layer_Markers				= LayerMask.NameToLayer("Markers");
		public static int c_layer_Sensors				= LayerMask.NameToLayer("Sensors");
		public static int c_layer_DesignatorTargets		= LayerMask.NameToLayer("DesignatorTargets");
		public static int c_layer_DesignatorArea		= LayerMask.NameToLayer("DesignatorArea");
		public static int c_layer_DesignatorFocus		= LayerMask.NameToLayer("DesignatorFocus");
		public static int c_layer_DesignatorIgnore		= LayerMask.NameToLayer("DesignatorIgnore");
		public static int c_layer_Debris				= LayerMask.NameToLayer("Debris");
		public static int c_layer_BreakableObjects		= LayerMask.NameToLayer("BreakableObjects");
		public static int c_layer_Interactions			= LayerMask.NameToLayer("Interactions");
		/// <summary>
		/// Layers characters ignore; unlike the general mask below it also includes DesignatorArea,
		/// CharNoCol and Debris.
		/// </summary>
		public static int c_char_non_collidable_layers_mask = (1 << Utils.c_layer_Triggers) |
															  (1 << Utils.c_layer_ZoneTrigger) |
															  (1 << Utils.c_layer_Interactions) |
															  (1 << Utils.c_layer_DesignatorTargets) |
															  (1 << Utils.c_layer_DesignatorArea) |
															  (1 << Utils.c_layer_NPCSelect) |
															  (1 << Utils.c_layer_CharNoCol) |
															  (1 << Utils.c_layer_Markers) |
															  (1 << Utils.c_layer_Debris);
		public static int c_non_collidable_layers_mask = (1 << Utils.c_layer_Triggers) |
														 (1 << Utils.c_layer_ZoneTrigger) |
														 (1 << Utils.c_layer_Interactions) |
														 (1 << Utils.c_layer_DesignatorTargets) |
														 (1 << Utils.c_layer_NPCSelect) |
														 (1 << Utils.c_layer_Markers);
		
		/// <summary>
		/// Without fullCheck the Floor or CharPhysics layer is enough; with it, the name must also
		/// contain "floor" in any case, taken from the shared mesh for mesh colliders and from the
		/// object name otherwise.
		/// </summary>
		public static bool IsFloor(Collider col, bool fullCheck = false) {
			if (col.gameObject.layer == LayerMask.NameToLayer("Floor") ||
				col.gameObject.layer == LayerMask.NameToLayer("CharPhysics")) {
				if(!fullCheck){
					return true;	
				}
				bool isfloor = false;
				if(col.GetType() == typeof(MeshCollider)) {
					MeshCollider mc = (MeshCollider)col;
					if(mc.sharedMesh.name.ToLower().Contains("floor")) {
						isfloor = true;
					}
				} else {
					if(col.gameObject.name.ToLower().Contains("floor")) {
						isfloor = true;
					}
				}
				return isfloor;
			}
			return false;
		}
		
		/// <summary>
		/// Prepends each ancestor, giving a root-first path such as "Level / Room / Door" for Door
		/// under Room under Level.
		/// </summary>
		public static string GetGameObjectPath(GameObject obj) {
			string path = obj.name;
			while(obj.transform.parent != null) {
				obj = obj.transform.parent.gameObject;
				path = obj.name + " / " + path;
			}
			return path;
		}
		
		/// <summary>
		/// Shared result buffer for the raycast helpers; RaycastHit is a struct, so callers get a
		/// copy.
		/// </summary>
		static RaycastHit _hitInfo = new RaycastHit();

		/// <summary>
		/// Repeats the raycast, stepping 0.01 past each hit without the tag, until a tagged
		/// collider is found; maxDist applies afresh to every cast from the moved origin.
		/// </summary>
		public static RaycastHit GetIntersectionPointRayWithObjectTag(Ray _ray, string _objectTag, float maxDist = Mathf.Infinity,
				int layerMask = Physics.DefaultRaycastLayers, bool drawRay = false, int color = 0xFF0000) {
			
			_hitInfo.distance = -1;
			// color is 0xRRGGBB; each byte is shifted out and scaled to 0–1, so 0xFF0000 draws
			// pure red.
			if(drawRay)
				Debug.DrawRay(_ray.origin, _ray.direction*100, new Color(((color>>16)&0xFF)/255f, ((color>>8)&0xFF)/255f, (color&0xFF)/255f), 1);
			
			float totalDist = 0;
			while(Physics.Raycast(_ray.origin, _ray.direction, out _hitInfo, maxDist, layerMask)) {
				if(_hitInfo.collider.CompareTag(_objectTag)) {
					_hitInfo.distance += totalDist;
					return _hitInfo;
				}
				// else hit another object, adjust origin to just beyond current object's position
				Vector3 prev = _ray.origin;
				// Example: a hit at 3 units moves the origin to 3.01, totalDist becomes 3.01, and
				// a tagged hit 2 units further is reported at 5.01 from the first origin.
				_ray.origin = _hitInfo.point + _ray.direction * 0.01f;
				totalDist += (_ray.origin - prev).magnitude;
			}
			_hitInfo.distance = -1;
			return _hitInfo;
		}
		
		/// <summary>
		/// Takes a layer index rather than a mask: layer 8 becomes the mask 1 &lt;&lt; 8 = 256.
		/// </summary>
		public static RaycastHit GetIntersectionPointRayWithLayer(Ray _ray, int layer, bool drawRay = false, int color = 0xFF0000) {
			if(drawRay) {
				Debug.DrawRay(_ray.origin, _ray.direction * 10, new Color(((color>>16)&0xFF)/255f, ((color>>8)&0xFF)/255f, (color&0xFF)/255f), .5f);
			}
	
			if(Physics.Raycast(_ray.origin, _ray.direction, out _hitInfo, Mathf.Infinity, 1 << layer)) {
				if(_hitInfo.collider.gameObject.layer == layer) {
					return _hitInfo;
				}
			}

			_hitInfo.distance = -1;
			return _hitInfo;
		}
		
		/// <summary>
		/// Single raycast; ignoreTriggers picks Ignore or Collide explicitly, so the project's
		/// default trigger setting does not apply.
		/// </summary>
		public static RaycastHit GetIntersectionPointRay(Ray _ray, int layersMask = Physics.DefaultRaycastLayers, bool ignoreTriggers = false, float maxDist = Mathf.Infinity, bool drawRay = false, int color = 0xFF0000) {
			if(drawRay) {
				Debug.DrawRay(_ray.origin, _ray.direction * 10, new Color(((color>>16)&0xFF)/255f, ((color>>8)&0xFF)/255f, (color&0xFF)/255f), .5f);
			}
			
			QueryTriggerInteraction triggerInteraction = ignoreTriggers ? QueryTriggerInteraction.Ignore : QueryTriggerInteraction.Collide;
			if(Physics.Raycast(_ray, out _hitInfo, maxDist, layersMask, triggerInteraction)) {
				return _hitInfo;
			}

			_hitInfo.distance = -1;
			return _hitInfo;
		}
		
		/// <summary>
		/// Pairs a collider with a caller-maintained moving flag used to filter
		/// GetIntersectionPointRayColliders.
		/// </summary>
		public class MovingCollider {
			public Collider collider;
			public Vector3 prevPos;
			public bool moving;
		}
		
		static RaycastHit _tempHitInfo = new RaycastHit();

		/// <summary>
		/// Tests each listed collider directly with Collider.Raycast instead of the physics scene
		/// and keeps the nearest non-trigger hit; distance stays −1 when nothing is hit. Entries
		/// whose collider is destroyed, disabled or inactive in the hierarchy are removed from the
		/// caller's list, so it can shrink.
		/// </summary>
		public static RaycastHit GetIntersectionPointRayColliders(Ray _ray, List<MovingCollider> colliders, bool onlyMoving,
				float maxDist = Mathf.Infinity, bool drawRay = false, int color = 0xFF0000) {
			if(drawRay) {
				Debug.DrawRay(_ray.origin, _ray.direction * 10, new Color(((color>>16)&0xFF)/255f, ((color>>8)&0xFF)/255f, (color&0xFF)/255f), .5f);
			}
			_hitInfo.distance = -1;
			float minDist = float.MaxValue;
			int i = 0;
			// The index advances only when an entry is kept, because RemoveAt shifts the next
			// entry into slot i.
			while(i < colliders.Count) {
				MovingCollider movingCollider = colliders[i];
				if(onlyMoving && !movingCollider.moving) {
					i++;
					continue;
				}
				Collider collider = movingCollider.collider;
				if(collider && collider.enabled && collider.gameObject.activeInHierarchy) {
					// Casting into a separate buffer means a miss or farther hit leaves the best
					// result in _hitInfo untouched.
					if(!collider.isTrigger && collider.Raycast(_ray, out _tempHitInfo, maxDist) && _tempHitInfo.distance < minDist) {
						_hitInfo = _tempHitInfo;
						minDist = _tempHitInfo.distance;
					}
					i++;
				} else {
					colliders.RemoveAt(i);
				}
			}
			return _hitInfo;
		}
		
		/// <summary>
		/// Returns the first hit whose collider lacks ignoreTag, stepping 0.01 past ignored ones
		/// and adding the skipped span to the distance; an empty ignoreTag accepts the first hit.
		/// </summary>
		public static RaycastHit GetIntersectionPointRayIgnoreTag(Ray _ray, string ignoreTag, int layersMask = Physics.DefaultRaycastLayers, bool ignoreTriggers = false, float maxDist = Mathf.Infinity) {
			float totalDist = 0;
			QueryTriggerInteraction triggerInteraction = ignoreTriggers ? QueryTriggerInteraction.Ignore : QueryTriggerInteraction.Collide;
			while(Physics.Raycast(_ray, out _hitInfo, maxDist, layersMask, triggerInteraction)) {
				if(ignoreTag == string.Empty || !_hitInfo.collider.CompareTag(ignoreTag)) {
					_hitInfo.distance += totalDist;
					return _hitInfo;
				}
				// else hit another object, adjust origin to just beyond current object's position
				Vector3 prev = _ray.origin;
				_ray.origin = _hitInfo.point + _ray.direction * 0.01f;
				totalDist += (_ray.origin - prev).magnitude;
			} 
			_hitInfo.distance = -1;
			return _hitInfo;
		}
		
		/// <summary>
		/// Walks along the ray through triggers: a trigger with a PlayerDeathTrigger that kills the
		/// given kind, player or NPC, is returned with the accumulated distance, while the first
		/// non-trigger hit ends the search with −1.
		/// </summary>
		public static RaycastHit GetIntersectionPointRayWithDeathTriggers(Ray _ray, bool isPlayer, int layersMask = Physics.DefaultRaycastLayers, float maxDist = Mathf.Infinity, bool drawRay = false, int color = 0xFF0000) {
			
			_hitInfo.distance = -1;
			if(drawRay)
				Debug.DrawRay(_ray.origin, _ray.direction * 10, new Color(((color>>16)&0xFF)/255f, ((color>>8)&0xFF)/255f, (color&0xFF)/255f), .5f);
			
			float totalDist = 0;
			while(Physics.Raycast(_ray, out _hitInfo, maxDist, layersMask)) {
				if(_hitInfo.collider.isTrigger) {
					PlayerDeathTrigger trigger = _hitInfo.collider.GetComponent<PlayerDeathTrigger>();
					if(trigger && (isPlayer && trigger.killPlayer || !isPlayer && trigger.killNPC)) {
						_hitInfo.distance += totalDist;
						return _hitInfo;
					}
				} else {
					_hitInfo.distance = -1;
					return _hitInfo;
				}
				// else hit another object, adjust origin to just beyond current object's position
				Vector3 prev = _ray.origin;
				// Non-qualifying triggers are stepped past by 0.001, a smaller step than the other
				// walking helpers use.
				_ray.origin = _hitInfo.point + _ray.direction * 0.001f;
				totalDist += (_ray.origin - prev).magnitude;
			}
			_hitInfo.distance = -1;
			return _hitInfo;
		}
		
		public static int GetCharNonCollidableLayersMask() {
			return Utils.c_char_non_collidable_layers_mask;
		}
		
		public static int GetNonCollidableLayersMask() {
			return Utils.c_non_collidable_layers_mask;
		}
		
		/// <summary>
		/// Returns the first transform whose name contains the substring; GetComponentsInChildren
		/// includes parent itself and inactive objects at every depth.
		/// </summary>
		public static Transform GetChildWithNameContaining(Transform parent, string name) {
			foreach (Transform t in parent.GetComponentsInChildren<Transform>(true)) {
				if (t.name.Contains(name)) {
					return t;
				} else if(t != parent) {
					Transform t2 = GetChildWithNameContaining(t, name);
					if(t2)
						return t2;
				}
			}
			return null;
		}
		
		/// <summary>
		/// GetComponentsInChildren already covers every depth, inactive objects included, so a
		/// match anywhere below parent is found even with recursive false.
		/// </summary>
		public static GameObject GetChildWithName(Transform parent, string name, bool recursive = false) {
			foreach (Transform t in parent.GetComponentsInChildren<Transform>(true)) {
				if (t.name == name) {
					return t.gameObject;
				} else if(recursive && t != parent) {
					GameObject t2 = GetChildWithName(t, name, true);
					if(t2)
						return t2;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Returns the first transform in parent's subtree, parent included, carrying the tag, or
		/// null if none does.
		/// </summary>
		public static Transform GetChildWithTag(Transform parent, string tag) {
			foreach (Transform t in parent.GetComponentsInChildren<Transform>(true)) {
				if (t.CompareTag(tag)) {
					return t;
				} else if(t != parent) {
					Transform t2 = GetChildWithTag(t, tag);
					if(t2)
						return t2;
				}
			}
			return null;
		}

		/// <summary>
		/// Climbs from t to the root and returns the nearest transform, t included, with the tag,
		/// or null.
		/// </summary>
		public static Transform RecGetParentWithTag(Transform t, string tag) {
			// check self first
			if(t.CompareTag(tag))
				return t;
			
			if(t.parent) {
				Transform child = RecGetParentWithTag(t.parent, tag);
				if(child)
					return child;
			}

			return null;
		}
		
		/// <summary>
		/// Same climb as RecGetParentWithTag, but returns t itself rather than null when nothing
		/// matches, so a null check cannot detect a miss.
		/// </summary>
		public static Transform GetParentWithTag(Transform t, string tag) {
			// check self first
			if(t.CompareTag(tag))
				return t;
			
			if(t.parent) {
				Transform child = RecGetParentWithTag(t.parent, tag);
				if(child)
					return child;
			}

			return t;
		}
		
		/// <summary>
		/// Starts at t's parent, so t itself is never returned; reaching the root without a match
		/// gives null.
		/// </summary>
		public static Transform GetClosestParentWithTag(Transform t, string tag) {
			if(t.parent) {
				if(t.parent.CompareTag(tag)) {
					return t.parent;
				}
				t = GetClosestParentWithTag(t.parent, tag);
				if(t)
					return t;
			}
			return null;
		}
		
		/// <summary>
		/// Checks t first, then recurses up the parents; when nothing matches, the GetComponent
		/// result from the root is what comes back.
		/// </summary>
		public static T GetClosestParentWithComponent<T>(Transform t) {
			T component = t.GetComponent<T>();
			if(component != null) {
				return component;
			} else if(t.parent) {
				component = GetClosestParentWithComponent<T>(t.parent);
			}
			return component;
		}
		
		/// <summary>
		/// Iterating a Transform yields its direct children, so each recursive call descends one
		/// level until check is found.
		/// </summary>
		public static bool IsFromHierarchy(Transform parent, Transform check) {
			if (parent == check)
				return true;
			
			if(parent.GetComponentInChildren<Transform>()) {
				foreach (Transform t in parent) {
					if(IsFromHierarchy(t, check))
						return true;
				}
			}

			return false;
		}
		
		/// <summary>
		/// True only for strict descendants: climbs from t's parent until parent is met or the root
		/// is passed.
		/// </summary>
		public static bool IsHierarchyChildOf(Transform parent, Transform t) {
			// is parent the top level of the hierarchy?
			if(t.parent == null)
				return false;
			// is t.parent the at the top of the hierarchy?
			if(t.parent == parent)
				return true;
			// recursively check
			return IsHierarchyChildOf(parent, t.parent);
		}
		
		/// <summary>
		/// Sets enabled on every Behaviour of this object only; children and components that are
		/// not Behaviours, such as colliders, are untouched.
		/// </summary>
		public static void EnableComponents(GameObject parent, bool enable) {
			Behaviour[] components = parent.GetComponents<Behaviour>();
			foreach(Behaviour component in components) {
				component.enabled = enable;
			}
		}

		/// <summary>
		/// Waveform shapes for EvaluateWave; every one except NOISE repeats once per cycle.
		/// </summary>
		public enum E_WAVE_TYPES {
			SIN,
			TRI,
			SQR,
			SAW,
			INV,
			NOISE
		}
		
		// amplitude = depth or magnitude of function
		public static float EvaluateWave(E_WAVE_TYPES type, float basevalue, float amplitude, float phase, float frequency,
										float startTime = 0) {
			// phase is in seconds because it is added before scaling; at 2 Hz and 1.3 s elapsed x
			// = 2.6, which the floor below reduces to 0.6 within the cycle.
			float x = (Time.time - startTime + phase) * frequency;
			float y = 0;
			
			x = x - Mathf.Floor (x);
			
			switch(type) {
			case E_WAVE_TYPES.SIN: 
				y = Mathf.Sin(x*2*Mathf.PI);
				break;

			case E_WAVE_TYPES.TRI: 
				// Rises from −1 at x = 0 to 1 at x = 0.5 and falls back to −1 at x = 1; x = 0.6
				// gives 0.6.
				if(x < 0.5f)
					y = 4 * x - 1;
				else 
					y = -4 * x + 3;
				break;

			case E_WAVE_TYPES.SQR: 
				if(x < 0.5f)
					y = 1;
				else 
					y = -1;
				break;

			// SAW and INV span 0 to 1 rather than −1 to 1, so basevalue sits at their bottom
			// rather than their middle.
			case E_WAVE_TYPES.SAW: 
					y = x;
				break;

			case E_WAVE_TYPES.INV: 
					y = 1 - x;
				break;

			// Ignores time and returns a fresh value in −1 to 1 on each call.
			case E_WAVE_TYPES.NOISE: 
				y = 1 - (Random.value * 2);
				break;
			}
			
			// Scales around basevalue, e.g. SIN at x = 0.25 with amplitude 2 and base 5 gives 7.
			return y * amplitude + basevalue;
		}
		
		/// <summary>
		/// Projects p onto segment ab in the horizontal plane. Returns 1 or 2 with result set to a
		/// or b when the projection falls before a or past b, otherwise 0 with result = a + d·n,
		/// whose y stays a.y since n is flattened. Example: a = (0,0,0), b = (10,0,0), p = (4,5,3)
		/// gives d = 0.4 and result (4,0,0).
		/// </summary>
		private static int _PointToSegment(Vector3 p, Vector3 a, Vector3 b, ref Vector3 result) {
			Vector3 n = b - a;
			n.y = 0;
			float len = Vector3.Dot(n, n);
			Vector3 pa = p - a;
			pa.y = 0;
			float d = Vector3.Dot(pa, n) / len;

			if (d < 0) {
				result = a;
				return 1;
			}
			if (d > 1) {
				result = b;
				return 2;
			}
			result = (a +d*n);
			return 0;
		}
		
		/// <summary>
		/// Uses the first segment, in node order, onto whose interior the point projects, which
		/// need not be the nearest. With fewer than two nodes nothing changes; if no segment
		/// qualifies, splinePos keeps the endpoint from the last test and splineNormal is
		/// unchanged.
		/// </summary>
		public static void GetLinearSplinePos(Spline s, Vector3 pos, ref Vector3 splinePos, ref Vector3 splineNormal) {
			// find the segment this is closest to
			int numSegments = s.splineNodesArray.Count - 1;
			Vector3 a;
			Vector3 b;
			for(int i = 0; i < numSegments; ++i) {
				a = s.splineNodesArray[i].transform.position;
				b = s.splineNodesArray[i+1].transform.position;
				if(_PointToSegment(pos, a, b, ref splinePos) == 0) {
					// hit, we have our spline pos, now get the normal
					splinePos.y = pos.y;
							
					// find normal
					a = b - a;
					a.y = 0;
					a.Normalize();
					// Crossing the flat direction with up gives a horizontal perpendicular:
					// (1,0,0) × (0,1,0) = (0,0,1).
					splineNormal = Vector3.Cross(a, Vector3.up);
					
					return;
				}
			}
		}
		
		/// <summary>
		/// Yields a fraction along the spline, or 0 when there are no nodes or no segment contains
		/// the projection; the first qualifying segment is used, as in the overload above.
		/// </summary>
		public static void GetLinearSplinePos(Spline s, Vector3 pos, out float splinePos) {
			splinePos = 0;
			
			if(s.splineNodesArray.Count == 0) {
				return;
			}
			
			// find the segment this is closest to
			Vector3 a;
			Vector3 b;
			Vector3 result = pos;
			bool hit = false;
			
			b = s.splineNodesArray[0].transform.position;
			Vector3 firstNode = b;
			for(int i = 1, iend = s.splineNodesArray.Count; i < iend; ++i) {
				a = b;
				b = s.splineNodesArray[i].transform.position;
				if(_PointToSegment(pos, a, b, ref result) == 0) {
					hit = true;
					break;
				}
			}
			if(hit) {
				// This is the straight-line distance from the first node, not the length travelled
				// along the nodes; e.g. a projection at (6,0,8) from a first node at the origin
				// with Length 20 gives 10/20 = 0.5.
				splinePos = (result - firstNode).magnitude / s.Length;
			}
		}
	}
}
