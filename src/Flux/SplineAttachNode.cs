/*
 * Whenever either data port gets a value, assigns the Spline component of the Spline object to the
 * DynamicObject on Object. A missing DynamicObject throws; a null object or null spline leaves the
 * current assignment unchanged.
 */
using UnityEngine;
using System;


namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Spline attach", "Physics", "0.8 0.62 1")]
	public class SplineAttachNode : Node
    {
		[InputDataPort("Object", "OnParam")]
		private GameObjectPort obj;
		[InputDataPort("Spline", "OnParam")]
		private GameObjectPort spline;


        public SplineAttachNode()
        {
		}


		void OnParam() {
			if (obj.Value != null) {
				var dynObj = obj.Value.GetComponent<DynamicObject>();
				if (dynObj == null) {
					throw new System.Exception("Spline attach parameter error: could not find dynamic object component!");
				}
				if (spline.Value != null) {
					var sp = spline.Value.GetComponent<Spline>();	
					dynObj.spline = sp;
				}
			}
		}
	}
}
