using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace BlackTheFall
{
	/// <summary>
	/// Marks a field with the lowest and highest value allowed for a range.
	/// </summary>
	public class MinMaxRangeAttribute : System.Attribute 
	{
		public MinMaxRangeAttribute(float min, float max) 
		{ 
			Min = min;
			Max = max;
		}

		public float Min { get; private set; }

		public float Max { get; private set; }
	}

	[System.Serializable]
	public struct RangedFloat 
	{
		public float minValue;
		public float maxValue;

		/// <summary>
		/// Initializes a new instance of the <see cref="RangedFloat"/> struct.
		/// </summary>
		/// <param name="min">Minimum.</param>
		/// <param name="max">Max.</param>
		public RangedFloat(float min, float max) 
		{
			minValue = min;
			maxValue = max;
		}
	}

	//cursor that gets displayed using GUI rather than an internal unity function
	public class AnimatedCursor : MonoBehaviour
	{
		private Matrix4x4	_currentGuiMatrix;
		private Rect		_rect;
		private Color		_currentColor;
		
		public Texture2D texture;
		public Vector2 size;
		public Vector2 position;
		public float rotation;
		public Vector2 scale;
		public Color color;
		public float alpha;


		private float _zoom = 1.0f;
		private Animator _animator;
		private bool _visible;
		
		public bool Visible
		{
			get{return _visible;}
		}
		
		/// <summary>
		/// Only pushes "Visible" to the animator when the value changes.
		/// </summary>
		public void Show(bool value)
		{
			if(_visible != value)
			{
				_visible = value;
				_animator.SetBool("Visible",_visible);
			}
		}
		
		//set a given position for the cursor (in screen coordinates)
		public void SetPosition(Vector2 pos, bool invertYAxis=false)
		{
			position = pos;
			if(invertYAxis)
			{
				// Flips y for input where the origin is at the bottom of the screen, since GUI
				// puts it at the top.
				position.y = Screen.height - pos.y;
			}
		}

		//zoom in and out the cursor for selection purposes
		public void Zoom(float duration, float size)
		{
			// A new zoom replaces any zoom still running.
			StopAllCoroutines();
			StartCoroutine(_ZoomCursor(duration, size));
		}

		IEnumerator _ZoomCursor(float duration,float size)
		{
			float startTime = Time.time;
			_zoom = 1.0f;
			while(Time.time - startTime < duration)
			{
				// A sine wave around 1 with amplitude size-1 over one period of the duration; it
				// is reset to 1 at the end.
				_zoom = Utils.EvaluateWave(Utils.E_WAVE_TYPES.SIN,1.0f,size-1.0f,0.0f,1.0f/duration,startTime);
				yield return null;
			}
			_zoom = 1.0f;
		}

		void Awake()
		{			
			_currentGuiMatrix = new Matrix4x4();
			_rect = new Rect();
			_animator = GetComponent<Animator>();
			_zoom = 1;
			_visible = false;
			
			// Turning off GUILayout avoids its layout pass, which this cursor does not use.
			useGUILayout = false;
		}
		
		void OnGUI()
		{
			// Store GUI and color matrices
			_currentGuiMatrix	= GUI.matrix;
			_currentColor		= color;
			_currentColor.a		*= alpha;
			if(GameManager.Instance.IsPaused)
				_currentColor.a = Mathf.Min(0.05f, _currentColor.a);
			
			GUI.color = _currentColor;
			
			// Set rect before GUI rotation
			_rect.x = position.x-size.x/2.0f;
			_rect.width = size.x;
			_rect.y = position.y - size.y/2.0f;
			_rect.height = size.y;
			
			// Rotation and draw
			GUIUtility.RotateAroundPivot(rotation, _rect.center);
			GUIUtility.ScaleAroundPivot(scale*_zoom, _rect.center);
			GUI.DrawTexture(_rect, texture, ScaleMode.ScaleToFit, true);
			
			// Restore GUI and color matrices
			GUI.color	= Color.white;
			GUI.matrix	= _currentGuiMatrix;
		}
	}
}
