/*
 * Base behaviour holding two protected transforms and empty virtual Start and Update methods that
 * subclasses can override.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class CollideZone : MonoBehaviour
	{
		#region Members
		protected Transform blackRootMatchTargetClose = null;
		protected Transform blackRootMatchTargetFar = null;
		#endregion // Members
		
		#region Unity methods
		protected virtual void Start()
		{

		}

		protected virtual void Update()
		{

		}
		#endregion //Unity methods
	}
}
