using UnityEngine;

namespace BlackTheFall
{
	/// <summary>
	/// Extension forms of small helpers.
	/// </summary>
	public static class ExtensionMethods
	{
		/// <summary>
		/// The vector with its x replaced.
		/// </summary>
		public static Vector3 WithX(this Vector3 v, float x)
		{
			v.x = x;
			return v;
		}

		/// <summary>
		/// Utils.GetChildWithName on this transform.
		/// </summary>
		public static GameObject GetChildWithName(this Transform parent, string name, bool recursive = false)
		{
			return Utils.GetChildWithName(parent, name, recursive);
		}
	}
}
