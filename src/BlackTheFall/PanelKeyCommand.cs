using UnityEngine;

namespace BlackTheFall
{
	/// <summary>
	/// A button of the first player that, pressed while its UIPanel is current and visible, sends
	/// messageName to messageObject.
	/// </summary>
	[System.Serializable]
	public class PanelKeyCommand
	{
		public string buttonName;
		public GameObject messageObject;
		public string messageName;
	}
}
