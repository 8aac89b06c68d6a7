using UnityEngine;

namespace BlackTheFall
{
	public class GUIUtils
	{
		#region Member Fields

		private static Texture2D _lineTex = null;

		#endregion

		/// <summary>
		/// Draws the line.
		/// </summary>
		/// <param name="pointA">Point a.</param>
		/// <param name="pointB">Point b.</param>
		/// <param name="color">Color.</param>
		/// <param name="width">Width.</param>
		public static void DrawLine(Vector2 pointA, Vector2 pointB, Color color, float width)
		{
			//cache the current GUI matrix
			Matrix4x4 matrix = GUI.matrix;
			
			//Create the line texture - singleton style
			if(!_lineTex)
			{
				_lineTex = new Texture2D(1, 1);
			}

			//Backup and set up the GUI matrix + color 
			Color lastColor = GUI.color;
			GUI.color = color;

			//Determine the angle of the line.
			float angle = Vector3.Angle(pointB - pointA , Vector2.right);
			
			//Change the direction of rotation
			if(pointA.y > pointB.y) 
			{ 
				angle = -angle; 
			} 

			GUIUtility.ScaleAroundPivot(new Vector2((pointB - pointA).magnitude , width), 
			                            new Vector2(pointA.x , pointA.y + 0.5f));
			GUIUtility.RotateAroundPivot(angle , pointA); 
			GUI.DrawTexture(new Rect(pointA.x, pointA.y, 1, 1), _lineTex);

			//reset the matrix
			GUI.matrix = matrix;
			GUI.color = lastColor;
		}
	}
}
