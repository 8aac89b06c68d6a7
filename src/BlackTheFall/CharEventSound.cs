using UnityEngine;

namespace BlackTheFall
{
	/// <summary>
	/// A clip CharacterSounds plays for a character event; several entries for one event give it
	/// several clips to choose from.
	/// </summary>
	[System.Serializable]
	public class CharEventSound
	{
		public CommonCharController.E_CHAR_EVENT_CALLBACK eventId;
		public AudioClip clip;
	}
}
