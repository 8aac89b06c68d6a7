/*
 * Debug overlay that samples unscaled frame time every 0.01 seconds into a queue capped at 300
 * slices and plots it as a green line graph. AddEvent tags the newest slice with a label, which
 * OnGUI draws as a yellow marker, stacking labels that fall close together. Left Ctrl + Left Alt +
 * F6 toggles the overlay.
 */
using UnityEngine;
using System.Collections.Generic;



namespace BlackTheFall
{
public class LoadingProfiler : MonoBehaviour {

	public class TimedEntry
	{
		public float timeStamp;
		public string label;
		public int indent;
	}
	
	public class TimeSlice
	{
		public float timeStamp;
		public float frameDelta;
		public List<TimedEntry> entries = new List<TimedEntry>();
	}
	
	protected Queue<TimeSlice> _frameTimers = new Queue<TimeSlice>();
	protected int _maxFrameCount = 300;
	
	private bool showInfoHud = false;
	
	private TimeSlice _currentSlice;
		
	public float vScale = 2000f;
	
	
	private int _labelIndent;
	private float _lastLabelPos;
	
	void Start () 
	{
		InvokeRepeating("SampleFramerate", 0.01f, 0.01f);
	}
	
	void OnGUI()
	{
		if (!showInfoHud)
			return;
		
			// Both operands are ints, so the spacing is whole pixels: a 1920-wide screen gives
			// 1920 / 300 = 6 pixels per sample.
			float hscale = Screen.width / _maxFrameCount;
			
			Vector2 previousPoint = new Vector2(0f, Screen.height - _frameTimers.Peek().frameDelta * vScale);
			
			int v = 0;
			
			_labelIndent = 0;
			_lastLabelPos = 0f;
			
			bool overlapping = false;
			
			foreach(TimeSlice t in _frameTimers)
			{
				Vector2 point = new Vector2(v * hscale, Screen.height - t.frameDelta * vScale);
				
				// With vScale 2000 and a 1080-high screen, any delta above 0.27 s would rise past
				// the midline at 540, so it is clamped there. Only the first point of a clamped
				// run gets the red value label.
				if (point.y < (Screen.height/2))
				{
					point.y = Screen.height/2;
					
           if (overlapping == false)
           {
             GUI.color = Color.red;
             GUI.Label(new Rect(point.x, point.y - 20f, 50f, 20f), string.Format("{0}ms!", t.frameDelta));
             GUI.color = Color.white;
           }

           overlapping = true;
				}
         else           
         {
           overlapping = false;         
         }
				
				for (int i=0;i<t.entries.Count; i++)
				{
					TimedEntry entry = t.entries[i];
					
					float posX = previousPoint.x + hscale/2;
			
					// A label within 100 pixels of the previous one is raised one more 20-pixel
					// step. A wider gap resets it to the bottom row, 100 pixels above the screen
					// edge.
					if (posX < _lastLabelPos + 100f)
					{
						_labelIndent++;
					}	
					else
					{
						_labelIndent = 0;
					}
					
					// The stack level is fixed the first time an entry is drawn, so labels keep
					// their height as the graph scrolls.
					if (entry.indent == -1)
						entry.indent = _labelIndent;
				
					GUI.color = Color.yellow;
					GUI.Label(new Rect(posX+2f, Screen.height - (100+20*entry.indent), 100f, 20f), entry.label);	
					GUI.color = Color.white;
					
					Vector2 labelPoint = new Vector2(posX, Screen.height - (100+20*entry.indent));

				
					GUIUtils.DrawLine(new Vector2(posX, point.y), labelPoint, Color.yellow, 1f);
					_lastLabelPos = posX;
				}		
				
				if (v != 0)
					GUIUtils.DrawLine(previousPoint, point, Color.green, 2f);
							
				previousPoint = point;
				v++;
			}
		}
		

	
	public static void AddEvent(string label)
	{
		if (AssetManager.Instance == null || AssetManager.Instance.Profiler == null)
			return;
		
		if (AssetManager.Instance.Profiler._currentSlice == null)
			return;
		
		TimedEntry entry = new TimedEntry();
		
		entry.timeStamp = Time.realtimeSinceStartup;
		entry.label = label;
		entry.indent = -1;
		
		AssetManager.Instance.Profiler._currentSlice.entries.Add(entry);			
	}
	
	void Update()
	{
		if (Input.GetKey(KeyCode.LeftAlt) && Input.GetKey(KeyCode.LeftControl) && Input.GetKeyUp(KeyCode.F6))
			showInfoHud = !showInfoHud;
	}
	
	void SampleFramerate()
	{
		TimeSlice newTimer = new TimeSlice();

		newTimer.frameDelta = Time.unscaledDeltaTime;
		newTimer.timeStamp = Time.realtimeSinceStartup;
			
		_frameTimers.Enqueue(newTimer);
		
		_currentSlice = newTimer;
		
		if (_frameTimers.Count > _maxFrameCount)
			_frameTimers.Dequeue();

	}
}
}
