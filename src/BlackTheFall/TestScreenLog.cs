/*
 * Draws TestRenderObject's static rendered-object count in red on screen.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class TestScreenLog : MonoBehaviour 
	{
		void OnGUI()
		{
			GUI.color = Color.red;
			GUILayout.Label("Renderd Objects: " + TestRenderObject.renderedObjects);
		}
	}
}
