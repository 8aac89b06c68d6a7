/*
 * Two plain data holders: an integer pair, and a rectangle paired with text.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BlackTheFall
{ 
	public class Int2 
	{	
		public int x;
		public int y;
	}
	
	public class Adnotation
	{
		public Rect rect;
		public string text;
	}
}
